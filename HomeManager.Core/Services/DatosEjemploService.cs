/*
 * Builds a full demonstration data set for one tenant. It creates extra member users, a shared
 * scope plus two personal scopes, category sets, accounts, twelve months of movements, monthly
 * budgets, goals, debts and warranties. Generar runs a fixed sequence in which each step uses ids
 * returned by earlier steps, and the category and account dictionaries, keyed by short internal
 * names, are handed to the movement and budget generators. Users, scopes, categories, accounts and
 * movements go through service calls whose failed results are raised as exceptions; memberships,
 * goals, debts and warranties are written as parameterized INSERT statements through the shared
 * data provider. Movement and budget dates all derive from one start date, the first day of the
 * month eleven months before today, so the data ends in the current month.
 */
using System;
using System.Collections.Generic;
using HomeManager.Models;
using HomeManager.Repositories;

namespace HomeManager.Services
{

    // Genera el conjunto de datos de ejemplo para el rol administrador.
    //
    // Datos generados:
    //  - Usuarios:    Carlos (admin), Laura (miembro), Diego (miembro), Sofía (miembro)
    //  - Ámbitos:     Compartido familiar, Cartera Laura, Cartera Diego
    //  - Categorías:  árbol completo familiar
    //  - Cuentas:     corriente, ahorro, tarjeta crédito y efectivo
    //  - Movimientos: ~12 meses realistas con picos Navidad/verano
    //  - Presupuestos:presupuestos mensuales por categoría principal

    public static class DatosEjemploService
    {
        /// <summary>
        /// Seeds only the shared category tree into an existing scope, reusing the same builder
        /// that Generar calls, without creating users, accounts or movements.
        /// </summary>
        public static ResultadoOperacion CargarCategoriasDefecto(int idTenant, int idAmbito)
        {
            try
            {
                // NuevaCat throws on the first rejected category, which lands in the catch below
                // instead of propagating to the caller.
                CrearCategoriasFamiliar(idTenant, idAmbito);
                // The dictionary of category ids built by the tree step is discarded; success is
                // reported with an empty message and 0 as the generated id rather than any
                // category id.
                return ResultadoOperacion.Ok(string.Empty, 0);
            }
            catch (Exception ex)
            {
                // Only the exception message is passed on here, whereas Generar also attaches the
                // exception object to its failure result.
                return ResultadoOperacion.Fallo(ex.Message);
            }
        }

        //  MÉTODO PRINCIPAL
        //
        // Genera los datos de ejemplo completos.
        // idTenant  → tenant del administrador actual
        // idAdmin   → usuario admin de la BD

        public static ResultadoOperacion Generar(int idTenant, int idAdmin)
        {
            // Every helper signals failure by throwing, so this single try covers the whole
            // sequence; the numbered steps must keep their order because each one consumes ids
            // returned by the steps before it.
            try
            {
                // ── 1. Fechas ────────────────────────────────────────
                var fechaInicio = DateTime.Today.AddMonths(-11);
                // Snapping to day 1 makes every twelve-month loop start on a month boundary: if
                // today is 17 March, AddMonths(-11) gives 17 April of the previous year, this line
                // turns it into 1 April, and the loops then cover April through the current March.
                fechaInicio = new DateTime(fechaInicio.Year, fechaInicio.Month, 1);

                // ── 2. Crear usuarios ─────────────────────────────────
                int idCarlos = idAdmin; // ya es el admin
                // The admin passed in acts as the first adult; three further users are created
                // with role value 2, and CrearUsuario throws if the service rejects any of them.
                int idLaura = CrearUsuario(idTenant, "Laura López", "laura@ejemplo.es", "Laura2024!", 2);
                int idDiego = CrearUsuario(idTenant, "Diego García", "diego@ejemplo.es", "Diego2024!", 2);
                int idSofia = CrearUsuario(idTenant, "Sofía García", "sofia@ejemplo.es", "Sofia2024!", 2);

                // Obtener ámbito base (se crea al registro del tenant)
                int idAmbitoFamiliar = ObtenerPrimerAmbito(idTenant, idAdmin);

                // Añadir usuarios al ámbito familiar
                AsignarUsuarioAmbito(idLaura, idAmbitoFamiliar);
                // Each new user gets a membership row in the shared scope; the admin needs none
                // here because ObtenerPrimerAmbito found that scope by querying the admin's own
                // scopes. idSofia is not used again after this membership step.
                AsignarUsuarioAmbito(idDiego, idAmbitoFamiliar);
                AsignarUsuarioAmbito(idSofia, idAmbitoFamiliar);

                // ── 3. Crear ámbitos personales ───────────────────────
                int idAmbitoLaura = CrearAmbito(idTenant, idLaura, "Cartera Laura", "Gastos personales de Laura", 2);
                // Only two personal scopes are created, each owned by its member and passed type
                // 2; their ids feed the personal categories, accounts and movements below.
                int idAmbitoDiego = CrearAmbito(idTenant, idDiego, "Cartera Diego", "Paga y gastos personales de Diego", 2);

                // ── 4. Crear categorías ───────────────────────────────
                var catsFamiliar = CrearCategoriasFamiliar(idTenant, idAmbitoFamiliar);
                // Both personal scopes get the same flat six-category set, created separately so
                // each scope holds its own category ids; the returned dictionaries are what the
                // personal movement generators index by key.
                var catsLaura = CrearCategoriasPersonales(idTenant, idAmbitoLaura);
                var catsDiego = CrearCategoriasPersonales(idTenant, idAmbitoDiego);

                // ── 5. Crear cuentas ──────────────────────────────────
                var cuentasFamiliar = CrearCuentasFamiliar(idTenant, idAmbitoFamiliar, idAdmin, fechaInicio);
                // The personal cash accounts use type 5 like the shared cash account, with no bank
                // and no IBAN, and start with 150 and 80; the member's id, not the admin's, is
                // passed through as CrearCuenta's idAdmin argument.
                int cuentaLaura = CrearCuenta(idTenant, idAmbitoLaura, idLaura, "Efectivo Laura", 5, null, null, 150m, fechaInicio, "EUR");
                int cuentaDiego = CrearCuenta(idTenant, idAmbitoDiego, idDiego, "Efectivo Diego", 5, null, null, 80m, fechaInicio, "EUR");

                // ── 6. Generar movimientos 12 meses ───────────────────
                CrearMovimientosFamiliar(idTenant, idAmbitoFamiliar, idAdmin, idLaura, idDiego, cuentasFamiliar, catsFamiliar, fechaInicio);
                // Movements need the category and account ids from steps 4 and 5; a key missing
                // from those dictionaries throws KeyNotFoundException, which the catch below
                // reports like any service failure.
                CrearMovimientosLaura(idTenant, idAmbitoLaura, idLaura, cuentaLaura, catsLaura, fechaInicio);
                CrearMovimientosDiego(idTenant, idAmbitoDiego, idDiego, cuentaDiego, catsDiego, fechaInicio);

                // ── 7. Crear presupuestos ─────────────────────────────
                CrearPresupuestos(idTenant, idAmbitoFamiliar, idAdmin, catsFamiliar, fechaInicio);

                // ── 8. Crear Metas ────────────────────────────────────
                CrearMetas(idTenant, idAmbitoFamiliar, idAdmin, idLaura, fechaInicio);

                // ── 9. Crear Deudas ───────────────────────────────────
                CrearDeudas(idTenant, idAmbitoFamiliar, idAdmin, idLaura, fechaInicio);

                // ── 10. Crear Garantías ───────────────────────────────
                CrearGarantias(idTenant, idAmbitoFamiliar, idAdmin, idLaura, fechaInicio);

                // Reaching this line means every step completed without throwing.
                return ResultadoOperacion.Ok("Datos de ejemplo cargados correctamente.");
            }
            catch (Exception ex)
            {
                // The prefixed message and the exception itself are both returned; rows written
                // before the failure are not removed by this method.
                return ResultadoOperacion.Fallo("Error al generar datos de ejemplo: " + ex.Message, ex);
            }
        }

        //  MÉTODOS AUXILIARES
        private static int CrearUsuario(
            int idTenant, string nombre,
            string email, string password, int rol)
        {
            // The password travels as a separate argument rather than on the Usuario object; the
            // tenant, display name, email and role are the only fields set.
            var resultado = UsuarioService.Crear(new Usuario
            {
                IdTenant = idTenant,
                Nombre = nombre,
                Email = email,
                Rol = rol
            }, password);

            // Exitoso is checked before IdGenerado is read, so a rejected user never yields an id
            // that later steps would attach scopes or movements to.
            if (!resultado.Exitoso)
                throw new Exception($"Error creando usuario {nombre}: {resultado.Mensaje}");

            // IdGenerado becomes the user's id for scope membership, personal scope ownership and
            // movement authorship.
            return resultado.IdGenerado;
        }

