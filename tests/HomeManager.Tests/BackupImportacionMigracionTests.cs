/*
 * Backup and restore, C43 bank-statement import and migration from SQLite to MariaDB are run end
 * to end against a throwaway BaseDatosPrueba database, several of them on both engines. Accounts,
 * categories, movements and debts come from the helpers imported statically from
 * CuentasMovimientosTests and PresupuestosMetasDeudasTests. Each backup or migration test follows
 * one pattern: build data, take a snapshot of balances and of the row counts of the five extra
 * tables, change data after the copy, restore or migrate, and assert that the snapshot values came
 * back.
 */
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Repositories;
using HomeManager.Services;
using static HomeManager.Tests.CuentasMovimientosTests;
using static HomeManager.Tests.PresupuestosMetasDeudasTests;

namespace HomeManager.Tests;

/// <summary>Backup y restauración (FormBackup / BackupViewModel), importación C43 y migración de motor.</summary>
public class BackupImportacionMigracionTests
{
    /// <summary>
    /// Every caller deletes this folder recursively in its finally block, so the backups written
    /// into it do not outlive the test.
    /// </summary>
    static string CarpetaTemporal()
    {
        // The "N" format gives 32 hex digits with no hyphens, so tests running in parallel never
        // share a folder.
        var ruta = Path.Combine(Path.GetTempPath(), "hm-bk-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ruta);
        return ruta;
    }

    /// <summary>Las tablas de un periódico, un ciclo de tarjeta, un pago de deuda y un fraccionamiento.</summary>
    static readonly string[] TablasAnadidas =
        ["MovimientoPeriodico", "CierreCredito", "MovimientoDeuda", "CuotaDeuda", "FraccionamientoCredito"];

    /// <summary>
    /// Puts at least one row in each table of TablasAnadidas, so a restore or migration that
    /// skipped one of them would change its count.
    /// </summary>
    static void CrearFilasDeTablasAnadidas(BaseDatosPrueba bd)
    {
        // The card uses the Credito type, which gets a credit limit and closing and payment days
        // from CrearCuenta.
        int caja = CrearCuenta(bd, "Caja", 500m), tarjeta = CrearCuenta(bd, "Visa", 0m, (int)TipoCuenta.Credito);
        int cat = CrearCategoria(bd, "Varios");
        PeriodicosInformesTests.CrearPeriodico(bd, "Luz", caja, cat, 45m);
        // Getting the card's current cycle with ObtenerOCrearCierreActual is what writes the
        // CierreCredito row.
        CreditoService.ObtenerOCrearCierreActual(CuentaService.ObtenerPorId(tarjeta)!);
        // Passing an interest rate, instalment count and instalment amount gives the debt its
        // instalment schedule, which fills CuotaDeuda.
        int idDeuda = CrearDeuda(bd, 1200m, 12m, 12, 106.62m);
        var pago = MovimientoService.Crear(Mov(bd, caja, TipoMovimiento.Gasto, 106.62m, DateTime.Today, cat));
        // Passing the id of the movement just created links the payment to it, which adds the
        // MovimientoDeuda row.
        Assert.True(DeudaService.RegistrarPago(idDeuda, 106.62m, pago.IdGenerado).Exitoso);
        // A 600 purchase split into 3 instalments of 200 writes the FraccionamientoCredito row.
        Assert.True(FraccionamientoService.Crear(new FraccionamientoCredito
        {
            IdTenant = bd.IdTenant, IdAmbito = bd.IdAmbito, IdCuenta = tarjeta, IdCategoria = cat, Descripcion = "Sofá",
            ImporteTotal = 600m, NumCuotas = 3, ImporteCuota = 200m, FechaPrimeraCuota = DateTime.Today
        }, bd.IdUsuario).Exitoso);
    }

    /// <summary>
    /// Returns one count per table in TablasAnadidas order, so two snapshots compare element by
    /// element with Assert.Equal. The query runs on DataProviderFactory.Instancia, which is
    /// whatever database is active at the time. Convert.ToInt32 accepts whichever numeric type the
    /// engine returns for COUNT(*).
    /// </summary>
    static int[] ContarFilasDeTablasAnadidas() => TablasAnadidas
        .Select(t => Convert.ToInt32(DataProviderFactory.Instancia.EjecutarEscalar($"SELECT COUNT(*) FROM {t}", null)))
        .ToArray();

    [Theory]
    [InlineData("SQLite")]
    [InlineData("MariaDB")]
    public void Backup_completo_restaurado_sobre_la_base_en_uso_devuelve_sus_datos(string motor)
    {
        // Created before the try so that the finally block can always delete it.
        string destino = CarpetaTemporal();
        var cultura = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new("es-ES"); // fechas y decimales como en el equipo de un usuario
        try
        {
            using var bd = new BaseDatosPrueba(motor);
            int idCuenta = CrearCuenta(bd, "Corriente", 1000m);
            int idGasto = MovimientoService.Crear(NuevoMovimiento(bd, idCuenta, TipoMovimiento.Gasto, 250.5m, DateTime.Today)).IdGenerado;
            CrearFilasDeTablasAnadidas(bd);
            // The snapshot is taken before the backup; later changes must disappear when it is
            // restored.
            int[] filas = ContarFilasDeTablasAnadidas();
            // With a zero in the snapshot, equal counts after the restore would prove nothing for
            // that table.
            Assert.DoesNotContain(0, filas);
            // With incluirFicheros false only the database is copied; the returned folder is the
            // one passed to the restore.
            string carpeta = BackupService.EjecutarBackupCompleto(destino, incluirFicheros: false);

            // Después de la copia: el gasto se anula, entra un ingreso nuevo y se borra el pago de la deuda
            Assert.True(MovimientoService.Anular(idGasto).Exitoso);
            MovimientoService.Crear(NuevoMovimiento(bd, idCuenta, TipoMovimiento.Ingreso, 99m, DateTime.Today));
            // Emptying CuotaDeuda makes the count comparison fail unless the restore puts those
            // rows back.
            DataProviderFactory.Instancia.EjecutarComando("DELETE FROM CuotaDeuda", null);

            // FormBackup → Restaurar, sobre la misma base de datos
            BackupService.RestaurarBackupCompleto(carpeta, restaurarFicheros: false);

            // Logging in again shows that the user row and its password data came back with the
            // restore.
            Assert.NotNull(UsuarioService.Login(BaseDatosPrueba.EmailAdmin, BaseDatosPrueba.PasswordAdmin));
            // 1000 initial minus the 250.5 expense gives 749.5; the annulment and the 99 income
            // made after the copy are gone.
            Assert.Equal(749.5m, CuentaService.CalcularSaldoActual(idCuenta));
            Assert.Equal(filas, ContarFilasDeTablasAnadidas());
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = cultura; Directory.Delete(destino, true); }
    }

    [Fact]
    public void Restaurar_un_backup_completo_que_falla_en_MariaDB_no_cambia_nada_y_reactiva_las_claves_ajenas()
    {
        // The folder holds only a hand-written homemanager.sql, not a real backup.
        string carpeta = CarpetaTemporal();
        try
        {
            using var bd = new BaseDatosPrueba("MariaDB");
            int idCuenta = CrearCuenta(bd, "Corriente", 1000m);
            // The script switches foreign-key checks off, then has an INSERT that the test expects
            // to make the restore throw, so the script's own final SET back to 1 is never reached.
            File.WriteAllText(Path.Combine(carpeta, "homemanager.sql"),
                "SET FOREIGN_KEY_CHECKS = 0;\nINSERT INTO Cuenta (IdCuenta) VALUES ('no es un número');\nSET FOREIGN_KEY_CHECKS = 1;");

            Assert.ThrowsAny<Exception>(() => BackupService.RestaurarBackupCompleto(carpeta, restaurarFicheros: false));

            // The account created before the restore keeps its 1000, so the failed restore left
            // the existing data as it was.
            Assert.Equal(1000m, CuentaService.CalcularSaldoActual(idCuenta));
            // A value of 1 means checks are on again even though the script stopped before turning
            // them back on itself.
            Assert.Equal(1, Convert.ToInt32(DataProviderFactory.Instancia.EjecutarEscalar("SELECT @@FOREIGN_KEY_CHECKS", null)));
        }
        finally { Directory.Delete(carpeta, true); }
    }

    [Theory]
    [InlineData("SQLite", FormatoBackup.Json)]
    [InlineData("MariaDB", FormatoBackup.Json)]
    [InlineData("SQLite", FormatoBackup.Sql)]
    [InlineData("MariaDB", FormatoBackup.Sql)]
    public void Backup_personal_restaurado_sobre_la_base_en_uso_devuelve_cuentas_movimientos_y_traspasos(string motor, FormatoBackup formato)
    {
        string destino = CarpetaTemporal();
        try
        {
            using var bd = new BaseDatosPrueba(motor);
            // A starts at 1000 and B at 0.
            int a = CrearCuenta(bd, "A", 1000m), b = CrearCuenta(bd, "B", 0m);
            // The transfer stores two linked movements: an expense of 200 in A and an income of
            // 200 in B.
            Assert.True(MovimientoService.CrearTransferencia(NuevoMovimiento(bd, a, TipoMovimiento.Gasto, 200m, DateTime.Today),
                NuevoMovimiento(bd, b, TipoMovimiento.Ingreso, 200m, DateTime.Today)).Exitoso);
            // The transfer's outgoing side is the only movement in A around today, so Single picks
            // it.
            int idSalida = MovimientoService.ObtenerPorCuenta(a, DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1)).Single().IdMovimiento;
            // Cuentas, movimientos y deudas con filas hijas (cierre de tarjeta, pago de deuda y sus cuotas)
            CrearFilasDeTablasAnadidas(bd);
            var usuario = UsuarioService.Login(BaseDatosPrueba.EmailAdmin, BaseDatosPrueba.PasswordAdmin)!;
            // Copies only the listed scope for this user, in the given format, without attached
            // files.
            string carpeta = BackupService.EjecutarBackupPersonal(usuario, [bd.IdAmbito], destino, formato, false);

            // Después de la copia: la salida del traspaso se anula y la entrada cambia de importe
            Assert.True(MovimientoService.Anular(idSalida).Exitoso);
            // ObtenerMovimientoVinculado gives the id of the other side of the transfer, here the
            // incoming movement in B.
            var entrada = MovimientoService.ObtenerPorId(MovimientoService.ObtenerMovimientoVinculado(idSalida)!.Value);
            entrada.Importe = 150m;
            Assert.True(MovimientoService.Editar(entrada).Exitoso);

            BackupService.RestaurarBackupPersonal(carpeta, restaurarFicheros: false);

            // A back at 1000 − 200 = 800 and B at 200 show that both the annulment and the edit to
            // 150 were undone.
            Assert.Equal(800m, CuentaService.CalcularSaldoActual(a));
            Assert.Equal(200m, CuentaService.CalcularSaldoActual(b));
            // The link between the two sides of the transfer is restored as well.
            Assert.NotNull(MovimientoService.ObtenerMovimientoVinculado(idSalida));
        }
        finally { Directory.Delete(destino, true); }
    }

