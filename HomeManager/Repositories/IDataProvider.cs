using MySqlConnector;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;

namespace HomeManager.Repositories
{
    /// <summary>
    /// Interfaz de abstracción de acceso a datos.
    /// Todas las implementaciones (MariaDB, MSSQL, SQLite) la cumplen.
    /// </summary>
    public interface IDataProvider
    {
        /// <summary>
        /// Reports connectivity as a bool, so callers can check a connection without catching
        /// exceptions.
        /// </summary>
        bool TestConexion();
        void AbrirConexion();
        void CerrarConexion();

        /// <summary>Ejecuta un SELECT y devuelve DataTable.</summary>
        DataTable EjecutarConsulta(string sql, Dictionary<string, object>? parametros = null);

        /// <summary>Ejecuta una consulta escalar (COUNT, MAX, etc.) y devuelve el primer valor.</summary>
        object? EjecutarEscalar(string sql, Dictionary<string, object>? parametros = null);

        /// <summary>Ejecuta INSERT/UPDATE/DELETE y devuelve filas afectadas.</summary>
        int EjecutarComando(string sql, Dictionary<string, object>? parametros = null);

        /// <summary>Última fila insertada (autoincrement/identity/LAST_INSERT_ROWID).</summary>
        long UltimoIdInsertado();

        /// <summary>
        /// Pair each start with exactly one ConfirmarTransaccion or RevertirTransaccion, so the
        /// provider is never left holding an open transaction.
        /// </summary>
        void IniciarTransaccion();
        void ConfirmarTransaccion();
        void RevertirTransaccion();

        bool ExisteTabla(string nombreTabla);
        /// <summary>
        /// Unlike EjecutarComando, this takes a whole script rather than one parameterized
        /// statement and reports no affected-row count.
        /// </summary>
        void EjecutarScript(string script);
    }
}