        /// <summary>
        /// idTenant is accepted but not used; the scope is looked up only by user, and element 0 of
        /// whatever order AmbitoService.ObtenerPorUsuario returns becomes the shared scope.
        /// </summary>
        private static int ObtenerPrimerAmbito(int idTenant, int idUsuario)
        {
            var ambitos = AmbitoService.ObtenerPorUsuario(idUsuario);
            // An admin with no scope cannot receive sample data, because every later step needs
            // the shared scope id; this throws before anything but the three users has been
            // written.
            if (ambitos.Count == 0)
                throw new Exception("No se encontró ningún ámbito.");
            return ambitos[0].IdAmbito;
        }

        /// <summary>
        /// Creates a scope whose creator and owner are the same user; the type value is passed
        /// through unchanged from the caller.
        /// </summary>
        private static int CrearAmbito(
            int idTenant, int idPropietario,
            string nombre, string descripcion, int tipo)
        {
            var resultado = AmbitoService.Crear(new Ambito
            {
                IdTenant = idTenant,
                Nombre = nombre,
                Descripcion = descripcion,
                Tipo = tipo,
                IdCreadoPor = idPropietario,
                IdPropietario = idPropietario
            });

            // A rejected scope becomes an exception carrying its name, so Generar stops before
            // creating categories or accounts for a scope that does not exist.
            if (!resultado.Exitoso)
                throw new Exception($"Error creando ámbito {nombre}: {resultado.Mensaje}");

            return resultado.IdGenerado;
        }

        /// <summary>
        /// Writes the membership row with direct SQL rather than a service call; the access level
        /// is fixed at 1 for every member added this way and the date is the local clock at insert
        /// time.
        /// </summary>
        private static void AsignarUsuarioAmbito(int idUsuario, int idAmbito)
        {
            string sql = @"INSERT INTO UsuarioAmbito
                        (IdUsuario, IdAmbito,
                         NivelAcceso, FechaAlta)
                        VALUES (@idUsuario, @idAmbito,
                                1, @fecha);";

            // Keys carry the @ prefix and match the placeholders in the SQL text above one for
            // one.
            var p = new Dictionary<string, object>
            {
                { "@idUsuario", idUsuario },
                { "@idAmbito", idAmbito },
                { "@fecha",     DateTime.Now }
            };

            // No result is read; any exception from the provider propagates up to Generar's catch.
            DataProviderFactory.Instancia.EjecutarComando(sql, p);
        }

        //  CATEGORÍAS
        private static Dictionary<string, int> CrearCategoriasFamiliar(
            int idTenant, int idAmbito)
        {
            // Maps short internal keys to the new category ids; keys differ from display names,
            // e.g. Alimentacion versus Alimentación or TranspPubl versus Transporte público, and
            // callers only ever use the keys.
            var cats = new Dictionary<string, int>();

            // --- GASTOS PADRE ---
            cats["Vivienda"] = NuevaCat(idTenant, idAmbito, null, "Vivienda", "🏠", 1, 1);
            // Top-level expense categories pass null as parent and type 1; the last argument gives
            // them orders 1 to 9 among themselves.
            cats["Alimentacion"] = NuevaCat(idTenant, idAmbito, null, "Alimentación", "🛒", 1, 2);
            cats["Transporte"] = NuevaCat(idTenant, idAmbito, null, "Transporte", "🚗", 1, 3);
            cats["Educacion"] = NuevaCat(idTenant, idAmbito, null, "Educación", "📚", 1, 4);
            cats["Salud"] = NuevaCat(idTenant, idAmbito, null, "Salud", "💊", 1, 5);
            cats["Ocio"] = NuevaCat(idTenant, idAmbito, null, "Ocio y entretenimiento", "🎭", 1, 6);
            cats["Ropa"] = NuevaCat(idTenant, idAmbito, null, "Ropa y calzado", "👗", 1, 7);
            cats["Tecnologia"] = NuevaCat(idTenant, idAmbito, null, "Tecnología", "💻", 1, 8);
            cats["Otros"] = NuevaCat(idTenant, idAmbito, null, "Otros gastos", "📦", 1, 9);

            // --- SUBCATEGORÍAS DE VIVIENDA ---
            cats["Hipoteca"] = NuevaCat(idTenant, idAmbito, cats["Vivienda"], "Hipoteca/Alquiler", "🏦", 1, 1);
            // Subcategories read their parent's id back from the dictionary, so each parent must
            // be created above its children; order restarts at 1 under every parent.
            cats["Suministros"] = NuevaCat(idTenant, idAmbito, cats["Vivienda"], "Suministros", "💡", 1, 2);
            cats["Comunidad"] = NuevaCat(idTenant, idAmbito, cats["Vivienda"], "Comunidad", "🏢", 1, 3);

            // --- SUBCATEGORÍAS DE ALIMENTACIÓN ---
            cats["Supermercado"] = NuevaCat(idTenant, idAmbito, cats["Alimentacion"], "Supermercado", "🛒", 1, 1);
            // Restaurants are charged to the credit card by the family movements and capped at 120
            // a month by the budgets.
            cats["Restaurantes"] = NuevaCat(idTenant, idAmbito, cats["Alimentacion"], "Restaurantes", "🍽️", 1, 2);

            // --- SUBCATEGORÍAS DE TRANSPORTE ---
            cats["Gasolina"] = NuevaCat(idTenant, idAmbito, cats["Transporte"], "Gasolina", "⛽", 1, 1);
            // These keys are what CrearMovimientosFamiliar and CrearPresupuestos look up, so
            // renaming one here requires the same change there.
            cats["TranspPubl"] = NuevaCat(idTenant, idAmbito, cats["Transporte"], "Transporte público", "🚌", 1, 2);
            cats["Seguro"] = NuevaCat(idTenant, idAmbito, cats["Transporte"], "Seguro vehículo", "📋", 1, 3);

            // --- INGRESOS ---
            cats["SalarioCarlos"] = NuevaCat(idTenant, idAmbito, null, "Salario Carlos", "💼", 2, 1);
            // Income categories use type 2 and have their own order sequence 1 to 3, independent
            // of the expense order values.
            cats["SalarioLaura"] = NuevaCat(idTenant, idAmbito, null, "Salario Laura", "💼", 2, 2);
            cats["ExtrasIngresos"] = NuevaCat(idTenant, idAmbito, null, "Ingresos extra", "💰", 2, 3);

            // Holds 20 entries: 9 expense parents, 8 subcategories and 3 income categories.
            return cats;
        }

        /// <summary>
        /// Builds the flat set used by each personal scope: five expense categories and one income
        /// category, none with a parent. The keys Comida, Transporte, Ocio, Compras, Otros and
        /// Ingreso are what the personal movement generators look up.
        /// </summary>
        private static Dictionary<string, int> CrearCategoriasPersonales(
            int idTenant, int idAmbito)
        {
            // Index initializer entries run top to bottom, so the six categories are created in
            // the listed order.
            return new Dictionary<string, int>
            {
                ["Comida"] = NuevaCat(idTenant, idAmbito, null, "Comida y bebida", "🍔", 1, 1),
                ["Transporte"] = NuevaCat(idTenant, idAmbito, null, "Transporte", "🚌", 1, 2),
                ["Ocio"] = NuevaCat(idTenant, idAmbito, null, "Ocio", "🎮", 1, 3),
                ["Compras"] = NuevaCat(idTenant, idAmbito, null, "Compras personales", "🛍️", 1, 4),
                ["Otros"] = NuevaCat(idTenant, idAmbito, null, "Otros", "📦", 1, 5),
                ["Ingreso"] = NuevaCat(idTenant, idAmbito, null, "Ingresos", "💰", 2, 1)
            };
        }

        // Crea una categoría y devuelve su ID.
        private static int NuevaCat(
            int idTenant, int idAmbito,
            int? idPadre, string nombre,
            string icono, int tipo, int orden)
        {
            // Every category is created active; IdCategoriaPadre stays null for top-level ones,
            // and the same type values 1 and 2 separate expense from income.
            var cat = new Categoria
            {
                IdTenant = idTenant,
                IdAmbito = idAmbito,
                IdCategoriaPadre = idPadre,
                Nombre = nombre,
                Icono = icono,
                Tipo = tipo,         // 1=Gasto, 2=Ingreso
                Orden = orden,
                Activo = true
            };
            // The second argument is always 0 in this class and is passed as is to
            // CategoriaService.Crear.
            var resultado = CategoriaService.Crear(cat, 0);
            // A rejected category becomes an exception naming it; in the family tree that stops
            // the build before any child of a missing parent is attempted.
            if (!resultado.Exitoso)
                throw new Exception($"Error creando categoría {nombre}: {resultado.Mensaje}");
            return resultado.IdGenerado;
        }

