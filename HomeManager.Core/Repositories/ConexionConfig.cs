/*
 * Describes the database connection; Motor picks which connection string CadenaConexion builds
 * from the other fields. The password is kept only in PasswordCifrada. EstablecerPassword writes
 * it as the v2 prefix plus Base64 of a random IV followed by AES ciphertext. PasswordDescifrada
 * reads it back each time a MariaDB, MySQL or SQL Server string is built. The AES key is a SHA-256
 * hash of an application tag, the machine name and the Windows user name, so a blob saved by one
 * user on one machine decrypts to empty text anywhere else.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace HomeManager.Repositories
{
    /// <summary>
    /// Configuración de conexión a la BD.
    /// La contraseña se cifra con AES-256 usando clave derivada de la máquina y el usuario.
    /// </summary>
    public class ConexionConfig
    {
        // ─── Propiedades ──────────────────────────────────────────────

        public string Motor { get; set; } = "SQLite";  // SQLite | MariaDB | MySQL | SqlServer
        public string Servidor { get; set; } = string.Empty;
        /// <summary>
        /// Puerto is not updated when Motor changes. PuertoDefecto only computes the usual value (0
        /// for SQLite, 1433 for SqlServer, 3306 otherwise) for callers to assign.
        /// </summary>
        public int Puerto { get; set; } = 3306;        // 3306 MariaDB/MySQL, 1433 SQL Server
        public string BaseDatos { get; set; } = string.Empty;
        public string Usuario { get; set; } = string.Empty;
        public string RutaSQLite { get; set; } = string.Empty;
        public bool UsarSSL { get; set; } = false;
        public int TimeoutConexion { get; set; } = 30;
        /// <summary>
        /// Either empty or the v2 prefix followed by Base64; any other non-empty value counts as
        /// legacy and yields an empty password.
        /// </summary>
        public string PasswordCifrada { get; set; } = string.Empty;

        /// <summary>
        /// Engine names use ordinal, case-sensitive equality, so "sqlite" matches none of these
        /// flags and makes CadenaConexion throw.
        /// </summary>
        public bool EsSQLite => Motor == "SQLite";
        public bool EsMariaDB => Motor == "MariaDB";
        public bool EsMySQL => Motor == "MySQL";
        public bool EsSqlServer => Motor == "SqlServer";

        /// <summary>Puerto por defecto según el motor.</summary>
        public int PuertoDefecto => Motor switch
        {
            "SQLite"    => 0,
            "MariaDB"   => 3306,
            "MySQL"     => 3306,
            "SqlServer" => 1433,
            _           => 3306
        };

        // ─── Cadenas de conexión calculadas ───────────────────────────

        public string CadenaConexionSQLite =>
            $"Data Source={RutaSQLite};";

        // MariaDB y MySQL usan el mismo conector (MySqlConnector)
        public string CadenaConexionMariaDB =>
            $"Server={Servidor};" +
            $"Port={Puerto};" +
            $"Database={BaseDatos};" +
            $"User={Usuario};" +
            $"Password={PasswordDescifrada};" +
            $"SslMode={(UsarSSL ? "Required" : "None")};" +
            $"ConnectionTimeout={TimeoutConexion};";

        /// <summary>
        /// Uses the host,port form that SQL Server expects. Like the MariaDB string, reading this
        /// property decrypts the password on every access.
        /// </summary>
        public string CadenaConexionSqlServer =>
            $"Server={Servidor},{Puerto};" +
            $"Database={BaseDatos};" +
            $"User Id={Usuario};" +
            $"Password={PasswordDescifrada};" +
            $"TrustServerCertificate=True;" +
            $"Connection Timeout={TimeoutConexion};";

        /// <summary>
        /// MySQL reuses the MariaDB string because both go through the same connector; any other
        /// Motor value throws here.
        /// </summary>
        public string CadenaConexion => Motor switch
        {
            "SQLite"    => CadenaConexionSQLite,
            "MariaDB"   => CadenaConexionMariaDB,
            "MySQL"     => CadenaConexionMariaDB,
            "SqlServer" => CadenaConexionSqlServer,
            _           => throw new Exception($"Motor de BD no soportado: {Motor}")
        };

        // ─── Seguridad v2 ─────────────────────────────────────────────
        //
        // La contraseña se cifra con AES usando una clave derivada del
        // nombre de la aplicación, la máquina y el usuario de Windows.
        //
        // El prefijo "v2:" se añade al blob cifrado para distinguir de
        // contraseñas en formato antiguo, que ya no se pueden descifrar.
        private const string PrefixV2 = "v2:";

        /// <summary>
        /// True for any stored value that lacks the v2 prefix; such values are never passed to
        /// DescifrarAes.
        /// </summary>
        public bool EsFormatoLegacy =>
            !string.IsNullOrEmpty(PasswordCifrada) &&
            !PasswordCifrada.StartsWith(PrefixV2, StringComparison.Ordinal);

        /// <summary>
        /// EstablecerPassword always writes "v2" here, including when the password is cleared.
        /// </summary>
        public string ScopeProteccion { get; set; } = "v2";

        /// <summary>
        /// Descifra la contraseña usando AES con la clave derivada
        /// de la máquina y el usuario actual.
        /// </summary>
        public string PasswordDescifrada =>
            string.IsNullOrEmpty(PasswordCifrada) ? string.Empty :
            (EsSQLite) ? string.Empty :
            EsFormatoLegacy ? string.Empty :
            DescifrarAes(PasswordCifrada[PrefixV2.Length..]);

        /// <summary>
        /// A null or empty password clears the stored blob. Otherwise each call encrypts with a
        /// fresh random IV, so saving the same password twice gives different stored text.
        /// </summary>
        public void EstablecerPassword(string passwordPlana)
        {
            if (string.IsNullOrEmpty(passwordPlana))
            {
                PasswordCifrada = string.Empty;
                ScopeProteccion = "v2";
                return;
            }
            PasswordCifrada = PrefixV2 + CifrarAes(passwordPlana);
            ScopeProteccion = "v2";
        }

        /// <summary>¿Podemos descifrar la contraseña actual?</summary>
        public bool PasswordAccesible
        {
            get
            {
                // No stored password counts as accessible, and a legacy blob never does. Otherwise
                // success is judged by a non-empty decryption, since DescifrarAes reports every
                // failure as empty text.
                if (string.IsNullOrEmpty(PasswordCifrada)) return true;
                if (EsFormatoLegacy) return false;
                return !string.IsNullOrEmpty(PasswordDescifrada);
            }
        }

        // ─── Cifrado interno ──────────────────────────────────────────
        private static byte[] DerivarClave()
        {
            // Combina aplicación + máquina + usuario para derivar la clave AES.
            var identidad = "HomeManager:" + Environment.MachineName
                          + ":" + Environment.UserName;
            // The 32-byte SHA-256 digest is used directly as the key, giving AES-256. It depends
            // on MachineName and UserName at call time, so a change to either changes the key.
            return SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(identidad));
        }

        private static string CifrarAes(string texto)
        {
            var clave      = DerivarClave();
            var iv         = new byte[16];
            RandomNumberGenerator.Create().GetBytes(iv);
            var bytes      = Encoding.UTF8.GetBytes(texto);

            using var aes  = Aes.Create();
            aes.Key        = clave;
            aes.IV         = iv;

            using var ms   = new MemoryStream();
            // The IV is written before the CryptoStream wraps the buffer, so the output is 16 IV
            // bytes followed by the ciphertext, the layout DescifrarAes splits apart.
            ms.Write(iv, 0, iv.Length);
            using var cs   = new CryptoStream(ms, aes.CreateEncryptor(),
                                              CryptoStreamMode.Write);
            cs.Write(bytes, 0, bytes.Length);
            // Closing the CryptoStream writes the final padded block; reading ms before this would
            // miss it. MemoryStream.ToArray still works after the stream is closed.
            cs.Close();
            return Convert.ToBase64String(ms.ToArray());
        }

        private static string DescifrarAes(string base64)
        {
            try
            {
                var cipher = Convert.FromBase64String(base64);
                // Anything shorter than the 16-byte IV plus one byte cannot hold ciphertext and is
                // treated as undecryptable.
                if (cipher.Length < 17) return string.Empty;
                var clave  = DerivarClave();
                var iv     = cipher.Take(16).ToArray();
                var datos  = cipher.Skip(16).ToArray();
                using var aes = Aes.Create();
                aes.Key       = clave;
                aes.IV        = iv;
                using var ms  = new MemoryStream();
                using var cs  = new CryptoStream(new MemoryStream(datos),
                                                  aes.CreateDecryptor(),
                                                  CryptoStreamMode.Read);
                cs.CopyTo(ms);
                // Bytes are read back as UTF-8, matching the encoding CifrarAes used.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
            catch
            {
                // Si la clave es distinta o el blob está corrupto, devolvemos
                // vacío.
                return string.Empty;
            }
        }
    }
}
