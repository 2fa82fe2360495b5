/*
 * Creates and restores backups of the application's database and file folders, either as a full
 * copy of every table for an administrator or as a per-scope export of one user's data. The public
 * entry points read the connection settings to choose between copying the SQLite file and writing
 * or running a SQL script, then optionally copy folders under the base path. After a backup they
 * save the destination folder and time in the backup settings, then prune older backup folders
 * with the same name prefix. Personal backups are written as JSON, SQL or CSV per scope; restore
 * detects the format from the files present and rejects CSV. All database work goes through the
 * shared provider instance, with progress messages and log lines emitted along the way.
 */
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Repositories;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace HomeManager.Services
{
    /// <summary>
    /// Holds no instance state; the table and folder name lists below are fixed, and
    /// TablasCompleto's order also drives the delete order used by the relational restore.
    /// </summary>
    public static class BackupService
    {
        // ════════════════════════════════════════════════════════════════════
        // TABLAS — solo las del ámbito del usuario
        // ════════════════════════════════════════════════════════════════════

        private static readonly string[] TablasPersonales =
        {
            "Categoria",
            "Cuenta",
            "CuentaUsuario",
            "Movimiento",
            "TransferenciaInterna",
            "Presupuesto",
            "Meta",
            "Deuda",
            "Garantia",
            "Alerta"
        };

        // Backup completo: orden respetando FKs
        private static readonly string[] TablasCompleto =
        {
            "Tenant", "Usuario", "Ambito", "UsuarioAmbito",
            "Categoria", "Cuenta", "CuentaUsuario", "CierreCredito", "Movimiento",
            "TransferenciaInterna", "Presupuesto", "Meta", "Deuda",
            "Garantia", "Alerta", "LogActividad", "Configuracion",
            "MovimientoPeriodico", "PlanPagoPeriodico", "MovimientoDeuda",
            "FraccionamientoCredito", "CuotaDeuda", "Documento"
        };

        // Ficheros de toda la aplicación (backup completo)
        private static readonly string[] CarpetasFicherosCompleto =
        {
            "Documentos",
            "Imagenes",
            "Logs"
        };

        // ════════════════════════════════════════════════════════════════════
        // CONFIGURACIÓN
        // ════════════════════════════════════════════════════════════════════

        public static BackupConfig CargarConfig()
        {
            // Falls back to a default BackupConfig both when the settings file yields null and
            // when reading throws, so callers always get an object they can update; the failure
            // only leaves a log line.
            try
            {
                return ConfiguracionHelper.LeerJson<BackupConfig>(
                    ConfiguracionHelper.RutaFicheroBackup)
                    ?? new BackupConfig();
            }
            catch (Exception ex)
            {
                EscribirLog($"[BackupService.CargarConfig] {ex.Message}");
                return new BackupConfig();
            }
        }

        /// <summary>
        /// A write error is logged and swallowed, so a backup that otherwise succeeded still
        /// returns normally even when its last folder and timestamp could not be saved.
        /// </summary>
        public static void GuardarConfig(BackupConfig config)
        {
            try
            {
                ConfiguracionHelper.GuardarJson(
                    ConfiguracionHelper.RutaFicheroBackup, config);
            }
            catch (Exception ex)
            {
                EscribirLog($"[BackupService.GuardarConfig] {ex.Message}");
            }
        }

        // ════════════════════════════════════════════════════════════════════
        // ADMIN → Backup completo
        // ════════════════════════════════════════════════════════════════════

        public static string EjecutarBackupCompleto(
            string carpetaDestino,
            bool incluirFicheros,
            IProgress<string> progreso = null)
        {
            // Creates a timestamped folder under the destination, dumps the database according to
            // the engine, optionally copies the Documentos, Imagenes and Logs folders, then
            // records the run and prunes old full backups. Any exception is logged and rethrown,
            // and nothing created up to that point is removed.
            try
            {
                EscribirLog("[BackupService.EjecutarBackupCompleto] Inicio");

                // Progress reporting is optional; every report is guarded by a null check.
                if (progreso != null)
                    progreso.Report("Preparando backup completo...");

                // Carpeta destino con timestamp
                string nombreBackup =
                    $"BackupCompleto_{DateTime.Now:yyyyMMdd_HHmmss}";
                // The folder name keeps the BackupCompleto_ prefix that AplicarRetencion matches,
                // so changing the prefix here without changing it there would stop old copies from
                // being pruned.
                string carpetaBackup =
                    Path.Combine(carpetaDestino, nombreBackup);

                Directory.CreateDirectory(carpetaBackup);

                // Detectar motor
                var config = ConfiguracionHelper.LeerJson<ConexionConfig>(
                                 ConfiguracionHelper.RutaFicheroConexion)
                             ?? new ConexionConfig();

                // The engine is read from the connection settings file rather than from the live
                // provider; when the file yields null, the default ConexionConfig decides which
                // branch runs.
                if (config.EsSQLite)
                {
                    // SQLite: backup binario — copia el fichero .db
                    if (progreso != null)
                        progreso.Report("Copiando archivo SQLite...");

                    BackupSQLiteCompleto(config, carpetaBackup);
                }
                else
                {
                    // Relacional: backup SQL
                    if (progreso != null)
                        progreso.Report("Exportando base de datos...");

                    BackupRelacionalCompleto(config, carpetaBackup, progreso);
                }

                // Ficheros del sistema
                if (incluirFicheros)
                {
                    if (progreso != null)
                        progreso.Report("Copiando ficheros del sistema...");

                    string carpetaFicheros = Path.Combine(carpetaBackup, "Ficheros");
                    // Each of the three fixed subfolders of the base path keeps its name under
                    // Ficheros, so restore can copy Ficheros straight back onto the base path;
                    // subfolders that do not exist are skipped.
                    CopiarFicheros(
                        ConfiguracionHelper.RutaBase,
                        carpetaFicheros,
                        CarpetasFicherosCompleto);
                }

                // Guardar última carpeta y retención
                var cfg = CargarConfig();
                // Settings are reloaded after the dump, so the saved file keeps its current
                // contents plus these two fields. Retention then runs with the same settings; it
                // can delete earlier BackupCompleto_ folders but not the one just created, whose
                // creation time is now and which sorts last.
                cfg.UltimaCarpetaAdmin = carpetaDestino;
                cfg.UltimoBackupCompleto = DateTime.Now;
                GuardarConfig(cfg);
                AplicarRetencion(carpetaDestino, "BackupCompleto_", cfg);

                EscribirLog($"[BackupService.EjecutarBackupCompleto] OK → {carpetaBackup}");

                if (progreso != null)
                    progreso.Report("Backup completo finalizado.");

                // Returns the path of the folder just created, not the destination that was passed
                // in.
                return carpetaBackup;
            }
            catch (Exception ex)
            {
                EscribirLog($"[BackupService.EjecutarBackupCompleto] ERROR: {ex.Message}");
                throw;
            }
        }

        // ════════════════════════════════════════════════════════════════════
        // USUARIO → Backup personal
        // ════════════════════════════════════════════════════════════════════

        public static string EjecutarBackupPersonal(
            Usuario usuario,
            List<int> idsAmbitos,
            string carpetaDestino,
            FormatoBackup formato,
            bool incluirFicheros,
            IProgress<string> progreso = null)
        {
            // Writes one export per scope id, in the chosen format, into a single timestamped
            // folder, then optionally copies the document files of those scopes. An empty scope
            // list still creates the folder, updates the settings and runs retention.
            try
            {
                // A null usuario fails here, inside the try, so it is logged and rethrown like any
                // other error.
                EscribirLog($"[BackupService.EjecutarBackupPersonal] " +
                            $"Usuario={usuario.IdUsuario} Formato={formato}");

                if (progreso != null)
                    progreso.Report("Preparando backup personal...");

                // Nombre del backup
                string nombreBackup =
                    $"BackupPersonal_{usuario.Nombre}_{DateTime.Now:yyyyMMdd_HHmmss}";

                // Limpiar caracteres inválidos
                foreach (char c in Path.GetInvalidFileNameChars())
                    nombreBackup = nombreBackup.Replace(c, '_');

                // By this point the name holds none of the characters that
                // Path.GetInvalidFileNameChars lists: a user named A/B yields BackupPersonal_A_B_
                // plus the timestamp, so the user's name cannot add path segments.
                string carpetaBackup =
                    Path.Combine(carpetaDestino, nombreBackup);

                Directory.CreateDirectory(carpetaBackup);

                // Exportar por ámbito
                foreach (int idAmbito in idsAmbitos)
                {
                    if (progreso != null)
                        progreso.Report($"Exportando ámbito {idAmbito}...");

                    // Each scope is exported independently, and an enum value outside the three
                    // cases exports nothing for that scope. JSON and CSV create an Ambito_NNN
                    // subfolder per scope, while SQL writes a single Ambito_NNN.sql file in the
                    // backup root; DetectarFormato relies on exactly this layout.
                    switch (formato)
                    {
                        case FormatoBackup.Json:
                            ExportarAmbitoJson(idAmbito, carpetaBackup);
                            break;
                        case FormatoBackup.Sql:
                            ExportarAmbitoSql(idAmbito, carpetaBackup);
                            break;
                        case FormatoBackup.Csv:
                            ExportarAmbitoCsv(idAmbito, carpetaBackup);
                            break;
                    }
                }

                // Ficheros del usuario
                if (incluirFicheros)
                {
                    if (progreso != null)
                        progreso.Report("Copiando ficheros...");

                    string carpetaFicheros =
                        Path.Combine(carpetaBackup, "Ficheros");
                    // Only files referenced by Documento rows of these scopes are copied, not
                    // whole folders as in the full backup.
                    CopiarFicherosUsuario(idsAmbitos, carpetaFicheros);
                }

                // Guardar última carpeta y retención
                var cfg = CargarConfig();
                // Uses the user-side settings fields, so the administrator's last folder and
                // full-backup time are left untouched.
                cfg.UltimaCarpetaUsuario = carpetaDestino;
                cfg.UltimoBackupPersonal = DateTime.Now;
                GuardarConfig(cfg);
                // The BackupPersonal_ prefix matches every personal backup folder in the
                // destination, whatever user name follows it.
                AplicarRetencion(carpetaDestino, "BackupPersonal_", cfg);

                EscribirLog($"[BackupService.EjecutarBackupPersonal] OK → {carpetaBackup}");

                if (progreso != null)
                    progreso.Report("Backup personal finalizado.");

                return carpetaBackup;
            }
            catch (Exception ex)
            {
                EscribirLog($"[BackupService.EjecutarBackupPersonal] ERROR: {ex.Message}");
                throw;
            }
        }

        // ════════════════════════════════════════════════════════════════════
        // ADMIN → Restaurar completo
        // ════════════════════════════════════════════════════════════════════

        public static void RestaurarBackupCompleto(
            string carpetaBackup,
            bool restaurarFicheros,
            IProgress<string> progreso = null)
        {
            // Overwrites the database from the folder's .db file or .sql script, depending on the
            // current engine, then optionally copies Ficheros back over the base path. Files with
            // the same relative path are overwritten, and other existing files are left in place.
            try
            {
                EscribirLog($"[BackupService.RestaurarBackupCompleto] " +
                            $"Origen: {carpetaBackup}");

                // A missing folder throws before anything in the database is touched.
                if (!Directory.Exists(carpetaBackup))
                    throw new DirectoryNotFoundException(
                        $"No se encontró la carpeta de backup: {carpetaBackup}");

                // The engine comes from the current connection settings, not from the backup's
                // contents: a folder holding only a .sql file fails with FileNotFoundException
                // when SQLite is configured.
                var config = ConfiguracionHelper.LeerJson<ConexionConfig>(
                                 ConfiguracionHelper.RutaFicheroConexion)
                             ?? new ConexionConfig();

                if (config.EsSQLite)
                {
                    if (progreso != null)
                        progreso.Report("Restaurando archivo SQLite...");
                    RestaurarSQLiteCompleto(config, carpetaBackup);
                }
                else
                {
                    if (progreso != null)
                        progreso.Report("Restaurando base de datos...");
                    RestaurarRelacionalCompleto(carpetaBackup, progreso);
                }

                if (restaurarFicheros)
                {
                    if (progreso != null)
                        progreso.Report("Restaurando ficheros del sistema...");

                    string carpetaFicheros = Path.Combine(carpetaBackup, "Ficheros");
                    // A backup without a Ficheros folder is not an error; the file step is simply
                    // skipped.
                    if (Directory.Exists(carpetaFicheros))
                        CopiarDirectorioRecursivo(carpetaFicheros,
                            ConfiguracionHelper.RutaBase);
                }

                EscribirLog("[BackupService.RestaurarBackupCompleto] OK");

                if (progreso != null)
                    progreso.Report("Restauración completa finalizada.");
            }
            catch (Exception ex)
            {
                EscribirLog($"[BackupService.RestaurarBackupCompleto] ERROR: {ex.Message}");
                throw;
            }
        }

        // ════════════════════════════════════════════════════════════════════
        // USUARIO → Restaurar personal
        // ════════════════════════════════════════════════════════════════════

        public static void RestaurarBackupPersonal(
            string carpetaBackup,
            bool restaurarFicheros,
            IProgress<string> progreso = null)
        {
            // Detects the format, switches foreign-key checks off on MariaDB, replays the rows,
            // and switches the checks back on in finally, whether the restore succeeded or threw.
            try
            {
                EscribirLog($"[BackupService.RestaurarBackupPersonal] " +
                            $"Origen: {carpetaBackup}");

                if (!Directory.Exists(carpetaBackup))
                    throw new DirectoryNotFoundException(
                        $"No se encontró la carpeta de backup: {carpetaBackup}");

                // Detectar formato por los ficheros presentes
                FormatoBackup formato = DetectarFormato(carpetaBackup);
                EscribirLog($"[BackupService.RestaurarBackupPersonal] " +
                            $"Formato detectado: {formato}");

                // REPLACE borra y vuelve a insertar la fila que ya existe: en MariaDB sus filas
                // hijas (CierreCredito, MovimientoDeuda, CuotaDeuda) lo impedirían
                ActivarClavesAjenas(false);

                // A CSV backup is recognised but rejected here after the checks have been switched
                // off; the finally block still switches them back on.
                switch (formato)
                {
                    case FormatoBackup.Json:
                        if (progreso != null)
                            progreso.Report("Restaurando datos JSON...");
                        RestaurarDesdeJson(carpetaBackup, progreso);
                        break;

                    case FormatoBackup.Sql:
                        if (progreso != null)
                            progreso.Report("Restaurando datos SQL...");
                        RestaurarDesdeSql(carpetaBackup, progreso);
                        break;

                    case FormatoBackup.Csv:
                        // CSV no soporta restauración directa — solo informar
                        throw new NotSupportedException(
                            "La restauración desde CSV no está soportada. " +
                            "Usa formato JSON o SQL para poder restaurar.");
                }

                // Ficheros si se han seleccionado
                if (restaurarFicheros)
                {
                    if (progreso != null)
                        progreso.Report("Restaurando ficheros...");

                    string carpetaFicheros = Path.Combine(carpetaBackup, "Ficheros");
                    if (Directory.Exists(carpetaFicheros))
                        CopiarDirectorioRecursivo(carpetaFicheros,
                            ConfiguracionHelper.RutaBase);
                }

                EscribirLog("[BackupService.RestaurarBackupPersonal] OK");

                if (progreso != null)
                    progreso.Report("Restauración personal finalizada.");
            }
            catch (Exception ex)
            {
                EscribirLog($"[BackupService.RestaurarBackupPersonal] ERROR: {ex.Message}");
                throw;
            }
            finally
            {
                // Runs on success and failure alike; with a provider other than MariaDB the call
                // does nothing.
                ActivarClavesAjenas(true);
            }
        }

        // ════════════════════════════════════════════════════════════════════
        // BACKUP COMPLETO — SQLite
        // ════════════════════════════════════════════════════════════════════

        private static void BackupSQLiteCompleto(ConexionConfig config, string carpetaBackup)
        {
            // Copies the database file as it is, under its original file name; a missing file
            // throws FileNotFoundException carrying the path, which propagates to the caller's
            // catch.
            string rutaOrigen = config.RutaSQLite;

            if (!File.Exists(rutaOrigen))
                throw new FileNotFoundException("No se encontró el archivo SQLite.", rutaOrigen);

            // Copiar el fichero .db en la carpeta de backup
            string nombreFichero = Path.GetFileName(rutaOrigen);
            string rutaDestino = Path.Combine(carpetaBackup, nombreFichero);

            // A file with the same name already in the backup folder is replaced.
            File.Copy(rutaOrigen, rutaDestino, overwrite: true);

            EscribirLog($"[BackupService.BackupSQLiteCompleto] " +
                        $"Copiado → {rutaDestino}");
        }

        // ════════════════════════════════════════════════════════════════════
        // BACKUP COMPLETO — Relacional (MySQL / SQL Server)
        // ════════════════════════════════════════════════════════════════════

        private static void BackupRelacionalCompleto(
            ConexionConfig config,
            string carpetaBackup,
            IProgress<string> progreso)
        {
            // Builds the whole script in memory, with one SELECT * per table in TablasCompleto
            // order, between statements that switch foreign-key checks off and on. The file name
            // carries its own timestamp, separate from the folder's; restore later takes the first
            // .sql file it finds in the folder.
            string nombreFichero = $"homemanager_{DateTime.Now:yyyyMMdd_HHmmss}.sql";
            string rutaFichero = Path.Combine(carpetaBackup, nombreFichero);

            var sb = new StringBuilder();
            sb.AppendLine("-- HomeManager - Backup completo");
            sb.AppendLine($"-- Fecha: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            sb.AppendLine($"-- Motor: {config.Motor}");
            sb.AppendLine();
            // With checks off at the top, the rows replay regardless of table order.
            // RestaurarRelacionalCompleto depends on this statement, which is why it switches the
            // checks back on itself.
            sb.AppendLine("SET FOREIGN_KEY_CHECKS = 0;");
            sb.AppendLine();

            foreach (string tabla in TablasCompleto)
            {
                if (progreso != null)
                    progreso.Report($"Exportando tabla {tabla}...");

                // A failing table does not abort the backup: its error becomes a SQL comment line
                // in the script plus a log line, and the rest of the tables are still written.
                try
                {
                    var dt = DataProviderFactory.Instancia.EjecutarConsulta(
                        $"SELECT * FROM {tabla}", null);

                    // GenerarInserts returns an empty string for an empty table, so such a table
                    // adds only a blank line.
                    sb.AppendLine(GenerarInserts(tabla, dt));
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"-- ERROR exportando {tabla}: {ex.Message}");
                    EscribirLog($"[BackupService] Error tabla {tabla}: {ex.Message}");
                }
            }

            sb.AppendLine("SET FOREIGN_KEY_CHECKS = 1;");

            File.WriteAllText(rutaFichero, sb.ToString(), Encoding.UTF8);

            EscribirLog($"[BackupService.BackupRelacionalCompleto] " +
                        $"OK → {rutaFichero}");
        }

        // ════════════════════════════════════════════════════════════════════
        // BACKUP PERSONAL — Exportar por ámbito
        // ════════════════════════════════════════════════════════════════════

        private static void ExportarAmbitoJson(int idAmbito, string carpetaBackup)
        {
            // Writes one indented JSON array per non-empty table. Example: idAmbito 7 gives folder
            // Ambito_007, and 1234 gives Ambito_1234, since D3 only pads to at least three digits.
            // Tables with no rows get no file, and per-table errors are logged and skipped.
            string carpetaAmbito = Path.Combine(
                carpetaBackup, $"Ambito_{idAmbito:D3}");
            Directory.CreateDirectory(carpetaAmbito);

            var opciones = new JsonSerializerOptions { WriteIndented = true };

            foreach (string tabla in TablasPersonales)
            {
                try
                {
                    var dt = ObtenerDatosAmbito(tabla, idAmbito);
                    if (dt.Rows.Count == 0) continue;

                    var filas = new List<Dictionary<string, object>>();
                    foreach (DataRow row in dt.Rows)
                    {
                        // Each row becomes a map from column name to value, with DBNull turned
                        // into null so the serializer writes JSON null; other values are
                        // serialized by their runtime type, and RestaurarDesdeJson reads them back
                        // through JsonValueKind.
                        var dict = new Dictionary<string, object>();
                        foreach (DataColumn col in dt.Columns)
                            dict[col.ColumnName] =
                                row[col] == DBNull.Value ? null : row[col];
                        filas.Add(dict);
                    }

                    string json = JsonSerializer.Serialize(filas, opciones);
                    File.WriteAllText(
                        Path.Combine(carpetaAmbito, $"{tabla}.json"),
                        json, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    EscribirLog($"[BackupService.ExportarAmbitoJson] " +
                                $"Error tabla {tabla}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Writes one script, Ambito_NNN.sql, per scope, made of the plain INSERT INTO statements
        /// from GenerarInserts; failed tables become comment lines. Unlike the full backup, it does
        /// not switch foreign-key checks; RestaurarDesdeSql rewrites the INSERT INTO prefixes per
        /// provider at restore time.
        /// </summary>
        private static void ExportarAmbitoSql(int idAmbito, string carpetaBackup)
        {
            var sb = new StringBuilder();
            sb.AppendLine("-- HomeManager - Backup personal");
            sb.AppendLine($"-- Ámbito: {idAmbito}");
            sb.AppendLine($"-- Fecha: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            sb.AppendLine();

            foreach (string tabla in TablasPersonales)
            {
                try
                {
                    var dt = ObtenerDatosAmbito(tabla, idAmbito);
                    if (dt.Rows.Count == 0) continue;
                    sb.AppendLine(GenerarInserts(tabla, dt));
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"-- ERROR exportando {tabla}: {ex.Message}");
                    EscribirLog($"[BackupService.ExportarAmbitoSql] " +
                                $"Error tabla {tabla}: {ex.Message}");
                }
            }

            File.WriteAllText(
                Path.Combine(carpetaBackup, $"Ambito_{idAmbito:D3}.sql"),
                sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Writes semicolon-separated files with every header and value in double quotes, one file
        /// per non-empty table under Ambito_NNN. Restore rejects this format, so it serves only as
        /// an export.
        /// </summary>
        private static void ExportarAmbitoCsv(int idAmbito, string carpetaBackup)
        {
            string carpetaAmbito = Path.Combine(
                carpetaBackup, $"Ambito_{idAmbito:D3}");
            Directory.CreateDirectory(carpetaAmbito);

            foreach (string tabla in TablasPersonales)
            {
                try
                {
                    var dt = ObtenerDatosAmbito(tabla, idAmbito);
                    if (dt.Rows.Count == 0) continue;

                    var sbCsv = new StringBuilder();

                    // Cabecera
                    var cols = new List<string>();
                    foreach (DataColumn col in dt.Columns)
                        cols.Add($"\"{col.ColumnName}\"");
                    sbCsv.AppendLine(string.Join(";", cols));

                    // Filas
                    foreach (DataRow row in dt.Rows)
                    {
                        var vals = new List<string>();
                        foreach (DataColumn col in dt.Columns)
                        {
                            // DBNull and null both become an empty quoted field, so an empty
                            // string and a NULL look the same in the file. Other values use
                            // ToString with the current culture, so decimals and dates follow the
                            // machine's regional format.
                            string val = row[col] != DBNull.Value
                                ? row[col]?.ToString() ?? string.Empty
                                : string.Empty;

                            // Escapar comillas dobles
                            val = val.Replace("\"", "\"\"");
                            // Inner quotes are doubled before wrapping: the value He said "hi" is
                            // written as "He said ""hi""".
                            vals.Add($"\"{val}\"");
                        }
                        sbCsv.AppendLine(string.Join(";", vals));
                    }

                    File.WriteAllText(
                        Path.Combine(carpetaAmbito, $"{tabla}.csv"),
                        sbCsv.ToString(), Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    EscribirLog($"[BackupService.ExportarAmbitoCsv] " +
                                $"Error tabla {tabla}: {ex.Message}");
                }
            }
        }

        // ════════════════════════════════════════════════════════════════════
        // RESTAURAR COMPLETO
        // ════════════════════════════════════════════════════════════════════

        private static void RestaurarSQLiteCompleto(
            ConexionConfig config, string carpetaBackup)
        {
            // Buscar el .db en el backup
            string[] ficheros = Directory.GetFiles(carpetaBackup, "*.db");

            // With more than one .db file present, the first one returned by Directory.GetFiles is
            // used.
            if (ficheros.Length == 0)
                throw new FileNotFoundException(
                    "No se encontró ningún archivo .db en la carpeta de backup.");

            // The active connection is closed before the copy so the file can be overwritten, then
            // reopened; errors from both calls are ignored. If File.Copy throws, the exception
            // propagates and the reopen call is not reached.
            string rutaBackup = ficheros[0];

            // Cerrar conexión activa antes de sobreescribir
            try { DataProviderFactory.Instancia.CerrarConexion(); }
            catch { /* ignorar si ya está cerrada */ }

            // Reemplazar el .db actual
            File.Copy(rutaBackup, config.RutaSQLite, overwrite: true);

            // Reabrir conexión
            try { DataProviderFactory.Instancia.AbrirConexion(); }
            catch { /* ignorar */ }

            EscribirLog($"[BackupService.RestaurarSQLiteCompleto] " +
                        $"Restaurado desde {rutaBackup}");
        }

        private static void RestaurarRelacionalCompleto(
            string carpetaBackup, IProgress<string> progreso)
        {
            // Runs the first .sql file in the folder after emptying every table in TablasCompleto,
            // all inside one transaction.
            string[] ficheros = Directory.GetFiles(carpetaBackup, "*.sql");

            if (ficheros.Length == 0)
                throw new FileNotFoundException(
                    "No se encontró ningún archivo .sql en la carpeta de backup.");

            string rutaBackup = ficheros[0];

            if (progreso != null)
                progreso.Report("Leyendo script SQL...");

            string script = File.ReadAllText(rutaBackup, Encoding.UTF8);

            if (progreso != null)
                progreso.Report("Ejecutando script SQL...");

            // La copia sustituye a los datos: se vacían las tablas (las hijas antes que sus padres) y
            // se ejecuta el script en una sola transacción; si algo falla, nada cambia
            DataProviderFactory.Instancia.IniciarTransaccion();
            try
            {
                // Reversing TablasCompleto deletes children before parents, Documento first and
                // Tenant last, so the deletes pass foreign-key checks before the script switches
                // them off.
                foreach (string tabla in Enumerable.Reverse(TablasCompleto))
                    DataProviderFactory.Instancia.EjecutarComando($"DELETE FROM {tabla};");
                // The script begins with SET FOREIGN_KEY_CHECKS = 0, which is why the finally
                // block switches them back on even when the script fails partway.
                DataProviderFactory.Instancia.EjecutarScript(script);
                DataProviderFactory.Instancia.ConfirmarTransaccion();
            }
            catch
            {
                // Any failure in the deletes or in the script is rolled back and rethrown, so the
                // success log line below is written only after a commit.
                DataProviderFactory.Instancia.RevertirTransaccion();
                throw;
            }
            finally
            {
                // El script las desactiva al empezar
                ActivarClavesAjenas(true);
            }

            EscribirLog($"[BackupService.RestaurarRelacionalCompleto] " +
                        $"Restaurado desde {rutaBackup}");
        }

        // ════════════════════════════════════════════════════════════════════
        // RESTAURAR PERSONAL
        // ════════════════════════════════════════════════════════════════════

        private static void RestaurarDesdeJson(
            string carpetaBackup, IProgress<string> progreso)
        {
            // Within each Ambito_* subfolder, every table that has a JSON file is replayed in
            // TablasPersonales order, each in its own transaction. A missing file is skipped, but
            // any error is logged and rethrown, which stops the whole restore with earlier tables
            // already committed.
            string[] carpetasAmbito = Directory.GetDirectories(
                carpetaBackup, "Ambito_*");

            if (carpetasAmbito.Length == 0)
                throw new DirectoryNotFoundException(
                    "No se encontraron carpetas de ámbito en el backup.");

            // The upsert keyword comes from the connection settings file, so any engine not
            // flagged as SQLite there gets REPLACE INTO.
            var config = ConfiguracionHelper.LeerJson<ConexionConfig>(
                             ConfiguracionHelper.RutaFicheroConexion)
                         ?? new ConexionConfig();

            // INSERT OR REPLACE para SQLite, REPLACE INTO para relacional
            string insertCmd = config.EsSQLite
                ? "INSERT OR REPLACE INTO"
                : "REPLACE INTO";

            foreach (string carpetaAmbito in carpetasAmbito)
            {
                string nombreCarpeta = Path.GetFileName(carpetaAmbito);
                if (progreso != null)
                    progreso.Report($"Restaurando {nombreCarpeta}...");

                foreach (string tabla in TablasPersonales)
                {
                    string rutaFichero = Path.Combine(
                        carpetaAmbito, $"{tabla}.json");

                    // A file holding null or an empty array is skipped without opening a
                    // transaction.
                    if (!File.Exists(rutaFichero)) continue;

                    try
                    {
                        string json = File.ReadAllText(rutaFichero, Encoding.UTF8);
                        var filas = JsonSerializer
                            .Deserialize<List<Dictionary<string, JsonElement>>>(json);

                        if (filas == null || filas.Count == 0) continue;

                        DataProviderFactory.Instancia.IniciarTransaccion();
                        try
                        {
                            foreach (var fila in filas)
                            {
                                // The column list and the placeholder list are both built from the
                                // same unmodified dictionary, so their orders match; each row may
                                // carry its own set of columns.
                                var cols = string.Join(", ", fila.Keys);
                                var parametros = new Dictionary<string, object>();
                                var placeholders = new List<string>();

                                // Column names are spliced into the SQL, so only letters, digits
                                // and underscores pass; char.IsLetterOrDigit also accepts accented
                                // letters such as ñ. A key such as Id Cuenta, with a space, throws
                                // InvalidDataException, which rolls back this table's transaction.
                                foreach (var kvp in fila)
                                {
                                    // Solo nombres de columna válidos
                                    if (!kvp.Key.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                                        throw new InvalidDataException(
                                            $"Nombre de columna no válido: {kvp.Key}");

                                    string param = $"@{kvp.Key}";
                                    placeholders.Add(param);
                                    // JSON null becomes DBNull and true/false become 1/0.
                                    // Everything else is passed as text from JsonElement.ToString:
                                    // numbers keep their JSON text, so 12.5 stays "12.5", and
                                    // strings lose their quotes, leaving conversion to the column
                                    // type to the database.
                                    parametros[param] = kvp.Value.ValueKind switch
                                    {
                                        JsonValueKind.Null  => DBNull.Value,
                                        // MariaDB lee TINYINT(1) como bool: true/false en el JSON
                                        JsonValueKind.True  => 1,
                                        JsonValueKind.False => 0,
                                        _                   => (object)kvp.Value.ToString()
                                    };
                                }

                                string cmd =
                                    $"{insertCmd} {tabla} ({cols}) " +
                                    $"VALUES ({string.Join(", ", placeholders)})";

                                DataProviderFactory.Instancia.EjecutarComando(
                                    cmd, parametros);
                            }
                            // The commit is per table and per scope folder, so a failure in a
                            // later table leaves earlier tables restored.
                            DataProviderFactory.Instancia.ConfirmarTransaccion();
                        }
                        catch
                        {
                            DataProviderFactory.Instancia.RevertirTransaccion();
                            throw;
                        }
                    }
                    catch (Exception ex)
                    {
                        EscribirLog($"[BackupService.RestaurarDesdeJson] " +
                                    $"Error tabla {tabla}: {ex.Message}");
                        // Rethrown after logging the table, so the caller's catch logs the same
                        // message a second time.
                        throw;
                    }
                }
            }
        }

        private static void RestaurarDesdeSql(
            string carpetaBackup, IProgress<string> progreso)
        {
            string[] ficherosSql = Directory.GetFiles(
                carpetaBackup, "Ambito_*.sql");

            if (ficherosSql.Length == 0)
                throw new FileNotFoundException(
                    "No se encontraron archivos .sql de ámbito en el backup.");

            // Como en JSON, cada fila reemplaza a la que ya tiene su clave (SQL Server: INSERT tal cual)
            var proveedor = DataProviderFactory.Instancia;
            // The keyword depends on the live provider's type: SQLite gets INSERT OR REPLACE,
            // MariaDB gets REPLACE, and any other provider keeps a plain INSERT INTO.
            string insertCmd = proveedor is SQLiteProvider ? "INSERT OR REPLACE INTO"
                : proveedor is MariaDBProvider ? "REPLACE INTO" : "INSERT INTO";

            foreach (string fichero in ficherosSql)
            {
                string nombre = Path.GetFileNameWithoutExtension(fichero);
                if (progreso != null)
                    progreso.Report($"Restaurando {nombre}...");

                // Multiline makes ^ match at every line start, so only lines beginning with INSERT
                // INTO are rewritten, matching GenerarInserts' one statement per line; comment
                // lines are untouched. On MariaDB, "INSERT INTO Meta (...)" becomes "REPLACE INTO
                // Meta (...)".
                string script = Regex.Replace(File.ReadAllText(fichero, Encoding.UTF8),
                    "^INSERT INTO", insertCmd, RegexOptions.Multiline);
                // Each scope file runs as one script, with no transaction opened here, in the
                // order Directory.GetFiles returns the files.
                DataProviderFactory.Instancia.EjecutarScript(script);

                EscribirLog($"[BackupService.RestaurarDesdeSql] " +
                            $"Ejecutado: {fichero}");
            }
        }

        // ════════════════════════════════════════════════════════════════════
        // UTILIDADES PRIVADAS
        // ════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Detecta el formato del backup por los ficheros presentes en la carpeta.
        /// </summary>
        private static FormatoBackup DetectarFormato(string carpetaBackup)
        {
            // Buscar en subcarpetas Ambito_
            string[] carpetasAmbito = Directory.GetDirectories(
                carpetaBackup, "Ambito_*");

            // Buscar en la raíz también por si el backup es directo
            string[] ficherosSql = Directory.GetFiles(
                carpetaBackup, "Ambito_*.sql");

            // SQL wins when both a root Ambito_*.sql file and Ambito_ subfolders exist. Inside
            // each subfolder JSON is checked before CSV, the first subfolder holding either
            // decides, and subfolders holding neither are passed over.
            if (ficherosSql.Length > 0)
                return FormatoBackup.Sql;

            foreach (string carpeta in carpetasAmbito)
            {
                string[] jsons = Directory.GetFiles(carpeta, "*.json");
                if (jsons.Length > 0)
                    return FormatoBackup.Json;

                string[] csvs = Directory.GetFiles(carpeta, "*.csv");
                if (csvs.Length > 0)
                    return FormatoBackup.Csv;
            }

            // Reached when there is no root SQL file and no subfolder holds a JSON or CSV file, as
            // with an empty folder.
            throw new InvalidOperationException(
                "No se pudo detectar el formato del backup. " +
                "Verifica que la carpeta seleccionada es un backup válido.");
        }

        /// <summary>
        /// Obtiene los registros de una tabla filtrados por ámbito.
        /// Para CuentaUsuario y TransferenciaInterna usa JOIN con Cuenta.
        /// </summary>
        private static DataTable ObtenerDatosAmbito(string tabla, int idAmbito)
        {
            // The scope id always travels as a parameter, while the table name is interpolated;
            // the table names reaching this method all come from TablasPersonales.
            var param = new Dictionary<string, object>
            {
                { "@idAmbito", idAmbito }
            };

            string sql;

            // CuentaUsuario rows are selected through the IdAmbito of their Cuenta, and
            // TransferenciaInterna rows through the account of their origin movement, so a
            // transfer is exported with the scope its money leaves.
            if (tabla == "CuentaUsuario")
            {
                sql = @"SELECT cu.* FROM CuentaUsuario cu
                            INNER JOIN Cuenta c
                                ON cu.IdCuenta = c.IdCuenta
                            WHERE c.IdAmbito = @idAmbito";
            }
            else if (tabla == "TransferenciaInterna")
            {
                sql = @"SELECT ti.* FROM TransferenciaInterna ti
                            INNER JOIN Movimiento m
                                ON ti.IdMovimientoOrigen = m.IdMovimiento
                            INNER JOIN Cuenta c
                                ON m.IdCuenta = c.IdCuenta
                            WHERE c.IdAmbito = @idAmbito";
            }
            else
            {
                // Every other table is filtered by its own IdAmbito column.
                sql = $"SELECT * FROM {tabla} WHERE IdAmbito = @idAmbito";
            }

            return DataProviderFactory.Instancia.EjecutarConsulta(sql, param);
        }

        /// <summary>
        /// MariaDB/MySQL: activa o desactiva las claves ajenas en la conexión del programa.
        /// </summary>
        private static void ActivarClavesAjenas(bool activas)
        {
            // FOREIGN_KEY_CHECKS is a session variable, so the change affects only the connection
            // the provider runs commands on.
            if (DataProviderFactory.Instancia is MariaDBProvider)
                DataProviderFactory.Instancia.EjecutarComando(
                    $"SET FOREIGN_KEY_CHECKS = {(activas ? 1 : 0)};");
        }

        /// <summary>
        /// Copies each named subfolder of the source that exists, keeping its name; missing
        /// subfolders are skipped silently, and the destination root is created even when none
        /// exists.
        /// </summary>
        private static void CopiarFicheros(
            string rutaOrigen, string carpetaDestino, string[] carpetas)
        {
            Directory.CreateDirectory(carpetaDestino);

            foreach (string subcarpeta in carpetas)
            {
                string rutaCarpetaOrigen = Path.Combine(rutaOrigen, subcarpeta);
                string rutaCarpetaDestino = Path.Combine(
                    carpetaDestino, subcarpeta);

                if (Directory.Exists(rutaCarpetaOrigen))
                    CopiarDirectorioRecursivo(
                        rutaCarpetaOrigen, rutaCarpetaDestino);
            }
        }

        /// <summary>
        /// Las carpetas de documentos son de todos los usuarios: solo se copian los ficheros de los
        /// documentos de los ámbitos del backup, con su ruta relativa.
        /// </summary>
        private static void CopiarFicherosUsuario(List<int> idsAmbitos, string carpetaDestino)
        {
            Directory.CreateDirectory(carpetaDestino);

            // A document belongs to a scope when it is linked to a Movimiento, Deuda, Garantia or
            // MovimientoPeriodico of that scope; the query runs once per scope id.
            const string sql = @"SELECT RutaFichero FROM Documento
                        WHERE IdMovimiento IN (SELECT IdMovimiento FROM Movimiento WHERE IdAmbito = @idAmbito)
                           OR IdDeuda      IN (SELECT IdDeuda FROM Deuda WHERE IdAmbito = @idAmbito)
                           OR IdGarantia   IN (SELECT IdGarantia FROM Garantia WHERE IdAmbito = @idAmbito)
                           OR IdPeriodico  IN (SELECT IdPeriodico FROM MovimientoPeriodico WHERE IdAmbito = @idAmbito)";

            foreach (int idAmbito in idsAmbitos)
            {
                var documentos = DataProviderFactory.Instancia.EjecutarConsulta(
                    sql, new Dictionary<string, object> { { "@idAmbito", idAmbito } });
                foreach (DataRow fila in documentos.Rows)
                {
                    string ruta = fila["RutaFichero"].ToString();
                    string rutaOrigen = ConfiguracionHelper.ARutaAbsoluta(ruta);
                    // Rooted paths are skipped because Path.Combine with a rooted second argument
                    // returns that argument and would point outside the backup folder; missing
                    // files are skipped too. A relative path such as Documentos/x/a.pdf lands at
                    // Ficheros/Documentos/x/a.pdf.
                    if (Path.IsPathRooted(ruta) || !File.Exists(rutaOrigen)) continue;

                    string rutaDestino = Path.Combine(carpetaDestino, ruta);
                    Directory.CreateDirectory(Path.GetDirectoryName(rutaDestino));
                    // A file referenced from two scopes is simply copied again over itself.
                    File.Copy(rutaOrigen, rutaDestino, overwrite: true);
                }
            }
        }

        /// <summary>
        /// Copies files first, then recurses into subfolders depth-first, overwriting same-named
        /// files and deleting nothing already in the destination.
        /// </summary>
        private static void CopiarDirectorioRecursivo(
            string origen, string destino)
        {
            Directory.CreateDirectory(destino);

            // Copiar ficheros
            foreach (string fichero in Directory.GetFiles(origen))
            {
                string nombre = Path.GetFileName(fichero);
                File.Copy(fichero,
                    Path.Combine(destino, nombre), overwrite: true);
            }

            // Copiar subdirectorios recursivamente
            foreach (string dir in Directory.GetDirectories(origen))
            {
                string nombre = Path.GetFileName(dir);
                CopiarDirectorioRecursivo(dir, Path.Combine(destino, nombre));
            }
        }

        /// <summary>
        /// Builds one INSERT per row, with columns in DataTable order and values formatted by
        /// column type. Invariant culture is used for the final case, so 3.5 is written as 3.5
        /// rather than 3,5.
        /// </summary>
        private static string GenerarInserts(string tabla, DataTable dt)
        {
            // An empty table returns an empty string; ExportarAmbitoSql already skips empty tables
            // before calling this method.
            if (dt.Rows.Count == 0) return string.Empty;

            var sb = new StringBuilder();
            sb.AppendLine($"-- Tabla: {tabla} ({dt.Rows.Count} filas)");

            var columnas = new List<string>();
            foreach (DataColumn col in dt.Columns)
                columnas.Add(col.ColumnName);

            string cols = string.Join(", ", columnas);

            foreach (DataRow row in dt.Rows)
            {
                var valores = new List<string>();
                foreach (DataColumn col in dt.Columns)
                {
                    // A row with Id 4, Nombre Cafe's, Activa true, Saldo 12.5 and Fecha null
                    // becomes VALUES (4, 'Cafe''s', 1, 12.5, NULL). Dates are written to the
                    // second, so anything finer is dropped.
                    if (row[col] == DBNull.Value)
                        valores.Add("NULL");
                    else if (col.DataType == typeof(DateTime))
                        valores.Add($"'{(DateTime)row[col]:yyyy-MM-dd HH:mm:ss}'");
                    else if (col.DataType == typeof(string))
                    {
                        string v = row[col].ToString().Replace("'", "''");
                        valores.Add($"'{v}'");
                    }
                    else if (col.DataType == typeof(bool))
                        valores.Add((bool)row[col] ? "1" : "0");
                    else
                        valores.Add(Convert.ToString(row[col], System.Globalization.CultureInfo.InvariantCulture));
                }

                // Each statement sits on its own line starting with INSERT INTO, which the
                // line-start regex in RestaurarDesdeSql depends on.
                sb.AppendLine(
                    $"INSERT INTO {tabla} ({cols}) " +
                    $"VALUES ({string.Join(", ", valores)});");
            }

            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// When DiasMaximos is positive it takes priority and deletes the prefixed folders created
        /// before that many days ago; otherwise a positive MaxCopias keeps only the newest that
        /// many. With zero or less in both settings, nothing is pruned. Errors stop pruning and are
        /// logged, and never reach the backup's caller.
        /// </summary>
        private static void AplicarRetencion(
            string carpetaDestino, string prefijo, BackupConfig config)
        {
            try
            {
                if (!Directory.Exists(carpetaDestino)) return;

                // De la más antigua a la más reciente (el nombre de un backup personal empieza por el usuario)
                var carpetas = Directory.GetDirectories(
                    carpetaDestino, prefijo + "*")
                    .OrderBy(d => Directory.GetCreationTime(d))
                    .ToArray();

                if (config.DiasMaximos > 0)
                {
                    // With DiasMaximos 30, every matching folder created more than 30 days before
                    // this moment is removed.
                    DateTime limite = DateTime.Now.AddDays(-config.DiasMaximos);
                    foreach (string carpeta in carpetas)
                    {
                        if (Directory.GetCreationTime(carpeta) < limite)
                        {
                            Directory.Delete(carpeta, recursive: true);
                            EscribirLog($"[BackupService.AplicarRetencion] " +
                                        $"Eliminado por antigüedad: {carpeta}");
                        }
                    }
                }
                else if (config.MaxCopias > 0 &&
                         carpetas.Length > config.MaxCopias)
                {
                    int aEliminar = carpetas.Length - config.MaxCopias;
                    // Because carpetas is sorted oldest first, the first aEliminar entries are the
                    // oldest: 7 folders with MaxCopias 5 delete the 2 oldest by creation time.
                    for (int i = 0; i < aEliminar; i++)
                    {
                        Directory.Delete(carpetas[i], recursive: true);
                        EscribirLog($"[BackupService.AplicarRetencion] " +
                                    $"Eliminado por límite: {carpetas[i]}");
                    }
                }
            }
            catch (Exception ex)
            {
                EscribirLog($"[BackupService.AplicarRetencion] {ex.Message}");
            }
        }

        /// <summary>
        /// Appends one timestamped line to a per-month file named backup_yyyyMM.log under the logs
        /// path. Any failure, such as a missing logs folder, is swallowed, so logging can never
        /// break a backup or restore.
        /// </summary>
        private static void EscribirLog(string mensaje)
        {
            try
            {
                string log = Path.Combine(
                    ConfiguracionHelper.RutaLogs,
                    $"backup_{DateTime.Now:yyyyMM}.log");
                string linea = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {mensaje}";
                File.AppendAllText(log, linea + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch { }
        }
    }
}
