// Stand-in for the AvalonEdit library (ICSharpCode.AvalonEdit, not served here): the lookup of
// highlighting definitions. It ships no definitions, so every lookup finds none and the editor
// shows plain text, which its callers allow for.
namespace ICSharpCode.AvalonEdit.Highlighting;

public interface IHighlightingDefinition
{
    string Name { get; }
}

public sealed class HighlightingManager
{
    public static HighlightingManager Instance { get; } = new();

    /// <summary>
    /// The definition known under the name; none are shipped, so this is always null.
    /// </summary>
    public IHighlightingDefinition? GetDefinition(string name) => null;
}
