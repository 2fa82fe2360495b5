namespace HomeManager.Avalonia.ViewModels
{
    /// <summary>Fila del resumen mensual: ingresos, gastos y balance de un mes.</summary>
    public record ResumenRow(
        int Mes,
        decimal Ingresos,
        decimal Gastos,
        decimal Balance);

    /// <summary>Fila del reporte "por categoría" (gasto/ingreso agregado).</summary>
    public record CategoriaRow(
        string Categoria,
        decimal Gastos,
        decimal Ingresos,
        int NumMovimientos);

    /// <summary>Fila del reporte "por cuenta" (saldo e I/E de cada cuenta).</summary>
    public record CuentaRow(
        string Cuenta,
        decimal SaldoActual,
        decimal Ingresos,
        decimal Gastos,
        int NumMovimientos);

    /// <summary>Fila del reporte de presupuesto: asignado vs ejecutado + desviación.</summary>
    public record PresupuestoRow(
        string Categoria,
        decimal Presupuestado,
        decimal Ejecutado,
        decimal Desviacion);

    /// <summary>Fila del reporte de deudas/préstamos.</summary>
    public record DeudaRow(
        string Tipo,
        string Nombre,
        decimal ImporteTotal,
        decimal Pendiente,
        string? Vencimiento,
        string Estado);
}
