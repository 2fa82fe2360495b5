/*
 * Holds one named group of emoji strings as an immutable record.
 */
namespace HomeManager.Avalonia.ViewModels
{
    /// <summary>
    /// Record equality compares the Emojis array by reference, not contents.
    /// </summary>
    public record EmojiGrupo(string Nombre, string[] Emojis);
}