    [Fact]
    public void Backup_personal_copia_solo_los_documentos_de_sus_ambitos_y_la_retencion_borra_la_copia_mas_antigua()
    {
        string destino = CarpetaTemporal();
        try
        {
            using var bd = new BaseDatosPrueba();
            // A second scope that the personal backup below does not include.
            int otroAmbito = AmbitoService.Crear(new Ambito
            { IdTenant = bd.IdTenant, Nombre = "Trabajo", Tipo = 1, IdCreadoPor = bd.IdUsuario, IdPropietario = bd.IdUsuario }).IdGenerado;
            // The warranty sits in the other scope, so a document attached to it is outside the
            // backup.
            var garantia = GarantiaService.Crear(new Garantia
            {
                IdTenant = bd.IdTenant, IdAmbito = otroAmbito, IdUsuario = bd.IdUsuario, Nombre = "Portátil", Tipo = 1,
                FechaCompra = DateTime.Today, FechaFinGarantia = DateTime.Today.AddYears(2), Activo = true
            });
            int idMov = MovimientoService.Crear(Mov(bd, CrearCuenta(bd, "Corriente", 0m), TipoMovimiento.Gasto, 10m, DateTime.Today)).IdGenerado;
            string factura = Path.Combine(destino, "factura.pdf");
            File.WriteAllText(factura, "factura");
            // The same PDF is attached twice: once to a movement in the backed-up scope and once
            // to the warranty in the other scope.
            var propio = DocumentoService.Adjuntar(factura, null, idMov, null, null, null, bd.IdTenant);
            var ajeno = DocumentoService.Adjuntar(factura, null, null, null, garantia.IdGenerado, null, bd.IdTenant);
            var config = BackupService.CargarConfig();
            // With MaxCopias at 1, each new personal copy leaves only itself and removes the older
            // one.
            config.MaxCopias = 1;
            BackupService.GuardarConfig(config);

            // FormBackup: la copia personal de «Zoe» con ficheros, y después la del administrador
            var admin = UsuarioService.Login(BaseDatosPrueba.EmailAdmin, BaseDatosPrueba.PasswordAdmin)!;
            // This user is only built in memory: the admin's id with another name, and it is never
            // saved.
            var zoe = new Usuario { IdUsuario = admin.IdUsuario, Nombre = "Zoe" };
            string copiaZoe = BackupService.EjecutarBackupPersonal(zoe, [bd.IdAmbito], destino, FormatoBackup.Json, true);
            // Attached files are copied under Ficheros at their RutaFichero; only the document of
            // the included scope is there.
            Assert.True(File.Exists(Path.Combine(copiaZoe, "Ficheros", propio.RutaFichero)));
            Assert.False(File.Exists(Path.Combine(copiaZoe, "Ficheros", ajeno.RutaFichero)));

            // This second copy, without files, triggers retention, which deletes the earlier copy.
            string copiaAdmin = BackupService.EjecutarBackupPersonal(admin, [bd.IdAmbito], destino, FormatoBackup.Json, false);
            Assert.True(Directory.Exists(copiaAdmin));
            Assert.False(Directory.Exists(copiaZoe));
        }
        finally { Directory.Delete(destino, true); }
    }

