namespace cydetra.guardian.Models
{
    /// <summary>
    /// An archive format offered when creating an archive: Value is stored as ArchiveFormat, Label is shown.
    /// </summary>
    public sealed record ArchiveCreateFormatOption(string Value, string Label);
}
