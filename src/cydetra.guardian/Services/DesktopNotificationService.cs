/*
 * Shows notifications in two ways: as a tray balloon through a tray service that is looked up on
 * each call, and as stacked toast windows built on the WPF dispatcher. The toasts live in one
 * shared list guarded by a lock. Each new toast or closed toast changes the list, and then every
 * loaded toast is placed again, from the bottom-right corner upward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Helpers;
using cydetra.guardian.Notifications;

namespace cydetra.guardian.Services;

public sealed class DesktopNotificationService : INotificationService
{
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Toasts are kept in the order they arrived, and position in this list sets stacking order, so
    /// index 0 sits lowest.
    /// </summary>
    private readonly List<ToastNotificationWindow> _toastWindows = new();
    private readonly object _sync = new();

    public DesktopNotificationService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public Task NotifyAsync(string title, string message, NotificationSeverity severity, CancellationToken cancellationToken = default)
    {
        // Resolved on each call; if no tray service is registered, nothing is shown and the call
        // still completes.
        var trayService = _serviceProvider.GetService(typeof(ITrayService)) as ITrayService;
        trayService?.ShowNotification(title, message, severity);

        return Task.CompletedTask;
    }

    public Task NotifyToastAsync(string title, string message, NotificationSeverity severity, CancellationToken cancellationToken = default)
    {
        // With no running WPF application there is no UI thread to create windows on, so the toast
        // is dropped.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(() =>
        {
            var toast = new ToastNotificationWindow(
                LocalizationHelper.GetString(title),
                LocalizationHelper.GetString(message),
                severity);
            // Closing a toast removes it and moves the remaining toasts down to fill the gap.
            toast.Closed += (_, _) =>
            {
                lock (_sync)
                {
                    _toastWindows.Remove(toast);
                    RepositionToasts();
                }
            };

            lock (_sync)
            {
                _toastWindows.Add(toast);
                toast.Show();
                RepositionToasts();
            }
        }).Task;
    }

    /// <summary>
    /// Callers must hold _sync. Spacing uses each toast's own height, so the stack assumes equal
    /// heights; a work-area bottom of 1040 with 100-high toasts gives tops of 922, 810 and 698.
    /// </summary>
    private void RepositionToasts()
    {
        var workArea = SystemParameters.WorkArea;
        var toasts = _toastWindows.Where(x => x.IsLoaded).ToList();
        for (var index = 0; index < toasts.Count; index++)
        {
            var toast = toasts[index];
            var left = workArea.Right - toast.Width - 18;
            var top = workArea.Bottom - toast.Height - 18 - index * (toast.Height + 12);

            toast.Left = left;
            toast.Top = top;
        }
    }
}
