namespace HomeManager.Avalonia.ViewModels;

/// <summary>
/// Modos lógicos de la aplicación detectados según la conexión actual.
/// </summary>
public enum ModoAplicacion
{
    /// <summary>Sin conexión configurada. Sólo se puede entrar en modo demo.</summary>
    SinConexion,

    /// <summary>Conectada a la base de datos de demo (no comparte datos entre usuarios).</summary>
    Demo,

    /// <summary>Conectada a un servidor MariaDB compartido entre varios usuarios.</summary>
    Multiusuario
}
