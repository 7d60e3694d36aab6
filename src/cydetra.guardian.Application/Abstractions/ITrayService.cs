/*
 * Contract for a disposable tray icon that is initialized, reflects a paused flag and shows
 * severity-tagged notifications.
 */
using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.Application.Abstractions;

public interface ITrayService : IDisposable
{
    void Initialize();
    void UpdatePausedState(bool paused);
    void ShowNotification(string title, string message, NotificationSeverity severity);
}
