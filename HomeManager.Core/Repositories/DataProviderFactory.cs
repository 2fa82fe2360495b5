/*
 * Builds the IDataProvider that matches ConexionConfig.Motor and keeps one shared instance in a
 * static field that Instancia hands out. Inicializar or InicializarDesdeConfig must run before
 * Instancia is read, or it throws. Cerrar closes the connection and clears the instance, so the
 * next Inicializar starts fresh. CrearProveedor builds and tests a provider without touching the
 * shared one. Any exception while building or testing is swallowed and reported as false or null.
 */
using System;
using HomeManager.Helpers;

namespace HomeManager.Repositories
{
    /// <summary>
    /// Fábrica que crea el proveedor de datos correcto según el motor configurado.
    /// </summary>
    public static class DataProviderFactory
    {
        /// <summary>
        /// The single shared provider; null means not initialized.
        /// </summary>
        private static IDataProvider? _instancia;

        /// <summary>
        /// Devuelve la instancia actual del proveedor.
        /// Lanza excepción si no se ha inicializado aún.
        /// </summary>
        public static IDataProvider Instancia =>
            _instancia
            ?? throw new Exception("El proveedor de datos no ha sido inicializado. Llama primero a Inicializar().");

        /// <summary>
        /// Crea e inicializa el proveedor con la configuración dada.
        /// Guarda la instancia en _instancia para que todos los repositorios la usen.
        /// </summary>
        public static bool Inicializar(ConexionConfig config)
        {
            try
            {
                _instancia = config.Motor switch
                {
                    "SQLite"    => new SQLiteProvider(config.CadenaConexion),
                    "MariaDB"   => new MariaDBProvider(config.CadenaConexion),
                    "MySQL"     => new MariaDBProvider(config.CadenaConexion),
                    "SqlServer" => new SqlServerProvider(config.CadenaConexion),
                    _           => throw new Exception($"Motor no soportado: {config.Motor}")
                };

                // The provider stays stored even when TestConexion returns false, so
                // EstaInicializado can be true after a false return. Only an exception clears it.
                return _instancia.TestConexion();
            }
            catch
            {
                // On an exception, any earlier instance is also dropped, not just the one being
                // built.
                _instancia = null;
                return false;
            }
        }

        /// <summary>
        /// Indica si el proveedor ya ha sido inicializado.
        /// </summary>
        public static bool EstaInicializado => _instancia != null;

        /// <summary>
        /// Cierra la conexión y limpia la instancia.
        /// </summary>
        public static void Cerrar()
        {
            _instancia?.CerrarConexion();
            _instancia = null;
        }

        /// <summary>
        /// Devuelve un proveedor sin guardarlo como instancia global.
        /// </summary>
        public static IDataProvider? CrearProveedor(ConexionConfig config)
        {
            try
            {
                IDataProvider proveedor = config.Motor switch
                {
                    "SQLite"    => new SQLiteProvider(config.CadenaConexion),
                    "MariaDB"   => new MariaDBProvider(config.CadenaConexion),
                    "MySQL"     => new MariaDBProvider(config.CadenaConexion),
                    "SqlServer" => new SqlServerProvider(config.CadenaConexion),
                    _           => throw new Exception($"Motor no soportado: {config.Motor}")
                };
                // TestConexion opens and then closes the connection, so a returned provider starts
                // closed and reopens on first use.
                return proveedor.TestConexion() ? proveedor : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lee la configuración del fichero de conexión y crea el proveedor automáticamente.
        /// </summary>
        public static bool InicializarDesdeConfig()
        {
            var config = ConfiguracionHelper.LeerJson<ConexionConfig>(
                ConfiguracionHelper.RutaFicheroConexion);

            // A null result from LeerJson counts as failure and leaves any existing instance
            // untouched.
            if (config == null) return false;
            return Inicializar(config);
        }
    }
}
