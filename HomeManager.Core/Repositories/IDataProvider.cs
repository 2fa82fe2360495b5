using System.Data;

namespace HomeManager.Repositories;

/// <summary>
/// Interfaz común para proveedores de datos (MySQL y SQLite)
/// </summary>
public interface IDataProvider
{
    /// <summary>
    /// Verifica la conexión a la base de datos
    /// </summary>
    bool TestConexion();

    /// <summary>
    /// Abre la conexión a la base de datos
    /// </summary>
    void AbrirConexion();

    /// <summary>
    /// Cierra la conexión a la base de datos
    /// </summary>
    void CerrarConexion();

    /// <summary>
    /// Ejecuta una consulta SELECT y devuelve un DataTable
    /// </summary>
    DataTable EjecutarConsulta(string sql, Dictionary<string, object?>? parametros = null);

    /// <summary>
    /// Ejecuta una consulta SELECT y devuelve el primer valor
    /// </summary>
    object? EjecutarEscalar(string sql, Dictionary<string, object?>? parametros = null);

    /// <summary>
    /// Ejecuta un INSERT, UPDATE o DELETE y devuelve filas afectadas
    /// </summary>
    int EjecutarComando(string sql, Dictionary<string, object?>? parametros = null);

    /// <summary>
    /// Obtiene el último ID insertado
    /// </summary>
    long UltimoIdInsertado();

    /// <summary>
    /// Inicia una transacción
    /// </summary>
    void IniciarTransaccion();

    /// <summary>
    /// Confirma la transacción
    /// </summary>
    void ConfirmarTransaccion();

    /// <summary>
    /// Revierte la transacción
    /// </summary>
    void RevertirTransaccion();

    /// <summary>
    /// Comprueba si existe la tabla indicada
    /// </summary>
    bool ExisteTabla(string nombreTabla);

    /// <summary>
    /// Ejecuta un script SQL completo (para instalación)
    /// </summary>
    void EjecutarScript(string script);
}
