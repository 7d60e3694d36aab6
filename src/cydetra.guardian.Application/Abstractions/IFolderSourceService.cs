/*
 * Contract for listing the entries of a monitored folder for a trigger and for testing whether a
 * path belongs to that folder's source.
 */
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;

namespace cydetra.guardian.Application.Abstractions;

public interface IFolderSourceService
{
    IEnumerable<FileSystemEntryContext> EnumerateItems(MonitoredFolder folder, TriggerContext triggerContext);
    bool MatchesFolderSource(MonitoredFolder folder, string path);
}
