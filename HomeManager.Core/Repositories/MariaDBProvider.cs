/*
 * Runs SQL against MariaDB or MySQL over one MySqlConnection that is created lazily and reused by
 * every call. Each query, scalar or command call opens the connection if needed, builds a command,
 * enlists it in the transaction started by IniciarTransaccion if there is one, and binds the
 * dictionary parameters. The connection stays open after each call; only CerrarConexion or
 * TestConexion closes it. The transaction field is cleared after commit or rollback, so later
 * commands run outside it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySqlConnector;

namespace HomeManager.Repositories
{
    /// <summary>
    /// Proveedor para MariaDB/MySQL usando MySqlConnector (compatible con ambos).
    /// </summary>
    public class MariaDBProvider : IDataProvider
    {
        private readonly string _cadenaConexion;
        private MySqlConnection? _conexion;
        /// <summary>
        /// Non-null only between IniciarTransaccion and ConfirmarTransaccion or
        /// RevertirTransaccion; a second IniciarTransaccion replaces the reference.
        /// </summary>
        private MySqlTransaction? _transaccion;

        public MariaDBProvider(string cadenaConexion)
        {
            _cadenaConexion = cadenaConexion;
        }

        public bool TestConexion()
        {
            try
            {
                AbrirConexion();
                CerrarConexion();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void AbrirConexion()
        {
            // Closing does not discard the object, so the same connection object is reopened with
            // the same string.
            _conexion ??= new MySqlConnection(_cadenaConexion);
            if (_conexion.State != ConnectionState.Open)
                _conexion.Open();
        }

        public void CerrarConexion()
        {
            if (_conexion?.State == ConnectionState.Open)
                _conexion.Close();
        }

        public DataTable EjecutarConsulta(
            string sql,
            Dictionary<string, object?>? parametros = null)
        {
            AbrirConexion();
            var tabla = new DataTable();

            using var comando = new MySqlCommand(sql, _conexion);
            // While a transaction is pending on the connection, each command must carry it or the
            // connector rejects the command.
            if (_transaccion != null) comando.Transaction = _transaccion;

            AgregarParametros(comando, parametros);

            using var adaptador = new MySqlDataAdapter(comando);
            adaptador.Fill(tabla);
            return tabla;
        }

        public object? EjecutarEscalar(
            string sql,
            Dictionary<string, object?>? parametros = null)
        {
            AbrirConexion();
            using var comando = new MySqlCommand(sql, _conexion);
            if (_transaccion != null) comando.Transaction = _transaccion;

            AgregarParametros(comando, parametros);
            // ExecuteScalar returns null when the query yields no rows.
            return comando.ExecuteScalar();
        }

        public int EjecutarComando(
            string sql,
            Dictionary<string, object?>? parametros = null)
        {
            AbrirConexion();
            using var comando = new MySqlCommand(sql, _conexion);
            if (_transaccion != null) comando.Transaction = _transaccion;

            AgregarParametros(comando, parametros);
            return comando.ExecuteNonQuery();
        }

        public long UltimoIdInsertado()
        {
            // LAST_INSERT_ID is tracked per connection. That holds here because every call shares
            // _conexion, but it must run right after the INSERT.
            var resultado = EjecutarEscalar("SELECT LAST_INSERT_ID();");
            return resultado == null ? 0 : Convert.ToInt64(resultado);
        }

        public void IniciarTransaccion()
        {
            AbrirConexion();
            // AbrirConexion guarantees _conexion is set, which justifies the null-forgiving
            // operator.
            _transaccion = _conexion!.BeginTransaction();
        }

        public void ConfirmarTransaccion()
        {
            _transaccion?.Commit();
            _transaccion = null;
        }

        public void RevertirTransaccion()
        {
            _transaccion?.Rollback();
            _transaccion = null;
        }

        public bool ExisteTabla(string nombreTabla)
        {
            const string sql = @"SELECT COUNT(*) FROM 
                        information_schema.tables 
                        WHERE table_schema = DATABASE() 
                        AND table_name = @nombre;";
            var parametros = new Dictionary<string, object?> { { "@nombre", nombreTabla } };
            // Counts only tables in the schema currently selected, as reported by DATABASE().
            return Convert.ToInt32(EjecutarEscalar(sql, parametros)) > 0;
        }

        /// <summary>
        /// Ejecuta un script SQL que puede contener varias sentencias
        /// separadas por punto y coma (;).
        /// </summary>
        public void EjecutarScript(string script)
        {
            // Abre la conexión una única vez para todo el script
            AbrirConexion();

            // Separa el script por punto y coma y ejecuta cada sentencia
            var sentencias = script.Split(
                new[] { ';' },
                StringSplitOptions.RemoveEmptyEntries);

            // Fragments run one by one through EjecutarComando, so inside an open transaction they
            // join it. The first statement that fails throws and stops the rest.
            foreach (var sentencia in sentencias)
            {
                var sqlLimpio = sentencia.Trim();

                // Salta líneas vacías o solo con espacios
                if (string.IsNullOrWhiteSpace(sqlLimpio))
                    continue;

                // Ejecuta la sentencia
                EjecutarComando(sqlLimpio);
            }
        }

        private void AgregarParametros(
            MySqlCommand comando,
            Dictionary<string, object?>? parametros)
        {
            if (parametros == null) return;
            // Null values are bound as DBNull so they reach the server as SQL NULL.
            foreach (var param in parametros)
                comando.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
        }
    }
}