        //  CUENTAS
        // Crea las cuentas del ámbito familiar con distintos tipos y saldos iniciales realistas.
        private static Dictionary<string, int> CrearCuentasFamiliar(
            int idTenant, int idAmbito, int idAdmin, DateTime fechaInicio)
        {
            // Returns the four shared accounts keyed Corriente, Ahorro, TarjetaCredito and
            // Efectivo; every family movement is charged to one of these keys. Opening balances
            // are 3,500, 8,000, 0 and 200.
            var cuentas = new Dictionary<string, int>();

            // Cuenta corriente principal da vida + ahorra + gastos de la casa
            cuentas["Corriente"] = CrearCuenta(
                idTenant, idAmbito, idAdmin,
                "Cuenta corriente familiar", 1,    // Tipo=1 Corriente
                "Banco Sabadell", null,
                3500m, fechaInicio, "EUR");

            // Cuenta de ahorro
            cuentas["Ahorro"] = CrearCuenta(
                idTenant, idAmbito, idAdmin,
                "Cuenta ahorro", 2,                // Tipo=2 Ahorro
                "Banco Sabadell", null,
                8000m, fechaInicio, "EUR");

            // Tarjeta de crédito principal (muchos gastos habituales)
            cuentas["TarjetaCredito"] = CrearCuenta(
                idTenant, idAmbito, idAdmin,
                "Tarjeta crédito Carlos", 4,       // Tipo=4 Tarjeta crédito
                "BBVA", null,
                0m, fechaInicio, "EUR",
                limiteCredito: 3000m,
                diaCierre: 25,
                diaPago: 5);

            // Efectivo general familia
            cuentas["Efectivo"] = CrearCuenta(
                idTenant, idAmbito, idAdmin,
                "Efectivo familiar", 5,            // Tipo=5 Efectivo
                null, null, 200m, fechaInicio, "EUR");

            return cuentas;
        }

        /// <summary>
        /// Every account is created active with its opening balance dated fechaSaldo, which all
        /// callers set to the sample start date; the credit fields stay null unless given, and
        /// among the calls here only the family credit card gives them (limit 3,000, closing day
        /// 25, payment day 5).
        /// </summary>
        private static int CrearCuenta(
            int idTenant, int idAmbito, int idAdmin,
            string nombre, int tipo, string entidad, string? iban,
            decimal saldoInicial, DateTime fechaSaldo, string moneda,
            decimal? limiteCredito = null, int? diaCierre = null, int? diaPago = null)
        {
            // idAdmin is forwarded as the service's second argument; callers pass the scope
            // owner's id, which is a member's id for the personal cash accounts.
            var resultado = CuentaService.Crear(new Cuenta
            {
                IdTenant = idTenant,
                IdAmbito = idAmbito,
                Nombre = nombre,
                Tipo = tipo,
                Entidad = entidad,
                IBAN = iban,
                SaldoInicial = saldoInicial,
                FechaSaldoInicial = fechaSaldo,
                LimiteCredito = limiteCredito,
                DiaCierreCredito = diaCierre,
                DiaPagoCredito = diaPago,
                Moneda = moneda,
                Activo = true
            }, idAdmin);

            // A rejected account stops generation before any movement can refer to its id.
            if (!resultado.Exitoso)
                throw new Exception($"Error creando cuenta {nombre}: {resultado.Mensaje}");
            return resultado.IdGenerado;
        }

