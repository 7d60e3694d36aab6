/*
 * Contract for tracking live work at folder, rule and item level: each Begin method returns an
 * IDisposable handle, query methods report what is running, and GetSnapshots lists current
 * activity.
 */
using cydetra.guardian.Application.Models;

namespace cydetra.guardian.Application.Abstractions;

public interface IExecutionActivityService
{
    event EventHandler? ActivityChanged;

    IDisposable BeginFolder(Guid folderId);
    IDisposable BeginRule(Guid folderId, Guid ruleId);
    IDisposable BeginItem(Guid folderId, Guid ruleId, string path);
    bool IsFolderRunning(Guid folderId);
    bool IsRuleRunning(Guid ruleId);
    Guid? GetCurrentRuleId(Guid folderId);
    IReadOnlyList<ExecutionActivitySnapshot> GetSnapshots();
}
