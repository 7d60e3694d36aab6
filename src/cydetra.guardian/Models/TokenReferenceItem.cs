namespace cydetra.guardian.Models
{
    /// <summary>
    /// A pattern token the dialogs list beside a pattern box; a double-click inserts Token.
    /// </summary>
    public sealed record TokenReferenceItem(string Token, string Description);
}