        // MOVIMIENTOS — 12 MESES
        // Genera movimientos familiares por mes con estacionalidad realista:
        //  Ene: cuesta de enero (gastos altos)
        //  Mar: primavera
        //  Jul/Ago: vacaciones → ocio dispara
        //  Dic: Navidad → picos en todo
        private static void CrearMovimientosFamiliar(
            int idTenant, int idAmbito, int idCarlos, int idLaura, int idDiego,
            Dictionary<string, int> cuentas,
            Dictionary<string, int> cats,
            DateTime fechaInicio)
        {
            // One pass per month of the twelve-month window; every day number used below lies
            // between 1 and 28, so new DateTime(anio, mes, day) is valid in every month, February
            // included.
            for (int m = 0; m < 12; m++)
            {
                // Adding m months to the first of the start month keeps the day at 1 and rolls the
                // year over correctly, so mes and anio always name a real calendar month inside
                // the window.
                var fechaMes = fechaInicio.AddMonths(m);
                // Seasonal branches test the calendar month, not the loop index m, so each branch
                // falls in the same season whichever month the window starts in.
                int mes = fechaMes.Month;
                int anio = fechaMes.Year;

                // ════════════════════════════════════════════
                // INGRESOS

                // Nómina Carlos (mensual)
                NuevoMov(idTenant, idAmbito, idCarlos,
                    cuentas["Corriente"], cats["SalarioCarlos"],
                    tipo: 2, importe: 2800m,
                    descripcion: $"Nómina Carlos - {NombreMes(mes)}",
                    fecha: new DateTime(anio, mes, 28),
                    estado: 3);

                // Nómina Laura (mensual)
                NuevoMov(idTenant, idAmbito, idLaura,
                    cuentas["Corriente"], cats["SalarioLaura"],
                    tipo: 2, importe: 2100m,
                    descripcion: $"Nómina Laura - {NombreMes(mes)}",
                    fecha: new DateTime(anio, mes, 27),
                    estado: 3);

                // Ingreso extra en temporada alta de trabajo (Jul y Ago)
                if (mes == 7 || mes == 8)
                {
                    // The two salaries total 2,800 + 2,100 = 4,900 every month; July and August
                    // add 450 each, giving 5,350 in those months.
                    NuevoMov(idTenant, idAmbito, idCarlos,
                        cuentas["Corriente"], cats["ExtrasIngresos"],
                        tipo: 2, importe: 450m,
                        descripcion: "Trabajos freelance",
                        fecha: new DateTime(anio, mes, 15),
                        estado: 3);
                }

                // Paga extra de diciembre
                if (mes == 12)
                {
                    // December adds 1,200, so December income is 4,900 + 1,200 = 6,100.
                    NuevoMov(idTenant, idAmbito, idCarlos,
                        cuentas["Corriente"], cats["ExtrasIngresos"],
                        tipo: 2, importe: 1200m,
                        descripcion: "Paga extra navidad",
                        fecha: new DateTime(anio, mes, 20),
                        estado: 3);
                }

                // ════════════════════════════════════════════
                // VIVIENDA — fijo todos los meses

                // Hipoteca — gasto fijo día 1
                NuevoMov(idTenant, idAmbito, idCarlos,
                    cuentas["Corriente"], cats["Hipoteca"],
                    tipo: 1, importe: 780m,
                    descripcion: $"Hipoteca - {NombreMes(mes)}",
                    fecha: new DateTime(anio, mes, 1),
                    estado: 3, metodoPago: 1);

                // Suministros: electricidad + gas + agua
                // (más en invierno — calefacción)
                if (mes % 2 == 0) // bimestral escalonado
                {
                    // Electricity falls in even months and gas in odd months, so each month has
                    // exactly one of the two bills; electricity is 95 in June and August and 140
                    // in the other even months.
                    NuevoMov(idTenant, idAmbito, idCarlos,
                        cuentas["Corriente"], cats["Suministros"],
                        tipo: 1, importe: (mes == 6 || mes == 8) ? 95m : 140m,
                        descripcion: "Factura electricidad",
                        fecha: new DateTime(anio, mes, 10),
                        estado: 3, metodoPago: 1);
                }
                // This test is the exact complement of the even-month test above, not a separate
                // schedule.
                if (mes % 2 != 0)
                {
                    // Gas is 88 when mes is 1, 3 or 11, the odd months satisfying mes <= 3 or mes
                    // >= 11, and 42 in May, July and September.
                    NuevoMov(idTenant, idAmbito, idCarlos,
                        cuentas["Corriente"], cats["Suministros"],
                        tipo: 1, importe: (mes <= 3 || mes >= 11) ? 88m : 42m,
                        descripcion: "Factura gas",
                        fecha: new DateTime(anio, mes, 12),
                        estado: 3, metodoPago: 1);
                }
                // Water is billed quarterly, in March, June, September and December, at a flat 62.
                if (mes == 3 || mes == 6 || mes == 9 || mes == 12)
                {
                    NuevoMov(idTenant, idAmbito, idCarlos,
                        cuentas["Corriente"], cats["Suministros"],
                        tipo: 1, importe: 62m,
                        descripcion: "Factura agua",
                        fecha: new DateTime(anio, mes, 15),
                        estado: 3, metodoPago: 1);
                }
                // Internet mensual
                NuevoMov(idTenant, idAmbito, idCarlos,
                    cuentas["Corriente"], cats["Suministros"],
                    tipo: 1, importe: 49m,
                    descripcion: "Internet + móviles familia",
                    fecha: new DateTime(anio, mes, 5),
                    estado: 3, metodoPago: 1);

                // Comunidad — cuota mensual fija
                NuevoMov(idTenant, idAmbito, idCarlos,
                    cuentas["Corriente"], cats["Comunidad"],
                    tipo: 1, importe: 85m,
                    descripcion: "Comunidad de propietarios",
                    fecha: new DateTime(anio, mes, 1),
                    estado: 3, metodoPago: 1);

                // ════════════════════════════════════════════
                // ALIMENTACIÓN — mayor en fin de semana y picos

                // Supermercado semanal (4 compras por mes aproximado)
                int[] diasSuper = { 2, 9, 16, 23 };
                // Each weekly amount grows with the calendar month number, so the pattern restarts
                // every January rather than following m. For mes = 4 the purchases are 128, 99,
                // 116 and 92, totalling 435; for mes = 12 they are 144, 107, 128 and 100,
                // totalling 479.
                decimal[] importesSuper =
                {
                    120m + mes * 2,   // sube un poco cada mes (inflación)
                    95m  + mes * 1,
                    110m + mes * 1.5m,
                    88m  + mes * 1
                };
                // Each purchase amount pairs with the day at the same index in diasSuper, so both
                // arrays must keep exactly four entries.
                for (int s = 0; s < 4; s++)
                {
                    // Rounding to two decimals leaves these values unchanged, since mes * 1.5m has
                    // at most one decimal place, e.g. 110 + 7.5 = 117.5 for May.
                    NuevoMov(idTenant, idAmbito, idLaura,
                        cuentas["Corriente"], cats["Supermercado"],
                        tipo: 1, importe: Math.Round(importesSuper[s], 2),
                        descripcion: "Mercadona compra semanal",
                        fecha: new DateTime(anio, mes, diasSuper[s]),
                        estado: 3, metodoPago: 5);
                }

                // Restaurantes — fin de semana y vacaciones
                NuevoMov(idTenant, idAmbito, idCarlos,
                    cuentas["TarjetaCredito"], cats["Restaurantes"],
                    tipo: 1, importe: mes == 12 ? 145m : 68m,
                    descripcion: mes == 12 ? "Cena de Nochebuena" : "Restaurante fin de semana",
                    fecha: new DateTime(anio, mes, 20),
                    estado: 3, metodoPago: 3);

                // August gets a second restaurant charge on day 10, on top of the day-20 charge
                // that every month has.
                if (mes == 8) // Agosto — vacaciones → más restaurantes
                {
                    NuevoMov(idTenant, idAmbito, idCarlos,
                        cuentas["TarjetaCredito"], cats["Restaurantes"],
                        tipo: 1, importe: 92m,
                        descripcion: "Restaurante vacaciones",
                        fecha: new DateTime(anio, mes, 10),
                        estado: 3, metodoPago: 3);
                }

                // ════════════════════════════════════════════
                // TRANSPORTE

                // Gasolina — cada 2 semanas aproximadamente
                NuevoMov(idTenant, idAmbito, idCarlos,
                    cuentas["TarjetaCredito"], cats["Gasolina"],
                    tipo: 1, importe: 65m,
                    descripcion: "Gasolina coche",
                    fecha: new DateTime(anio, mes, 8),
                    estado: 3, metodoPago: 3);
                // Fuel is charged twice a month on the credit card, 65 on day 8 and 58 on day 22,
                // 123 in total.
                NuevoMov(idTenant, idAmbito, idCarlos,
                    cuentas["TarjetaCredito"], cats["Gasolina"],
                    tipo: 1, importe: 58m,
                    descripcion: "Gasolina coche",
                    fecha: new DateTime(anio, mes, 22),
                    estado: 3, metodoPago: 3);

                // Laura — abono mensual transporte público
                NuevoMov(idTenant, idAmbito, idLaura,
                    cuentas["Corriente"], cats["TranspPubl"],
                    tipo: 1, importe: 54m,
                    descripcion: "Abono transporte Laura",
                    fecha: new DateTime(anio, mes, 2),
                    estado: 3, metodoPago: 1);

                // Diego — Metro fin de semana
                NuevoMov(idTenant, idAmbito, idDiego,
                    cuentas["Efectivo"], cats["TranspPubl"],
                    tipo: 1, importe: 20m,
                    descripcion: "Metro Diego",
                    fecha: new DateTime(anio, mes, 3),
                    estado: 3, metodoPago: 5);

                // Seguro coche — enero
                if (mes == 1)
                {
                    // Vehicle insurance is one yearly charge of 680, only in January, booked
                    // against the Seguro subcategory.
                    NuevoMov(idTenant, idAmbito, idCarlos,
                        cuentas["Corriente"], cats["Seguro"],
                        tipo: 1, importe: 680m,
                        descripcion: "Seguro coche anual",
                        fecha: new DateTime(anio, mes, 15),
                        estado: 3, metodoPago: 1);
                }

                // ════════════════════════════════════════════
                // EDUCACIÓN

                if (mes >= 9 || mes <= 6) // Solo en curso escolar (Sep–Jun)
                {
                    // Cole Sofía — mensual septiembre a junio
                    NuevoMov(idTenant, idAmbito, idLaura,
                        cuentas["Corriente"], cats["Educacion"],
                        tipo: 1, importe: 180m,
                        descripcion: "Colegio Sofía - cuota mensual",
                        fecha: new DateTime(anio, mes, 5),
                        estado: 3, metodoPago: 1);
                }

                // The Sep–Jun test above excludes July and August, so the 180 school fee appears
                // ten times in twelve months; September also gets this one-off 320 charge.
                if (mes == 9) // Libros + uniformes al empezar curso
                {
                    // All education movements are booked under the parent Educacion category,
                    // which has no subcategories in this tree.
                    NuevoMov(idTenant, idAmbito, idCarlos,
                        cuentas["TarjetaCredito"], cats["Educacion"],
                        tipo: 1, importe: 320m,
                        descripcion: "Material escolar Diego",
                        fecha: new DateTime(anio, mes, 10),
                        estado: 3, metodoPago: 3);
                }

                // Actividades extraescolares
                NuevoMov(idTenant, idAmbito, idLaura,
                    cuentas["Corriente"], cats["Educacion"],
                    tipo: 1, importe: 75m,
                    descripcion: "Clases inglés Sofía",
                    fecha: new DateTime(anio, mes, 7),
                    estado: 3, metodoPago: 1);

                // ════════════════════════════════════════════
                // SALUD

                // Seguro médico mensual
                NuevoMov(idTenant, idAmbito, idCarlos,
                    cuentas["Corriente"], cats["Salud"],
                    tipo: 1, importe: 125m,
                    descripcion: "Seguro médico familiar",
                    fecha: new DateTime(anio, mes, 3),
                    estado: 3, metodoPago: 1);

                // Farmacia ocasional (más en invierno — gripe)
                if (mes == 1 || mes == 2 || mes == 10 || mes == 11 || mes == 12)
                {
                    // Pharmacy appears in five months: 48 in January and February, 35 from October
                    // to December, paid from the shared cash account.
                    NuevoMov(idTenant, idAmbito, idLaura,
                        cuentas["Efectivo"], cats["Salud"],
                        tipo: 1, importe: (mes <= 2) ? 48m : 35m,
                        descripcion: "Farmacia",
                        fecha: new DateTime(anio, mes, 14),
                        estado: 3, metodoPago: 5);
                }

                // Dentista ocasional
                if (mes == 4 || mes == 10)
                {
                    // Dentist visits fall only in April and October, at 95 each on the credit
                    // card.
                    NuevoMov(idTenant, idAmbito, idCarlos,
                        cuentas["TarjetaCredito"], cats["Salud"],
                        tipo: 1, importe: 95m,
                        descripcion: "Dentista revisión",
                        fecha: new DateTime(anio, mes, 18),
                        estado: 3, metodoPago: 3);
                }

                // ════════════════════════════════════════════
                // OCIO

                // Cine o cultura ocasional familiar
                NuevoMov(idTenant, idAmbito, idCarlos,
                    cuentas["Efectivo"], cats["Ocio"],
                    tipo: 1, importe: mes == 12 ? 85m : 40m,
                    descripcion: mes == 12 ? "Parque navideño familia" : "Cine familiar",
                    fecha: new DateTime(anio, mes, 17),
                    estado: 3, metodoPago: 5);

                // Netflix y Spotify — suscripciones mensuales
                NuevoMov(idTenant, idAmbito, idCarlos,
                    cuentas["TarjetaCredito"], cats["Ocio"],
                    tipo: 1, importe: 15.99m,
                    descripcion: "Netflix",
                    fecha: new DateTime(anio, mes, 1),
                    estado: 3, metodoPago: 3);
                // The two subscriptions both post on day 1, together 15.99 + 9.99 = 25.98 a month
                // on the credit card.
                NuevoMov(idTenant, idAmbito, idCarlos,
                    cuentas["TarjetaCredito"], cats["Ocio"],
                    tipo: 1, importe: 9.99m,
                    descripcion: "Spotify familiar",
                    fecha: new DateTime(anio, mes, 1),
                    estado: 3, metodoPago: 3);

                // Verano: ocio dispara por vacaciones
                if (mes == 7)
                {
                    // The July hotel booking is the only family movement charged to the savings
                    // account, as a 1,200 expense; the monthly 300 savings transfer at the end of
                    // the loop is posted as an expense on the current account under Otros, not as
                    // a movement into Ahorro.
                    NuevoMov(idTenant, idAmbito, idCarlos,
                        cuentas["Ahorro"], cats["Ocio"],
                        tipo: 1, importe: 1200m,
                        descripcion: "Reserva hotel verano",
                        fecha: new DateTime(anio, mes, 1),
                        estado: 3, metodoPago: 4); // transferencia
                }
                // August adds 380 of holiday spending, alongside its extra restaurant charge and
                // freelance income.
                if (mes == 8)
                {
                    NuevoMov(idTenant, idAmbito, idCarlos,
                        cuentas["TarjetaCredito"], cats["Ocio"],
                        tipo: 1, importe: 380m,
                        descripcion: "Gastos vacaciones familia",
                        fecha: new DateTime(anio, mes, 12),
                        estado: 3, metodoPago: 3);
                }

                // ════════════════════════════════════════════
                // ROPA Y CALZADO

                // Temporadas: marzo (primavera) y septiembre (otoño)
                if (mes == 3 || mes == 9)
                {
                    // Adult clothing is 145 in March and 195 in September; the description's
                    // season word comes from the same mes test as the amount.
                    NuevoMov(idTenant, idAmbito, idLaura,
                        cuentas["TarjetaCredito"], cats["Ropa"],
                        tipo: 1, importe: (mes == 3) ? 145m : 195m,
                        descripcion: $"Ropa temporada {(mes == 3 ? "primavera" : "otoño")}",
                        fecha: new DateTime(anio, mes, 15),
                        estado: 3, metodoPago: 3);
                    // A second clothing charge follows a day later: 85 in March, 110 in September.
                    NuevoMov(idTenant, idAmbito, idLaura,
                        cuentas["TarjetaCredito"], cats["Ropa"],
                        tipo: 1, importe: (mes == 3) ? 85m : 110m,
                        descripcion: "Ropa niños temporada",
                        fecha: new DateTime(anio, mes, 16),
                        estado: 3, metodoPago: 3);
                }

                // Navidad — ropa regalo
                if (mes == 12)
                {
                    // December clothing is separate from the March/September branch, giving
                    // December one clothing charge of 220.
                    NuevoMov(idTenant, idAmbito, idLaura,
                        cuentas["TarjetaCredito"], cats["Ropa"],
                        tipo: 1, importe: 220m,
                        descripcion: "Ropa navidad familia",
                        fecha: new DateTime(anio, mes, 15),
                        estado: 3, metodoPago: 3);
                }

                // ════════════════════════════════════════════
                // TECNOLOGIA

                // Octubre — posible compra tech (cumpleaños Diego)
                if (mes == 10)
                {
                    // Technology purchases occur only in October (349) and January (229), both
                    // under the parent Tecnologia category on the credit card.
                    NuevoMov(idTenant, idAmbito, idCarlos,
                        cuentas["TarjetaCredito"], cats["Tecnologia"],
                        tipo: 1, importe: 349m,
                        descripcion: "Móvil Diego cumpleaños",
                        fecha: new DateTime(anio, mes, 22),
                        estado: 3, metodoPago: 3);
                }
                // Enero — posible compra tech (cuota del año)
                if (mes == 1)
                {
                    NuevoMov(idTenant, idAmbito, idCarlos,
                        cuentas["TarjetaCredito"], cats["Tecnologia"],
                        tipo: 1, importe: 229m,
                        descripcion: "Tablet Sofía Reyes",
                        fecha: new DateTime(anio, mes, 6),
                        estado: 3, metodoPago: 3);
                }

                // ════════════════════════════════════════════
                // OTROS

                // Ahorro mensual transferido de la cuenta corriente
                NuevoMov(idTenant, idAmbito, idCarlos,
                    cuentas["Corriente"], cats["Otros"],
                    tipo: 1, importe: 300m,
                    descripcion: "Transferencia ahorro mensual",
                    fecha: new DateTime(anio, mes, 28),
                    estado: 3, metodoPago: 4);
            } // fin for meses
        }

