namespace HomeManager.Models;

/// <summary>
/// Resumen acumulativo mensual (Ingresos, Gastos, Balance).
/// </summary>
public class MesResumenAnual
{
    public int Mes { get; set; }
    public decimal Ingresos { get; set; }
    public decimal Gastos { get; set; }
    /// <summary>
    /// Derived each time, so changing Ingresos or Gastos updates it; e.g. 2000 in and 1500 out
    /// gives 500.
    /// </summary>
    public decimal Balance => Ingresos - Gastos;

    // Indica si este mes proviene 100% de movimientos simulados proyectados en tiempo real
    public bool EsProyectado { get; set; }
}

/// <summary>
/// Representa una fila del desglose financiero anual de la tabla-matriz 12-meses.
/// </summary>
public class FilaConceptoAnual
{
    public string Nombre { get; set; } = string.Empty;
    public int Tipo { get; set; } // 1 = Gasto, 2 = Ingreso
    /// <summary>
    /// Index 0 is January through index 11 for December; the array is fixed at 12 and cannot be
    /// replaced.
    /// </summary>
    public decimal[] ImportesPorMes { get; } = new decimal[12];
    
    public decimal Total
    {
        get
        {
            decimal total = 0m;
            foreach (var val in ImportesPorMes) total += val;
            return total;
        }
    }
}

/// <summary>
/// Agrupa el total estructural de la vista resumen anual.
/// </summary>
public class TablaResumenAnual
{
    public List<FilaConceptoAnual> Filas { get; set; } = [];
    /// <summary>
    /// The 12 slots start as null and must each be filled before use.
    /// </summary>
    public MesResumenAnual[] Meses { get; set; } = new MesResumenAnual[12];
}
