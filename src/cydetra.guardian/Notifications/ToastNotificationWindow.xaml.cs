/*
 * Shows a toast window with a title, a message and colors chosen by severity, and closes it by
 * itself after four seconds. A private view model set as DataContext supplies the text and
 * brushes. The countdown starts once the window has loaded, stops while the pointer is over the
 * window and starts again when the pointer leaves.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.Notifications;

public partial class ToastNotificationWindow : Window
{
    private readonly DispatcherTimer _closeTimer;

    public ToastNotificationWindow(string titleText, string messageText, NotificationSeverity severity)
    {
        InitializeComponent();
        DataContext = new ToastNotificationViewModel(titleText, messageText, severity);

        _closeTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(4)
        };
        _closeTimer.Tick += (_, _) =>
        {
            // The timer would keep ticking every interval, so it is stopped before the window
            // closes.
            _closeTimer.Stop();
            Close();
        };

        // Starting on Loaded rather than in the constructor means the four seconds count from when
        // the window is shown.
        Loaded += (_, _) => _closeTimer.Start();
        MouseEnter += (_, _) => _closeTimer.Stop();
        MouseLeave += (_, _) => _closeTimer.Start();
    }

    private sealed class ToastNotificationViewModel
    {
        public ToastNotificationViewModel(string titleText, string messageText, NotificationSeverity severity)
        {
            TitleText = titleText;
            MessageText = messageText;

            // Warning and Error each get their own brush set, and any other severity value uses
            // the default set.
            var colors = severity switch
            {
                NotificationSeverity.Warning => CreateBrushes("#FFD18B00", "#FFFFF8EA", "#33D18B00"),
                NotificationSeverity.Error => CreateBrushes("#FFD43F3A", "#FFFFF0EF", "#33D43F3A"),
                _ => CreateBrushes("#FF6B2BD9", "#FFF8F3FF", "#336B2BD9")
            };

            AccentBrush = colors.Accent;
            BackgroundBrush = colors.Background;
            BorderBrush = colors.Border;
        }

        public string TitleText { get; }

        public string MessageText { get; }

        public Brush AccentBrush { get; }

        public Brush BackgroundBrush { get; }

        public Brush BorderBrush { get; }

        private static (Brush Accent, Brush Background, Brush Border) CreateBrushes(string accent, string background, string border)
        {
            return (
                CreateBrush(accent),
                CreateBrush(background),
                CreateBrush(border));
        }

        private static SolidColorBrush CreateBrush(string color)
        {
            // ColorConverter throws if the string does not parse, so only the fixed literals above
            // reach this call.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }
    }
}