        // MOVIMIENTOS — LAURA (personal)
        private static void CrearMovimientosLaura(
            int idTenant, int idAmbito, int idLaura, int idCuenta,
            Dictionary<string, int> cats, DateTime fechaInicio)
        {
            // Uses the same twelve-month window as the family generator, all on the one personal
            // cash account. A base month has 200 of income against 18 + 22 + 45 + 35 + 12 + 28 =
            // 160 of spending; even months add 55, and December raises the shopping charge by 60,
            // so December spends 160 + 60 + 55 = 275.
            for (int m = 0; m < 12; m++)
            {
                // Derived from fechaInicio like the other loops, so personal movements line up
                // month by month with the family ones.
                var fechaMes = fechaInicio.AddMonths(m);
                int mes = fechaMes.Month;
                int anio = fechaMes.Year;

                // ── Ingreso mensual propio ────────────────────────────
                NuevoMov(idTenant, idAmbito, idLaura, idCuenta, cats["Ingreso"],
                    tipo: 2, importe: 200m,
                    descripcion: "Asignación personal mensual",
                    fecha: new DateTime(anio, mes, 1),
                    estado: 3);

                // ── Comida y bebida — café con amigas ─────────────────
                NuevoMov(idTenant, idAmbito, idLaura, idCuenta, cats["Comida"],
                    tipo: 1, importe: 18m,
                    descripcion: "Café con amigas",
                    fecha: new DateTime(anio, mes, 8),
                    estado: 3, metodoPago: 5);
                // The two café charges on days 8 and 22 share a description but differ in amount,
                // 18 and 22.
                NuevoMov(idTenant, idAmbito, idLaura, idCuenta, cats["Comida"],
                    tipo: 1, importe: 22m,
                    descripcion: "Café con amigas",
                    fecha: new DateTime(anio, mes, 22),
                    estado: 3, metodoPago: 5);

                // ── Ocio personal mensual ─────────────────────────────
                NuevoMov(idTenant, idAmbito, idLaura, idCuenta, cats["Ocio"],
                    tipo: 1, importe: 45m,
                    descripcion: "Clases de pilates",
                    fecha: new DateTime(anio, mes, 5),
                    estado: 3, metodoPago: 5);

                // ── Compras personales ────────────────────────────────
                NuevoMov(idTenant, idAmbito, idLaura, idCuenta, cats["Compras"],
                    tipo: 1, importe: (mes == 12) ? 95m : 35m,
                    descripcion: (mes == 12) ? "Compras navidad personal" : "Compras varias",
                    fecha: new DateTime(anio, mes, 15),
                    estado: 3, metodoPago: 5);

                // ── Transporte ocasional ──────────────────────────────
                NuevoMov(idTenant, idAmbito, idLaura, idCuenta, cats["Transporte"],
                    tipo: 1, importe: 12m,
                    descripcion: "Taxi",
                    fecha: new DateTime(anio, mes, 18),
                    estado: 3, metodoPago: 5);

                // ── Peluquería — bimestral ────────────────────────────
                if (mes % 2 == 0)
                {
                    // The hairdresser charge is booked under the Compras category and happens only
                    // in even months.
                    NuevoMov(idTenant, idAmbito, idLaura, idCuenta, cats["Compras"],
                        tipo: 1, importe: 55m,
                        descripcion: "Peluquería",
                        fecha: new DateTime(anio, mes, 12),
                        estado: 3, metodoPago: 5);
                }

                // ── Comida trabajo ────────────────────────────────────
                NuevoMov(idTenant, idAmbito, idLaura, idCuenta, cats["Comida"],
                    tipo: 1, importe: 28m,
                    descripcion: "Comida trabajo",
                    fecha: new DateTime(anio, mes, 25),
                    estado: 3, metodoPago: 5);
            }
        }

