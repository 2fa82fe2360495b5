/*
 * Runs SQL against a SQLite file over one SqliteConnection that is created lazily and reused.
 * Calls reopen it if needed, enlist commands in the transaction started by IniciarTransaccion, and
 * bind dictionary parameters as DBNull when null. EjecutarConsulta reads rows itself instead of
 * using an adapter, so it can give each DataTable column the type of the values actually returned.
 * Commit or rollback clears the transaction field, so later commands run outside it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;

namespace HomeManager.Repositories
{
    /// <summary>
    /// Proveedor para la base de datos SQLite.
    /// </summary>
    public class SQLiteProvider : IDataProvider
    {
        private readonly string _cadenaConexion;
        private SqliteConnection? _conexion;
        private SqliteTransaction? _transaccion;

        public SQLiteProvider(string cadenaConexion)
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
            _conexion ??= new SqliteConnection(_cadenaConexion);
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

            using var comando = new SqliteCommand(sql, _conexion);
            if (_transaccion != null) comando.Transaction = _transaccion;

            AgregarParametros(comando, parametros);

            // The whole result is read through one reader, which is disposed when the method
            // returns.
            using var lector = comando.ExecuteReader();

            // Tipo real de cada columna: SQLite da a una columna calculada el tipo del valor de la
            // fila en curso, así que manda el primer valor no nulo, y una columna entera pasa a
            // Double si otra fila trae decimales (0 entero en una fila y 158.85 en otra)
            var tipos = new Type[lector.FieldCount];
            // conValor marks columns whose type has already been fixed by a non-null value.
            var conValor = new bool[lector.FieldCount];
            // The reader's reported types are only a fallback, kept for columns that are NULL in
            // every row.
            for (int i = 0; i < lector.FieldCount; i++)
                tipos[i] = lector.GetFieldType(i);

            // Lee fila por fila
            var filas = new List<object[]>();
            // All rows are buffered first because a column's final type is known only after the
            // last row has been read.
            while (lector.Read())
            {
                var valores = new object[lector.FieldCount];
                for (int i = 0; i < lector.FieldCount; i++)
                {
                    valores[i] = lector.IsDBNull(i) ? DBNull.Value : lector.GetValue(i);
                    if (valores[i] is DBNull) continue;
                    // Only long is widened to double; any other mismatch keeps the first type
                    // seen. For example, values 0 and then 158.85 set the type to long and then to
                    // double.
                    if (!conValor[i]) { tipos[i] = valores[i].GetType(); conValor[i] = true; }
                    else if (tipos[i] == typeof(long) && valores[i] is double) tipos[i] = typeof(double);
                }
                filas.Add(valores);
            }

            // Crea las columnas con el tipo real
            for (int i = 0; i < lector.FieldCount; i++)
                tabla.Columns.Add(lector.GetName(i), tipos[i]);
            // Columns must exist before rows are added. Rows.Add then stores each value in its
            // column type, so the earlier 0 is held in a double column.
            foreach (var valores in filas)
                tabla.Rows.Add(valores);

            // An empty result still returns its columns, typed from GetFieldType.
            return tabla;
        }

        public object? EjecutarEscalar(
            string sql,
            Dictionary<string, object?>? parametros = null)
        {
            AbrirConexion();
            using var comando = new SqliteCommand(sql, _conexion);
            if (_transaccion != null) comando.Transaction = _transaccion;

            AgregarParametros(comando, parametros);
            return comando.ExecuteScalar();
        }

        public int EjecutarComando(
            string sql,
            Dictionary<string, object?>? parametros = null)
        {
            AbrirConexion();
            using var comando = new SqliteCommand(sql, _conexion);
            if (_transaccion != null) comando.Transaction = _transaccion;

            AgregarParametros(comando, parametros);
            return comando.ExecuteNonQuery();
        }

        public long UltimoIdInsertado()
        {
            // last_insert_rowid is per connection, so it reflects the last insert made through
            // this provider's shared connection.
            var resultado = EjecutarEscalar("SELECT last_insert_rowid();");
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
            // Matches entries of type 'table' only, so views and indexes with that name are not
            // counted.
            const string sql = @"SELECT COUNT(*) FROM sqlite_master 
                        WHERE type='table' AND name=@nombre;";
            var parametros = new Dictionary<string, object?> { { "@nombre", nombreTabla } };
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

            // Each fragment runs through EjecutarComando, so an open transaction covers the whole
            // script, and a failing statement throws and skips the rest.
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
            SqliteCommand comando,
            Dictionary<string, object?>? parametros)
        {
            if (parametros == null) return;
            // Null values are bound as DBNull so SQLite receives NULL.
            foreach (var param in parametros)
                comando.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
        }
    }
}