    /// <summary>Fichero C43 con la disposición que lee ImportadorC43Service.Parsear.</summary>
    static string[] FicheroC43() =>
    [
        "11" + "2100" + "0001" + "2" + "3" + "0123456789" + "010525" + "310525" + "H" + "00000000100000" + "EUR",
        R22("030525", gasto: true, "00000000004530", "COMPRA SUPER"),
        R22("050525", gasto: false, "00000000120000", "NOMINA MAYO"),
        "23" + "EMPRESA SA".PadRight(38) + "REF 77".PadRight(38),
        "33".PadRight(52) + "H" + "00000000215470",
        "88",
    ];

    /// <summary>
    /// Builds a "22" movement record: the same date twice, two fixed code fields, a sign digit (2
    /// for an expense, 1 for income), a 14-digit amount whose last two digits are cents, a
    /// reference padded to 19, nine blanks and the concept padded to 19.
    /// </summary>
    static string R22(string fecha, bool gasto, string importe, string concepto) =>
        "22" + fecha + fecha + "12" + "00" + (gasto ? "2" : "1") + importe + "REF1".PadRight(19) + "".PadRight(9) + concepto.PadRight(19);

    [Fact]
    public void Importar_c43_crea_los_movimientos_nuevos_y_omite_los_duplicados()
    {
        using var bd = new BaseDatosPrueba();
        int cuenta = CrearCuenta(bd, "Corriente", 1000m);
        int cat = CrearCategoria(bd, "Varios");
        // Ya registrado a mano: la compra del 3 de mayo
        MovimientoService.Crear(NuevoMovimiento(bd, cuenta, TipoMovimiento.Gasto, 45.30m, new DateTime(2025, 5, 3)));
        // The statement file is written in the test database's own folder.
        string ruta = Path.Combine(bd.Carpeta, "extracto.c43");
        File.WriteAllLines(ruta, FicheroC43());

        // ImportadorC43ViewModel: parsear → marcar duplicados → importar los incluidos
        var extracto = Assert.Single(ImportadorC43Service.Parsear(ruta));
        // The header's "00000000100000" gives 1000.00, and the "33" closing record gives 2154.70,
        // which is 1000 − 45.30 + 1200.
        Assert.Equal(("0123456789", 1000m, 2154.70m), (extracto.NumeroCuenta, extracto.SaldoInicial, extracto.SaldoFinal));
        Assert.Equal(new[] { 45.30m, 1200m }, extracto.Movimientos.Select(m => m.Importe));
        // The "23" record's two 38-character fields are trimmed and appended to the concept of the
        // movement before it, separated by spaces.
        Assert.Equal("NOMINA MAYO EMPRESA SA REF 77", extracto.Movimientos[1].Descripcion);
        // The 45.30 expense dated 3 May matches the movement registered by hand, so only the first
        // record is flagged.
        ImportadorC43Service.MarcarDuplicados(extracto, cuenta);
        Assert.Equal(new[] { true, false }, extracto.Movimientos.Select(m => m.EsDuplicadoProbable));

        // Only movements not flagged as duplicates are passed in, so just the income is imported.
        var res = ImportadorC43Service.ImportarMovimientos(extracto.Movimientos.Where(m => !m.EsDuplicadoProbable),
            cuenta, cat, bd.IdAmbito, bd.IdTenant, bd.IdUsuario);
        Assert.True(res.Exitoso, res.MensajeError);
        Assert.Equal(1, res.Importados);
        var nomina = MovimientoService.ObtenerPorMes(bd.IdAmbito, 2025, 5).Single(m => m.Tipo == (int)TipoMovimiento.Ingreso);
        // The record date "050525" becomes 5 May 2025, and the chosen category is applied to the
        // imported movement.
        Assert.Equal((1200m, new DateTime(2025, 5, 5), cat), (nomina.Importe, nomina.FechaPrevista, nomina.IdCategoria));
        // Two movements in May: the expense entered by hand and the imported income, with no
        // second copy of the purchase.
        Assert.Equal(2, MovimientoService.ObtenerPorMes(bd.IdAmbito, 2025, 5).Count);
    }

