/*
 * Carries the success flag, message, optional generated id and optional exception that service
 * operations return; Ok and Fallo build the success and failure cases.
 */
namespace HomeManager.Services
{
    /// <summary>
    /// Resultado uniforme de cualquier operación de los servicios.
    /// Permite devolver Exitoso/Fallo con mensaje y, en los inserts, el id generado.
    /// </summary>
    public class ResultadoOperacion
    {
        public bool   Exitoso     { get; set; }
        public string Mensaje     { get; set; } = string.Empty;
        /// <summary>
        /// Stays zero when no id was generated, which is also the default in Ok.
        /// </summary>
        public int    IdGenerado  { get; set; } = 0;
        public Exception? Error   { get; set; }

        public static ResultadoOperacion Ok(string mensaje = "", int idGenerado = 0)
            => new() { Exitoso = true,  Mensaje = mensaje, IdGenerado = idGenerado };

        public static ResultadoOperacion Fallo(string mensaje, Exception? error = null)
            => new() { Exitoso = false, Mensaje = mensaje, Error = error };
    }
}
