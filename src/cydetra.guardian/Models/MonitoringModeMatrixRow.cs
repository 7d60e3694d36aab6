/*
 * Holds one display row: a mode name, its trigger summary, and whether it is selected.
 */
namespace cydetra.guardian.Models
{
    public sealed class MonitoringModeMatrixRow
    {
        public required string ModeName { get; init; }

        public required string TriggerSummary { get; init; }

        public bool IsSelected { get; init; }
    }
}
