/*
 * Pairs a value with its display label and an enabled flag for selection lists.
 */
namespace cydetra.guardian.Models
{
    public sealed class LocalizedOption<T>
    {
        public required T Value { get; init; }

        public required string DisplayName { get; init; }

        public bool IsEnabled { get; init; } = true;
    }
}
