/*
 * Shows the teacher's lock screen: one borderless topmost window over the whole virtual screen with
 * the payload's message. The student cannot close it; only Hide does. A later Show renews the message
 * and the lease, and the window hides itself when the lease runs out, so a teacher who goes away
 * leaves no locked screen behind. A LeaseMs of zero or less means no lease.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ClassroomStudentRunner.Models;

namespace ClassroomStudentRunner.Services;

public sealed class OverlayService
{
    private readonly DispatcherTimer _leaseTimer = new();
    private Window? _window;
    private TextBlock? _messageText;
    private bool _allowClose;

    public OverlayService()
    {
        _leaseTimer.Tick += (_, _) => Hide();
    }

    public void Show(LockScreenPayload payload)
    {
        if (_window is null)
        {
            _messageText = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 36,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(40)
            };
            _window = new Window
            {
                Title = "수업 도구",
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Topmost = true,
                Background = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
                Left = SystemParameters.VirtualScreenLeft,
                Top = SystemParameters.VirtualScreenTop,
                Width = SystemParameters.VirtualScreenWidth,
                Height = SystemParameters.VirtualScreenHeight,
                Content = _messageText
            };
            // Alt+F4 and any other close that does not come from Hide is refused.
            _window.Closing += (_, e) => e.Cancel = !_allowClose;
            _window.Show();
        }

        _messageText!.Text = string.IsNullOrWhiteSpace(payload.Message) ? "선생님이 화면을 잠갔습니다." : payload.Message;
        _window.Activate();

        _leaseTimer.Stop();
        if (payload.LeaseMs > 0)
        {
            _leaseTimer.Interval = TimeSpan.FromMilliseconds(payload.LeaseMs);
            _leaseTimer.Start();
        }
    }

    public void Hide()
    {
        _leaseTimer.Stop();
        if (_window is null)
        {
            return;
        }

        _allowClose = true;
        _window.Close();
        _allowClose = false;
        _window = null;
        _messageText = null;
    }
}
