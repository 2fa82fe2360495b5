/*
 * Stores backup settings: retention limits, the last folder used for admin and for user backups,
 * and the times of the last backups, with effective folders that fall back to the user's Documents
 * folder.
 */
using System;
using System.IO;

namespace HomeManager.Models
{
    public class BackupConfig
    {
        public int DiasMaximos { get; set; }
        public int MaxCopias { get; set; } = 10;
        /// <summary>
        /// CarpetaAdminEfectiva and CarpetaUsuarioEfectiva check Directory.Exists on every read. An
        /// empty value, or a folder removed since it was saved, yields Documents without changing
        /// the stored path.
        /// </summary>
        public string UltimaCarpetaAdmin { get; set; } = string.Empty;
        public string UltimaCarpetaUsuario { get; set; } = string.Empty;
        public DateTime? UltimoBackupCompleto { get; set; } = null;
        public DateTime? UltimoBackupPersonal { get; set; } = null;

        /// Carpeta Admin con fallback a Documentos si la guardada no es accesible
        public string CarpetaAdminEfectiva =>
            !string.IsNullOrEmpty(UltimaCarpetaAdmin) &&
            System.IO.Directory.Exists(UltimaCarpetaAdmin)
                ? UltimaCarpetaAdmin
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        /// Carpeta Usuario con fallback a Documentos si la guardada no es accesible
        public string CarpetaUsuarioEfectiva =>
            !string.IsNullOrEmpty(UltimaCarpetaUsuario) &&
            System.IO.Directory.Exists(UltimaCarpetaUsuario)
                ? UltimaCarpetaUsuario
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }
}