    [Fact]
    public void Migrar_de_SQLite_a_MariaDB_copia_los_datos_y_se_sigue_entrando()
    {
        using var bd = new BaseDatosPrueba();
        int cuenta = CrearCuenta(bd, "Corriente", 1000m);
        int cat = CrearCategoria(bd, "Comida");
        MovimientoService.Crear(Mov(bd, cuenta, TipoMovimiento.Gasto, 120.75m, DateTime.Today, cat));
        int idDeuda = CrearDeuda(bd, 500m);
        // A 200 payment with no linked movement, leaving 300 pending.
        DeudaService.RegistrarPago(idDeuda, 200m);
        CrearFilasDeTablasAnadidas(bd);
        var filas = ContarFilasDeTablasAnadidas();

        // MigracionBDViewModel: migrar y guardar la nueva conexión como activa
        var destino = BaseDatosPrueba.ConfigMariaDB();
        // A null result from Migrar means no error.
        Assert.Null(MigracionBDService.Migrar(destino));
        ConfiguracionHelper.GuardarJson(ConfiguracionHelper.RutaFicheroConexion, destino);
        // Saving the connection file and reinitialising the factory makes MariaDB the active
        // database, so every check below reads the migration target.
        Assert.True(DataProviderFactory.Inicializar(destino));

        // The administrator came across, so first-run setup is not requested.
        Assert.False(InicializacionService.VerificarEstadoInicial().NecesitaCrearAdmin);
        Assert.NotNull(UsuarioService.Login(BaseDatosPrueba.EmailAdmin, BaseDatosPrueba.PasswordAdmin));
        // 1000 − 120.75 = 879.25.
        Assert.Equal(879.25m, CuentaService.CalcularSaldoActual(cuenta));
        Assert.Equal("Comida", CategoriaService.ObtenerPorId(cat)?.Nombre);
        // 500 − 200 = 300.
        Assert.Equal(300m, DeudaService.ObtenerPorId(idDeuda)!.ImportePendiente);
        Assert.Equal(filas, ContarFilasDeTablasAnadidas());
        // Los nuevos registros siguen la numeración migrada
        Assert.True(CrearCuenta(bd, "Nueva", 0m) > cuenta);
    }
}