        // MOVIMIENTOS — DIEGO (adolescente/joven)
        private static void CrearMovimientosDiego(
            int idTenant, int idAmbito, int idDiego, int idCuenta,
            Dictionary<string, int> cats, DateTime fechaInicio)
        {
            // A base month has 80 of income against 15 + 12 + 8 + 18 + 4.99 = 57.99 of spending.
            // Months divisible by 3 add a 20 game purchase, March and September add 35 of
            // clothing, and June and September add 50 of income, so September has 130 in and 57.99
            // + 20 + 35 = 112.99 out.
            for (int m = 0; m < 12; m++)
            {
                var fechaMes = fechaInicio.AddMonths(m);
                int mes = fechaMes.Month;
                int anio = fechaMes.Year;

                // ── Paga mensual de los padres ────────────────────────
                NuevoMov(idTenant, idAmbito, idDiego, idCuenta, cats["Ingreso"],
                    tipo: 2, importe: 80m,
                    descripcion: "Paga mensual",
                    fecha: new DateTime(anio, mes, 1),
                    estado: 3);

                // ── Extra por notas buenas — evaluaciones ─────────────
                if (mes == 6 || mes == 9)
                {
                    // The grades bonus lands only in June and September, on day 20, under the
                    // single Ingreso category.
                    NuevoMov(idTenant, idAmbito, idDiego, idCuenta, cats["Ingreso"],
                        tipo: 2, importe: 50m,
                        descripcion: "Extra por notas",
                        fecha: new DateTime(anio, mes, 20),
                        estado: 3);
                }

                // ── Transporte mensual ────────────────────────────────
                NuevoMov(idTenant, idAmbito, idDiego, idCuenta, cats["Transporte"],
                    tipo: 1, importe: 15m,
                    descripcion: "Metro y bus",
                    fecha: new DateTime(anio, mes, 4),
                    estado: 3, metodoPago: 5);

                // ── Comida y golosinas ────────────────────────────────
                NuevoMov(idTenant, idAmbito, idDiego, idCuenta, cats["Comida"],
                    tipo: 1, importe: 12m,
                    descripcion: "Bocadillo y snacks",
                    fecha: new DateTime(anio, mes, 10),
                    estado: 3, metodoPago: 5);
                // Second snack charge of the month, 8 on day 20, after 12 on day 10.
                NuevoMov(idTenant, idAmbito, idDiego, idCuenta, cats["Comida"],
                    tipo: 1, importe: 8m,
                    descripcion: "Bocadillo y snacks",
                    fecha: new DateTime(anio, mes, 20),
                    estado: 3, metodoPago: 5);

                // ── Ocio digital ──────────────────────────────────────
                if (mes % 3 == 0)
                {
                    // mes % 3 == 0 selects March, June, September and December.
                    NuevoMov(idTenant, idAmbito, idDiego, idCuenta, cats["Ocio"],
                        tipo: 1, importe: 20m,
                        descripcion: "Juego digital / DLC",
                        fecha: new DateTime(anio, mes, 14),
                        estado: 3, metodoPago: 5);
                }

                // ── Ocio fin de semana (cine, planes con amigos) ──────
                NuevoMov(idTenant, idAmbito, idDiego, idCuenta, cats["Ocio"],
                    tipo: 1, importe: (mes == 12) ? 30m : 18m,
                    descripcion: (mes == 12) ? "Navidad con amigos" : "Salida fin de semana",
                    fecha: new DateTime(anio, mes, 16),
                    estado: 3, metodoPago: 5);

                // ── Ropa / compras personales — trimestral ────────────
                if (mes == 3 || mes == 9)
                {
                    // Clothing purchases happen twice a year, in March and September, at 35 each.
                    NuevoMov(idTenant, idAmbito, idDiego, idCuenta, cats["Compras"],
                        tipo: 1, importe: 35m,
                        descripcion: "Ropa personal",
                        fecha: new DateTime(anio, mes, 25),
                        estado: 3, metodoPago: 5);
                }

                // ── Suscripción YouTube Premium ───────────────────────
                NuevoMov(idTenant, idAmbito, idDiego, idCuenta, cats["Ocio"],
                    tipo: 1, importe: 4.99m,
                    descripcion: "YouTube Premium",
                    fecha: new DateTime(anio, mes, 2),
                    estado: 3, metodoPago: 5);
            }
        }

        // Helper para crear un movimiento con datos comunes.
        private static void NuevoMov(
            int idTenant, int idAmbito, int idUsuario,
            int idCuenta, int idCategoria,
            int tipo, decimal importe, string descripcion,
            DateTime fecha, int estado, int? metodoPago = null)
        {
            // FechaPrevista takes the given date, and FechaConfirmacion takes that same date only
            // when estado is 3, which every caller here passes; income calls omit metodoPago, so
            // it stays null. Periodicidad 0 and EsPlantilla false are fixed for every sample
            // movement.
            var mov = new Movimiento
            {
                IdTenant = idTenant,
                IdAmbito = idAmbito,
                IdUsuario = idUsuario,
                IdCuenta = idCuenta,
                IdCategoria = idCategoria,
                Tipo = tipo,
                Importe = importe,
                Descripcion = descripcion,
                FechaPrevista = fecha,
                FechaConfirmacion = estado == 3 ? fecha : null,
                Estado = estado,
                MetodoPago = metodoPago,
                Periodicidad = 0,
                EsPlantilla = false
            };

            // Only the success flag matters; the generated movement id is not used.
            var resultado = MovimientoService.Crear(mov);
            // The exception carries the movement's description, so a failed run identifies which
            // entry was rejected.
            if (!resultado.Exitoso)
                throw new Exception(
                    $"Error creando movimiento " +
                    $"'{descripcion}': {resultado.Mensaje}");
        }
        //  PRESUPUESTOS
        private static void CrearPresupuestos(
            int idTenant, int idAmbito, int idAdmin,
            Dictionary<string, int> cats, DateTime fechaInicio)
        {
            // Límites mensuales por categoría principal
            var limites = new[]
            {
                ("Hipoteca",      800m),
                ("Suministros",   300m),
                ("Comunidad",      90m),
                ("Supermercado",  500m),
                ("Restaurantes",  120m),
                ("Gasolina",      150m),
                ("TranspPubl",     90m),
                ("Salud",         150m),
                ("Ocio",          150m)
            };

            // Creates one budget per listed key and month: 9 keys over 12 months gives 108
            // budgets, each stamped with its calendar Mes and Anio rather than a date. Salud and
            // Ocio point at parent categories, the rest at subcategories; the 800 Hipoteca limit
            // sits above the fixed 780 payment.
            for (int m = 0; m < 12; m++)
            {
                var fechaMes = fechaInicio.AddMonths(m);
                int mes = fechaMes.Month;
                int anio = fechaMes.Year;

                // Tuple deconstruction takes the category key and monthly limit from each array
                // entry.
                foreach (var (nombre, limite) in limites)
                {
                    // A key absent from the category map is skipped rather than throwing, so a
                    // budget line can be dropped without touching the categories.
                    if (!cats.ContainsKey(nombre)) continue;
                    // Period 1 and the owner idAdmin apply to every budget created here.
                    PresupuestoService.Crear(new Presupuesto
                    {
                        IdTenant = idTenant,
                        IdAmbito = idAmbito,
                        IdUsuario = idAdmin,
                        IdCategoria = cats[nombre],
                        Importe = limite,
                        Periodo = 1,
                        Mes = mes,
                        Anio = anio
                    });
                }
            }
        }

        /// <summary>
        /// The fixed year and day 1 only build a valid date for the month; MMMM returns the full
        /// month name in the current culture, and mes outside 1 to 12 would throw, which cannot
        /// occur when it comes from DateTime.Month as in every caller.
        /// </summary>
        private static string NombreMes(int mes) =>
            new DateTime(2000, mes, 1).ToString("MMMM");

        //  METAS
        private static void CrearMetas(
            int idTenant, int idAmbito,
            int idCarlos, int idLaura,
            DateTime fechaInicio)
        {
            // ── Meta 1: Fondo de emergencia (familiar, en curso) ──────────
            InsertarMeta(idTenant, idAmbito, idCarlos,
                nombre: "Fondo de emergencia",
                descripcion: "Reserva equivalente a 3 meses de gastos",
                importeObjetivo: 6000m,
                importeActual: 2340m,
                fechaInicio: fechaInicio.AddMonths(-6),
                fechaObjetivo: null,           // sin fecha límite
                fechaConseguida: null,
                estado: 1,                    // En curso
                color: "#2E7D32",
                icono: "🛡️");

            // ── Meta 2: Vacaciones de verano (Laura) ──────────────────────
            InsertarMeta(idTenant, idAmbito, idLaura,
                nombre: "Vacaciones de verano",
                descripcion: "Viaje familiar a Mallorca en agosto",
                importeObjetivo: 2400m,
                importeActual: 1650m,
                fechaInicio: fechaInicio.AddMonths(-4),
                fechaObjetivo: new DateTime(DateTime.Today.Year, 8, 1),
                fechaConseguida: null,
                estado: 1,                    // En curso
                color: "#1565C0",
                icono: "✈️");

            // ── Meta 3: Cambio de coche (Carlos, a largo plazo) ───────────
            InsertarMeta(idTenant, idAmbito, idCarlos,
                nombre: "Cambio de coche",
                descripcion: "Entrada para el nuevo coche de Carlos",
                importeObjetivo: 8000m,
                importeActual: 1200m,
                fechaInicio: fechaInicio.AddMonths(-8),
                fechaObjetivo: new DateTime(DateTime.Today.Year + 2, 1, 1),
                fechaConseguida: null,
                estado: 1,                    // En curso
                color: "#6A1B9A",
                icono: "🚗");

            // ── Meta 4: Ordenador para Diego (completada) ─────────────────
            InsertarMeta(idTenant, idAmbito, idLaura,
                nombre: "Portátil para Diego",
                descripcion: "Ordenador para el instituto",
                importeObjetivo: 900m,
                importeActual: 900m,
                fechaInicio: fechaInicio.AddMonths(-10),
                fechaObjetivo: fechaInicio.AddMonths(-1),
                fechaConseguida: fechaInicio.AddMonths(-1),
                estado: 2,                    // Conseguida
                color: "#2E7D32",
                icono: "💻");

            // ── Meta 5: Reforma del baño (cancelada) ──────────────────────
            InsertarMeta(idTenant, idAmbito, idCarlos,
                nombre: "Reforma del baño",
                descripcion: "Renovación completa del baño principal",
                importeObjetivo: 5500m,
                importeActual: 800m,
                fechaInicio: fechaInicio.AddMonths(-3),
                fechaObjetivo: new DateTime(DateTime.Today.Year + 1, 6, 1),
                fechaConseguida: null,
                estado: 4,                    // Cancelada
                color: "#E65100",
                icono: "🏠");
        }

