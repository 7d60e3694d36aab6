/*
 * Holds a language code and the name shown for it in a selector.
 */
namespace cydetra.guardian.Models
{
    public sealed class LanguageOption
    {
        public string Code { get; init; } = string.Empty;

        public string DisplayName { get; init; } = string.Empty;
    }
}
