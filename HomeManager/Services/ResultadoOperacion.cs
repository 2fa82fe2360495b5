namespace HomeManager.Services;

/// <summary>
/// Resultado estándar de cualquier operación de escritura en la base de datos.
/// Todos los servicios devuelven este objeto para tener un manejo
/// de errores consistente en toda la aplicación.
/// </summary>
public class ResultadoOperacion
{
    /// <summary>
    /// Indica si la operación se completó correctamente.
    /// </summary>
    public bool Exitoso { get; set; }

    /// <summary>
    /// Mensaje descriptivo del resultado, tanto si fue bien como si fue mal.
    /// </summary>
    public string Mensaje { get; set; } = string.Empty;

    /// <summary>
    /// ID del registro creado o modificado. 0 si la operación falló o
    /// no generó un ID nuevo.
    /// </summary>
    public int IdGenerado { get; set; } = 0;

    /// <summary>
    /// Excepción capturada si la operación falló, para poder
    /// analizarla en el catch sin necesidad de re-lanzarla.
    /// </summary>
    public Exception? Error { get; set; }

    /// <summary>
    /// Crea un resultado exitoso con mensaje opcional y ID opcional.
    /// Uso: ResultadoOperacion.Ok("Usuario creado correctamente.", idNuevo)
    /// </summary>
    public static ResultadoOperacion Ok(string mensaje = "", int idGenerado = 0) =>
        new()
        {
            Exitoso = true,
            Mensaje = mensaje,
            IdGenerado = idGenerado
        };

    /// <summary>
    /// Crea un resultado fallido con mensaje obligatorio y excepción opcional.
    /// Uso: ResultadoOperacion.Fallo("El email ya existe.")
    /// Uso: ResultadoOperacion.Fallo("Error al guardar.", ex)
    /// </summary>
    public static ResultadoOperacion Fallo(string mensaje, Exception? error = null) =>
        new()
        {
            Exitoso = false,
            Mensaje = mensaje,
            Error = error
        };
}