        /// <summary>
        /// CrearMetas writes five goals through this helper: three with estado 1, one with estado 2
        /// whose current amount equals its 900 target, and one with estado 4. Start dates lie 3 to
        /// 10 months before the sample start; the first goal, with 2,340 of 6,000 saved, stands at
        /// 39%.
        /// </summary>
        private static void InsertarMeta(
            int idTenant, int idAmbito, int idUsuario,
            string nombre, string descripcion,
            decimal importeObjetivo, decimal importeActual,
            DateTime fechaInicio, DateTime? fechaObjetivo,
            DateTime? fechaConseguida,
            int estado, string color, string icono)
        {
            // Activo is written as the literal 1 and FechaCreacion comes from a parameter, so
            // every goal inserted here is active.
            string sql = @"INSERT INTO Meta (
                            IdTenant, IdAmbito, IdUsuario,
                            Nombre, Descripcion,
                            ImporteObjetivo, ImporteActual,
                            FechaInicio, FechaObjetivo,
                            FechaConseguida, Estado,
                            Color, Icono,
                            Activo, FechaCreacion)
                        VALUES (
                            @idTenant, @idAmbito, @idUsuario,
                            @nombre, @descripcion,
                            @importeObjetivo, @importeActual,
                            @fechaInicio, @fechaObjetivo,
                            @fechaConseguida, @estado,
                            @color, @icono,
                            1, @fechaCreacion);";

            // Dates go out as yyyy-MM-dd strings and missing optional dates as DBNull.Value, while
            // FechaCreacion is bound as a DateTime; the (object) cast gives both branches of each
            // conditional one common type.
            var p = new Dictionary<string, object?> {
                { "@idTenant",         idTenant },
                { "@idAmbito",         idAmbito },
                { "@idUsuario",        idUsuario },
                { "@nombre",           nombre },
                { "@descripcion",      descripcion },
                { "@importeObjetivo",  importeObjetivo },
                { "@importeActual",    importeActual },
                { "@fechaInicio",      fechaInicio.ToString("yyyy-MM-dd") },
                { "@fechaObjetivo",    fechaObjetivo.HasValue ? (object)fechaObjetivo.Value.ToString("yyyy-MM-dd") : DBNull.Value },
                { "@fechaConseguida",  fechaConseguida.HasValue ? (object)fechaConseguida.Value.ToString("yyyy-MM-dd") : DBNull.Value },
                { "@estado",           estado },
                { "@color",            color },
                { "@icono",            icono },
                { "@fechaCreacion",    DateTime.Now }
            };

            // Target dates built from DateTime.Today.Year, such as 1 August of the current year
            // for the holiday goal, can fall before or after today depending on when the sample is
            // loaded.
            DataProviderFactory.Instancia.EjecutarComando(sql, p);
        }

        //  DEUDAS
        private static void CrearDeudas(
            int idTenant, int idAmbito,
            int idCarlos, int idLaura,
            DateTime fechaInicio)
        {
            // ── Deuda 1: Hipoteca familiar (activa, a largo plazo) ────────
            // 185000 €, pagado 42600 €, 25 años
            InsertarDeuda(idTenant, idAmbito, idCarlos,
                nombre: "Hipoteca vivienda habitual",
                descripcion: "Hipoteca 25 años Banco Santander",
                tipo: 2,               // Préstamo
                direccion: 1,          // Lo debo
                importeTotal: 185000m,
                importePagado: 42600m,
                tipoInteres: 2.15m,
                numeroCuotas: 300,
                importeCuota: 680m,
                diaPago: 5,
                fechaInicio: new DateTime(DateTime.Today.Year - 12, 6, 1),
                fechaVencimiento: new DateTime(DateTime.Today.Year + 13, 6, 1),
                estado: 1,             // Activa
                acreedor: "Banco Santander");

            // ── Deuda 2: Préstamo coche (activa) ──────────────────────────
            // 18000 €, pagado 13500 €, 5 años
            InsertarDeuda(idTenant, idAmbito, idCarlos,
                nombre: "Préstamo coche",
                descripcion: "Financiación Toyota RAV4",
                tipo: 1,
                direccion: 1,          // Lo debo
                importeTotal: 18000m,
                importePagado: 13500m,
                tipoInteres: 4.50m,
                numeroCuotas: 60,
                importeCuota: 320m,
                diaPago: 5,
                fechaInicio: new DateTime(DateTime.Today.Year - 3, 3, 1),
                fechaVencimiento: new DateTime(DateTime.Today.Year + 1, 3, 1),
                estado: 1,             // Activa
                acreedor: "Toyota Financial Services");

            // ── Deuda 3: Préstamo a Sara (familiar que le debe a Laura) ─
            // Le deben a Laura → Dirección = 2 (Me deben)
            InsertarDeuda(idTenant, idAmbito, idLaura,
                nombre: "Préstamo a Sara (hermana)",
                descripcion: "Le presté para la mudanza",
                tipo: 4,               // Préstamo familiar
                direccion: 2,          // Me deben
                importeTotal: 800m,
                importePagado: 300m,
                tipoInteres: 0m,
                numeroCuotas: null,
                importeCuota: null,
                diaPago: null,
                fechaInicio: fechaInicio.AddMonths(-5),
                fechaVencimiento: fechaInicio.AddMonths(7),
                estado: 1,             // Activa
                acreedor: "Sara López");

            // ── Deuda 4: Tarjeta VISA Gold (sin pagar, activa) ───────────
            InsertarDeuda(idTenant, idAmbito, idLaura,
                nombre: "Tarjeta VISA Gold",
                descripcion: "Saldo aplazado tarjeta de crédito",
                tipo: 3,               // Tarjeta crédito
                direccion: 1,          // Lo debo
                importeTotal: 1240m,
                importePagado: 0m,
                tipoInteres: 19.99m,
                numeroCuotas: null,
                importeCuota: null,
                diaPago: 25,
                fechaInicio: fechaInicio.AddMonths(-1),
                fechaVencimiento: fechaInicio.AddMonths(2),
                estado: 1,             // Activa
                acreedor: "BBVA");
        }

        /// <summary>
        /// CrearDeudas writes four debts through this helper: three with direccion 1 and one with
        /// direccion 2. The first has 185,000 total and 42,600 paid, leaving 142,400, with 300
        /// instalments between a start twelve years before and an end thirteen years after the
        /// current year, 25 years in all.
        /// </summary>
        private static void InsertarDeuda(
            int idTenant, int idAmbito, int idUsuario,
            string nombre, string descripcion,
            int tipo, int direccion,
            decimal importeTotal, decimal importePagado,
            decimal tipoInteres,
            int? numeroCuotas, decimal? importeCuota, int? diaPago,
            DateTime fechaInicio, DateTime? fechaVencimiento,
            int estado, string acreedor)
        {
            // The column list and the VALUES list must stay in the same order; Activo is fixed at
            // 1 for every debt.
            string sql = @"INSERT INTO Deuda (
                            IdTenant, IdAmbito, IdUsuario,
                            Nombre, Descripcion,
                            Tipo, Direccion,
                            ImporteTotal, ImportePagado,
                            TipoInteres,
                            NumeroCuotas, ImporteCuota, DiaPago,
                            FechaInicio, FechaVencimiento,
                            Estado, Acreedor,
                            Activo, FechaCreacion)
                        VALUES (
                            @idTenant, @idAmbito, @idUsuario,
                            @nombre, @descripcion,
                            @tipo, @direccion,
                            @importeTotal, @importePagado,
                            @tipoInteres,
                            @numeroCuotas, @importeCuota, @diaPago,
                            @fechaInicio, @fechaVencimiento,
                            @estado, @acreedor,
                            1, @fechaCreacion);";

