/*
 * Contract for raising user notifications with a title, message and severity, with
 * NotifyToastAsync as a separate toast entry point.
 */
using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.Application.Abstractions;

public interface INotificationService
{
    Task NotifyAsync(string title, string message, NotificationSeverity severity, CancellationToken cancellationToken = default);
    Task NotifyToastAsync(string title, string message, NotificationSeverity severity, CancellationToken cancellationToken = default);
}
