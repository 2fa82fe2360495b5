/*
 * Runs SQL against SQL Server over one SqlConnection that is created lazily and reused by every
 * call. Each call opens it if needed, enlists the command in the transaction started by
 * IniciarTransaccion, and binds dictionary parameters, with null sent as DBNull. The connection
 * stays open after each call until CerrarConexion. Scripts are split into batches on GO lines
 * because GO is a client-side separator, not T-SQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;

namespace HomeManager.Repositories
{
    /// <summary>
    /// Proveedor para SQL Server / Azure SQL.
    /// </summary>
    public class SqlServerProvider : IDataProvider
    {
        private readonly string _cadenaConexion;
        private SqlConnection? _conexion;
        private SqlTransaction? _transaccion;

        public SqlServerProvider(string cadenaConexion)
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
            // Closing keeps the object, so later calls reopen the same connection.
            _conexion ??= new SqlConnection(_cadenaConexion);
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

            using var comando = new SqlCommand(sql, _conexion);
            // While a transaction is pending, SqlClient requires each command on that connection
            // to carry it.
            if (_transaccion != null) comando.Transaction = _transaccion;

            AgregarParametros(comando, parametros);

            // The adapter fills the table with the column types reported by the server.
            using var adaptador = new SqlDataAdapter(comando);
            adaptador.Fill(tabla);
            return tabla;
        }

        public object? EjecutarEscalar(
            string sql,
            Dictionary<string, object?>? parametros = null)
        {
            AbrirConexion();
            using var comando = new SqlCommand(sql, _conexion);
            if (_transaccion != null) comando.Transaction = _transaccion;

            AgregarParametros(comando, parametros);
            return comando.ExecuteScalar();
        }

        public int EjecutarComando(
            string sql,
            Dictionary<string, object?>? parametros = null)
        {
            AbrirConexion();
            using var comando = new SqlCommand(sql, _conexion);
            if (_transaccion != null) comando.Transaction = _transaccion;

            AgregarParametros(comando, parametros);
            return comando.ExecuteNonQuery();
        }

        public long UltimoIdInsertado()
        {
            // @@IDENTITY gives the last identity value generated on this connection in any scope.
            // It arrives as a decimal, which Convert.ToInt64 turns into long.
            var resultado = EjecutarEscalar("SELECT @@IDENTITY;");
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
            // Matches the name in any schema of the current database; INFORMATION_SCHEMA.TABLES
            // also lists views.
            const string sql = @"SELECT COUNT(*) FROM 
                        INFORMATION_SCHEMA.TABLES 
                        WHERE TABLE_NAME = @nombre;";
            var parametros = new Dictionary<string, object?> { { "@nombre", nombreTabla } };
            return Convert.ToInt32(EjecutarEscalar(sql, parametros)) > 0;
        }

        /// <summary>
        /// Ejecuta un script SQL que puede contener varios lotes
        /// separados por GO.
        /// </summary>
        public void EjecutarScript(string script)
        {
            // Abre la conexión una única vez para todo el script
            AbrirConexion();

            // SQL Server separa lotes con GO
            var sentencias = script.Split(
                new[] { "\nGO", "\r\nGO" },
                StringSplitOptions.RemoveEmptyEntries);

            // Splitting on both the LF and CRLF forms of GO handles either line ending, and Trim
            // removes leftover line breaks. Each batch, which may hold several statements, runs as
            // one command.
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
            SqlCommand comando,
            Dictionary<string, object?>? parametros)
        {
            // Null values are bound as DBNull so they reach SQL Server as NULL.
            if (parametros == null) return;
            foreach (var param in parametros)
                comando.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
        }
    }
}
