/*
 * The small topmost widget that the runner starts with. It shows whether the relay is connected and
 * opens the YouTube download window. It owns the relay connection while it is open and carries out
 * the teacher's commands on the UI thread: showUpload opens the upload window, lockScreen and
 * unlockScreen go to the overlay service. Other command types are logged and ignored.
 */
using System.Text.Json;
using System.Windows;
using ClassroomStudentRunner.Models;
using ClassroomStudentRunner.Services;
using ClassroomStudentRunner.Views;

namespace ClassroomStudentRunner;

public partial class MainWindow : Window
{
    private readonly RelayClient _relayClient = new();
    private readonly OverlayService _overlayService = new();
    private UploadWindow? _uploadWindow;
    private YouTubeDownloadWindow? _youTubeDownloadWindow;

    public MainWindow()
    {
        InitializeComponent();
        App.CurrentOverlayService = _overlayService;
        _relayClient.RelayChanged += relay => Dispatcher.BeginInvoke(() => ShowRelayStatus(relay));
        _relayClient.CommandReceived += (type, payload) => Dispatcher.BeginInvoke(() => HandleCommand(type, payload));
        Loaded += (_, _) => _relayClient.Start();
        Closed += (_, _) => _relayClient.Stop();
    }

    public void BringWidgetToFront()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Show();
        Activate();
    }

    private void ShowRelayStatus(DiscoveryResponseDto? relay)
    {
        StatusText.Text = relay is null
            ? "교사 컴퓨터에 연결하는 중입니다."
            : $"교사 컴퓨터({relay.Host})에 연결되었습니다.";
    }

    private void HandleCommand(string type, JsonElement payload)
    {
        try
        {
            switch (type)
            {
                case "showUpload":
                    ShowUploadWindow(payload.Deserialize<ShowUploadPayload>(ProtocolJson.Options)!);
                    break;
                case "lockScreen":
                    _overlayService.Show(payload.Deserialize<LockScreenPayload>(ProtocolJson.Options)!);
                    break;
                case "unlockScreen":
                    _overlayService.Hide();
                    break;
                default:
                    AppLog.Write($"Relay command ignored: {type}");
                    break;
            }
        }
        catch (Exception ex)
        {
            AppLog.Write($"Relay command {type} failed: {ex}");
        }
    }

    /// <summary>
    /// A window already open for the same assignment, or one that is uploading, is raised instead;
    /// one for another assignment is replaced.
    /// </summary>
    private void ShowUploadWindow(ShowUploadPayload payload)
    {
        if (_uploadWindow is not null)
        {
            if (_uploadWindow.IsUploading || _uploadWindow.AssignmentId == payload.AssignmentId)
            {
                _uploadWindow.BringToFront();
                return;
            }

            _uploadWindow.Close();
        }

        var relay = _relayClient.CurrentRelay;
        if (relay is null)
        {
            AppLog.Write("Upload request ignored: no relay is connected.");
            return;
        }

        var window = new UploadWindow(new UploadService(relay), payload);
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_uploadWindow, window))
            {
                _uploadWindow = null;
            }
        };
        _uploadWindow = window;
        window.Show();
        window.BringToFront();
    }

    private void YouTubeDownloadButton_Click(object sender, RoutedEventArgs e)
    {
        if (_youTubeDownloadWindow is not null)
        {
            _youTubeDownloadWindow.Activate();
            return;
        }

        var window = new YouTubeDownloadWindow { Owner = this };
        window.Closed += (_, _) => _youTubeDownloadWindow = null;
        _youTubeDownloadWindow = window;
        window.Show();
    }
}