            // Nullable values are boxed with (object?) so a null int? or decimal? falls through ??
            // to DBNull.Value; the two entries without an instalment plan pass null for
            // NumeroCuotas and ImporteCuota, and one of them also for DiaPago.
            var p = new Dictionary<string, object?> {
                { "@idTenant",        idTenant },
                { "@idAmbito",        idAmbito },
                { "@idUsuario",       idUsuario },
                { "@nombre",          nombre },
                { "@descripcion",     descripcion },
                { "@tipo",            tipo },
                { "@direccion",       direccion },
                { "@importeTotal",    importeTotal },
                { "@importePagado",   importePagado },
                { "@tipoInteres",     tipoInteres },
                { "@numeroCuotas",    (object?)numeroCuotas ?? DBNull.Value },
                { "@importeCuota",    (object?)importeCuota ?? DBNull.Value },
                { "@diaPago",         (object?)diaPago ?? DBNull.Value },
                { "@fechaInicio",     fechaInicio.ToString("yyyy-MM-dd") },
                { "@fechaVencimiento",fechaVencimiento.HasValue ? (object)fechaVencimiento.Value.ToString("yyyy-MM-dd") : DBNull.Value },
                { "@estado",          estado },
                { "@acreedor",        acreedor },
                { "@fechaCreacion",   DateTime.Now }
            };

            // The second debt leaves 18,000 − 13,500 = 4,500 outstanding; the last two are dated
            // from fechaInicio, the direccion 2 entry running from five months before to seven
            // months after the sample start.
            DataProviderFactory.Instancia.EjecutarComando(sql, p);
        }

        //  GARANTÍAS
        private static void CrearGarantias(
            int idTenant, int idAmbito,
            int idCarlos, int idLaura,
            DateTime fechaInicio)
        {
            // ── Garantía 1: Televisor Samsung (vigente, compra 1 año) ─────
            InsertarGarantia(idTenant, idAmbito, idCarlos,
                nombre: "Televisor Samsung 65\"",
                descripcion: "TV salón principal",
                marca: "Samsung",
                modelo: "QE65Q80C",
                numeroSerie: null,
                tipo: 2,                     // Fabricante
                precioCompra: 1299m,
                fechaCompra: new DateTime(DateTime.Today.Year - 1, 3, 15),
                fechaFinGarantia: new DateTime(DateTime.Today.Year + 1, 3, 15),
                fechaFinGarantiaExtendida: null,
                tienda: "MediaMarkt",
                proveedor: "Samsung España");

            // ── Garantía 2: Lavadora Bosch (vigente, por vencer pronto) ───
            InsertarGarantia(idTenant, idAmbito, idCarlos,
                nombre: "Lavadora Bosch",
                descripcion: "Lavadora 9kg serie 6",
                marca: "Bosch",
                modelo: "WGG14409ES",
                numeroSerie: null,
                tipo: 1,                     // Tienda
                precioCompra: 649m,
                fechaCompra: new DateTime(DateTime.Today.Year - 2, 2, 1),
                fechaFinGarantia: DateTime.Today.AddDays(18),  // VENCE PRONTO (test alerta)
                fechaFinGarantiaExtendida: null,
                tienda: "El Corte Inglés",
                proveedor: "Bosch España");

            // ── Garantía 3: Portátil Lenovo (vigente, con extensión) ──────
            InsertarGarantia(idTenant, idAmbito, idLaura,
                nombre: "Portátil Lenovo IdeaPad",
                descripcion: "Portátil de Diego para el instituto",
                marca: "Lenovo",
                modelo: "IdeaPad 5 15ALC05",
                numeroSerie: null,
                tipo: 3,                     // Tarjeta de crédito (ejemplo)
                precioCompra: 879m,
                fechaCompra: fechaInicio.AddMonths(-1),
                fechaFinGarantia: fechaInicio.AddMonths(-1).AddYears(2),
                fechaFinGarantiaExtendida: fechaInicio.AddMonths(-1).AddYears(3),
                tienda: "FNAC",
                proveedor: "Lenovo");

            // ── Garantía 4: Nevera (caducada, sin extensión)
            InsertarGarantia(idTenant, idAmbito, idCarlos,
                nombre: "Frigorífico LG",
                descripcion: "Frigorífico combi cocina",
                marca: "LG",
                modelo: "GBB72PZVCN",
                numeroSerie: null,
                tipo: 1,                     // Tienda
                precioCompra: 899m,
                fechaCompra: new DateTime(DateTime.Today.Year - 5, 9, 10),
                fechaFinGarantia: new DateTime(DateTime.Today.Year - 3, 9, 10),
                fechaFinGarantiaExtendida: null,
                tienda: "MediaMarkt",
                proveedor: "LG España");

            // ── Garantía 5: Móvil iPhone de Laura (sin extensión) ─────────
            InsertarGarantia(idTenant, idAmbito, idLaura,
                nombre: "iPhone 15 Laura",
                descripcion: "Teléfono personal de Laura",
                marca: "Apple",
                modelo: "iPhone 15 128GB",
                numeroSerie: null,
                tipo: 4,                     // App/Digital
                precioCompra: 1129m,
                fechaCompra: new DateTime(DateTime.Today.Year - 1, 11, 5),
                fechaFinGarantia: new DateTime(DateTime.Today.Year + 1, 11, 5),
                fechaFinGarantiaExtendida: null,
                tienda: "Apple Store",
                proveedor: "Apple");

            // ── Garantía 6: Taladro Bosch (por vencer — alerta) ───────────
            InsertarGarantia(idTenant, idAmbito, idCarlos,
                nombre: "Taladro percutor Bosch",
                descripcion: "Taladro bricolaje garaje",
                marca: "Bosch",
                modelo: "PSB 18 LI-2",
                numeroSerie: null,
                tipo: 6,                     // Efectivo (compra en mano)
                precioCompra: 189m,
                fechaCompra: new DateTime(DateTime.Today.Year - 1, 6, 20),
                fechaFinGarantia: DateTime.Today.AddDays(45),  // POR VENCER (test alerta)
                fechaFinGarantiaExtendida: null,
                tienda: "Leroy Merlin",
                proveedor: "Bosch");
        }

        /// <summary>
        /// CrearGarantias writes six warranties through this helper, all with a null serial number.
        /// Two end dates are computed from today, 18 and 45 days ahead, so some warranty is always
        /// close to expiry whenever the sample is loaded; one ended three years before the current
        /// year, and one has an extended end a year after its standard end.
        /// </summary>
        private static void InsertarGarantia(
            int idTenant, int idAmbito, int idUsuario,
            string nombre, string? descripcion,
            string marca, string modelo, string? numeroSerie,
            int tipo,
            decimal? precioCompra,
            DateTime fechaCompra, DateTime fechaFinGarantia,
            DateTime? fechaFinGarantiaExtendida,
            string tienda, string proveedor)
        {
            // Activo is fixed at 1 and FechaCreacion is bound from a parameter, as in the goal and
            // debt inserts.
            string sql = @"INSERT INTO Garantia (
                            IdTenant, IdAmbito, IdUsuario,
                            Nombre, Descripcion,
                            Marca, Modelo, NumeroSerie,
                            Tipo, PrecioCompra,
                            FechaCompra, FechaFinGarantia,
                            FechaFinGarantiaExtendida,
                            Tienda, Proveedor,
                            Activo, FechaCreacion)
                        VALUES (
                            @idTenant, @idAmbito, @idUsuario,
                            @nombre, @descripcion,
                            @marca, @modelo, @numeroSerie,
                            @tipo, @precioCompra,
                            @fechaCompra, @fechaFinGarantia,
                            @fechaFinGarantiaExtendida,
                            @tienda, @proveedor,
                            1, @fechaCreacion);";

            // numeroSerie ?? (object)DBNull.Value turns the null serial number into a database
            // null; fechaFinGarantia is non-nullable and always sent as a yyyy-MM-dd string.
            var p = new Dictionary<string, object?> {
                { "@idTenant",              idTenant },
                { "@idAmbito",              idAmbito },
                { "@idUsuario",             idUsuario },
                { "@nombre",                nombre },
                { "@descripcion",           descripcion },
                { "@marca",                 marca },
                { "@modelo",                modelo },
                { "@numeroSerie",           numeroSerie ?? (object)DBNull.Value },
                { "@tipo",                  tipo },
                { "@precioCompra",          (object?)precioCompra ?? DBNull.Value },
                { "@fechaCompra",           fechaCompra.ToString("yyyy-MM-dd") },
                { "@fechaFinGarantia",      fechaFinGarantia.ToString("yyyy-MM-dd") },
                { "@fechaFinGarantiaExtendida", fechaFinGarantiaExtendida.HasValue ? (object)fechaFinGarantiaExtendida.Value.ToString("yyyy-MM-dd") : DBNull.Value },
                { "@tienda",                tienda },
                { "@proveedor",             proveedor },
                { "@fechaCreacion",         DateTime.Now }
            };

            // Warranties dated from DateTime.Today.Year keep fixed spans whatever the current
            // date, e.g. purchase on 15 March of last year ending 15 March of next year, two years
            // in all.
            DataProviderFactory.Instancia.EjecutarComando(sql, p);
        }
    }
}
