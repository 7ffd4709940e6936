/*
 * Drives a three-state window (input, progress, result) around one call to
 * YouTubeDownloadService.DownloadAsync. The download handler switches to the progress state and
 * creates a cancellation source that both the cancel button and the window close can signal. It
 * routes progress reports through UpdateProgress, which moves the bar and lights step labels by
 * percent. Every outcome ends in the result state: success keeps the saved path for the
 * open-folder button, while cancellation and errors go through ShowFailure, and errors are also
 * logged and sorted into actionable or temporary messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClassroomStudentRunner.Services;

namespace ClassroomStudentRunner.Views;

public partial class YouTubeDownloadWindow : Window
{
    /// <summary>
    /// Shown instead of the exception's own text whenever IsUserActionableFailure returns false.
    /// </summary>
    private const string TemporaryDownloadFailureMessage =
        "유튜브 서버 상태가 불안정하거나 일시적인 접속 제한으로 다운로드가 실패했을 수 있습니다.\n" +
        "5~10분 뒤에 다시 시도해주세요.";

    private readonly YouTubeDownloadService _downloadService = new();
    /// <summary>
    /// Non-null only while a download is running; a new one is made on each click and disposed in
    /// the handler's finally, so cancel and close reach only the current run.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    /// <summary>
    /// Set only by ShowSuccess; OpenFolderButton_Click highlights this file when it still exists.
    /// </summary>
    private string? _lastSavedFilePath;
    private string _lastCopyText = string.Empty;
    /// <summary>
    /// Set by SelectMode and read once at the start of each download.
    /// </summary>
    private YouTubeDownloadMode _selectedMode;

    public YouTubeDownloadWindow()
    {
        InitializeComponent();
        // Sets the default mode and its button styling; it must run after InitializeComponent,
        // because SelectMode does nothing while the mode buttons are null.
        SelectMode(YouTubeDownloadMode.VideoMp4);
        ShowInputState(clearUrl: false);
    }

    private async void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        var url = UrlTextBox.Text.Trim();
        var mode = _selectedMode;
        _lastSavedFilePath = null;
        _lastCopyText = string.Empty;
        // The progress panel appears before the address is checked, so an empty address still ends
        // in the result panel with its own message.
        ShowProgressState(mode);

        // Created before the empty check so that both exit paths finish by disposing it and
        // resetting the field to null.
        _downloadCts = new CancellationTokenSource();
        if (string.IsNullOrWhiteSpace(url))
        {
            ShowFailure("주소가 필요합니다.", "유튜브 주소를 입력한 뒤 다시 시도하세요.", "유튜브 주소가 비어 있습니다.");
            DisposeDownloadToken();
            return;
        }

        // A Progress<T> created on the UI thread posts each report back to that thread, so
        // UpdateProgress may touch controls directly.
        var progress = new Progress<YouTubeDownloadProgress>(UpdateProgress);

        try
        {
            var result = await _downloadService.DownloadAsync(url, mode, progress, _downloadCts.Token);
            ShowSuccess(result, mode);
        }
        catch (OperationCanceledException)
        {
            // Reached when the cancel button or window close signals the token; cancellation is
            // not logged.
            ShowFailure("다운로드 취소됨", "다운로드가 취소되었습니다.", "다운로드가 취소되었습니다.");
        }
        catch (Exception ex)
        {
            // Only unexpected failures are logged, with the full exception text including the
            // stack trace.
            AppLog.Write($"YouTube download failed: {ex}");

            var message = CreateFailureMessage(ex);
            // The user sees only the chosen message, while the full exception text goes into the
            // third argument.
            ShowFailure("다운로드 실패", message, $"{message}{Environment.NewLine}{Environment.NewLine}{ex}");
        }
        finally
        {
            DisposeDownloadToken();
        }
    }

    private void UpdateProgress(YouTubeDownloadProgress progress)
    {
        if (progress.Percent is { } percent)
        {
            // Clamps to 0–100 so a report can't push the bar past its range; for example, 104.2
            // becomes 100 and -1 becomes 0.
            var clamped = Math.Max(0, Math.Min(100, percent));
            DownloadProgressBar.Value = clamped;
            // Math.Round uses banker's rounding by default: 42.6 shows 43% and 42.5 shows 42%.
            ProgressPercentText.Text = $"{Math.Round(clamped):0}%";
            UpdateStepState(clamped);
        }

        StatusText.Text = progress.Message;
        _lastCopyText = string.IsNullOrWhiteSpace(progress.Detail)
            ? progress.Message
            : progress.Message + Environment.NewLine + progress.Detail;
        // A blank detail leaves the previous detail line on screen instead of clearing it.
        if (!string.IsNullOrWhiteSpace(progress.Detail))
        {
            ProgressDetailText.Text = progress.Detail;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        _downloadCts?.Cancel();
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Explorer's /select argument opens the folder with the file highlighted; if nothing was
        // saved or the file is gone, the download directory itself opens.
        var target = _lastSavedFilePath is not null && File.Exists(_lastSavedFilePath)
            ? $"/select,\"{_lastSavedFilePath}\""
            : _downloadService.DownloadDirectory;
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = target,
            UseShellExecute = true
        });
    }

    private void NewDownloadButton_Click(object sender, RoutedEventArgs e)
    {
        // Clears the address and resets the progress and result fields; the selected mode is kept.
        ShowInputState(clearUrl: true);
        UrlTextBox.Focus();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void VideoModeButton_Click(object sender, RoutedEventArgs e)
    {
        SelectMode(YouTubeDownloadMode.VideoMp4);
    }

    private void AudioModeButton_Click(object sender, RoutedEventArgs e)
    {
        SelectMode(YouTubeDownloadMode.AudioMp3);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Signals a running download before disposing its source; when the awaiting handler later
        // reaches its finally, the field is already null and the null-conditional dispose does
        // nothing.
        _downloadCts?.Cancel();
        DisposeDownloadToken();
        base.OnClosed(e);
    }

    private void ShowInputState(bool clearUrl)
    {
        if (clearUrl)
        {
            UrlTextBox.Clear();
        }

        InputPanel.Visibility = Visibility.Visible;
        ProgressPanel.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Collapsed;

        InputActionsPanel.Visibility = Visibility.Visible;
        ProgressActionsPanel.Visibility = Visibility.Collapsed;
        ResultActionsPanel.Visibility = Visibility.Collapsed;

        DownloadButton.IsEnabled = true;
        _lastSavedFilePath = null;
        _lastCopyText = string.Empty;
        OpenFolderButton.IsEnabled = false;
        DownloadProgressBar.Value = 0;
        ProgressPercentText.Text = "0%";
        StatusText.Text = "대기 중";
        ProgressDetailText.Text = string.Empty;
        SavedFileText.Text = string.Empty;
        UpdateStepState(0);
        // Reapplies the current mode's button styling without changing the mode.
        SelectMode(_selectedMode);
    }

    private void ShowProgressState(YouTubeDownloadMode mode)
    {
        InputPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        ResultPanel.Visibility = Visibility.Collapsed;

        InputActionsPanel.Visibility = Visibility.Collapsed;
        ProgressActionsPanel.Visibility = Visibility.Visible;
        ResultActionsPanel.Visibility = Visibility.Collapsed;
        // Starts at 3 rather than 0 so UpdateStepState lights the first step at once, since that
        // step's threshold is 3.
        DownloadProgressBar.Value = 3;
        ProgressPercentText.Text = "3%";
        StatusText.Text = "다운로드 준비 중입니다.";
        ProgressDetailText.Text = mode == YouTubeDownloadMode.AudioMp3
            ? "MP3 음악 파일로 저장할 준비를 하고 있습니다."
            : "MP4 동영상 파일로 저장할 준비를 하고 있습니다.";
        UpdateStepState(3);
    }

    private void ShowSuccess(YouTubeDownloadResult result, YouTubeDownloadMode mode)
    {
        _lastSavedFilePath = result.FilePath;
        _lastCopyText = $"다운로드 완료{Environment.NewLine}{result.FilePath}";
        DownloadProgressBar.Value = 100;
        ProgressPercentText.Text = "100%";
        UpdateStepState(100);
        ResultTitleText.Text = "다운로드 완료";
        ResultDescriptionText.Text = "파일이 다운로드 폴더에 저장되었습니다.\n편집 프로그램에서 이 파일을 불러와 작업하세요.";
        // Shows the size in megabytes with one decimal; for example, 5,242,880 bytes gives 5.0MB.
        SavedFileText.Text = $"{Path.GetFileName(result.FilePath)} ({FormatMegabytes(result.SizeBytes)}MB)";
        OpenFolderButton.IsEnabled = true;
        ShowResultState();
    }

    private void ShowFailure(string title, string message, string copyText)
    {
        _lastSavedFilePath = null;
        // A blank copyText falls back to the title and message joined by a newline.
        _lastCopyText = string.IsNullOrWhiteSpace(copyText) ? $"{title}{Environment.NewLine}{message}" : copyText;
        ResultTitleText.Text = title;
        ResultDescriptionText.Text = message;
        SavedFileText.Text = "다시 입력을 누르면 새 주소를 넣고 다시 시도할 수 있습니다.";
        OpenFolderButton.IsEnabled = false;
        ShowResultState();
    }

    private static string CreateFailureMessage(Exception ex)
    {
        // Actionable failures show the exception's own message, and everything else gets the
        // generic retry-later text.
        if (!IsUserActionableFailure(ex))
        {
            return TemporaryDownloadFailureMessage;
        }

        return ex.Message;
    }

    private static bool IsUserActionableFailure(Exception ex)
    {
        var message = ex.Message;
        // A missing file counts as actionable only if its message mentions tools or its file name
        // contains yt-dlp or ffmpeg; any other missing file gets the generic message.
        if (ex is FileNotFoundException fileNotFound)
        {
            var fileName = fileNotFound.FileName ?? string.Empty;
            return message.Contains("tools", StringComparison.OrdinalIgnoreCase) ||
                   fileName.Contains("yt-dlp", StringComparison.OrdinalIgnoreCase) ||
                   fileName.Contains("ffmpeg", StringComparison.OrdinalIgnoreCase);
        }

        // Other exceptions are matched on fixed substrings of the message, with the Korean
        // keywords compared ordinally and the tool names ignoring case; any match means the raw
        // message is shown.
        return message.Contains("주소", StringComparison.Ordinal) ||
               message.Contains("10분", StringComparison.Ordinal) ||
               message.Contains("45MB", StringComparison.Ordinal) ||
               message.Contains("MP4 형식", StringComparison.Ordinal) ||
               message.Contains("영상 길이", StringComparison.Ordinal) ||
               message.Contains("yt-dlp", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("ffmpeg", StringComparison.OrdinalIgnoreCase);
    }

    private void ShowResultState()
    {
        InputPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Visible;

        InputActionsPanel.Visibility = Visibility.Collapsed;
        ProgressActionsPanel.Visibility = Visibility.Collapsed;
        ResultActionsPanel.Visibility = Visibility.Visible;
    }

    private void DisposeDownloadToken()
    {
        _downloadCts?.Dispose();
        _downloadCts = null;
    }

    private void SelectMode(YouTubeDownloadMode mode)
    {
        // Guards against calls made before the named controls exist; in that case _selectedMode is
        // left unchanged as well.
        if (VideoModeButton is null || AudioModeButton is null || SelectedModeText is null)
        {
            return;
        }

        _selectedMode = mode;
        var isVideo = mode == YouTubeDownloadMode.VideoMp4;
        SelectedModeText.Text = isVideo ? "선택: 영상 다운받기" : "선택: 오디오 소리만 받기";

        ApplyModeButtonStyle(
            VideoModeButton,
            isSelected: isVideo,
            accent: Color.FromRgb(37, 99, 235),
            selectedBackground: Color.FromRgb(234, 244, 255));
        ApplyModeButtonStyle(
            AudioModeButton,
            isSelected: !isVideo,
            accent: Color.FromRgb(15, 118, 110),
            selectedBackground: Color.FromRgb(236, 253, 245));
    }

    private static void ApplyModeButtonStyle(Button button, bool isSelected, Color accent, Color selectedBackground)
    {
        // Creates new brushes on every call, so the selected and unselected looks are fully
        // replaced each time.
        button.Background = isSelected
            ? new SolidColorBrush(selectedBackground)
            : new SolidColorBrush(Colors.White);
        button.BorderBrush = isSelected
            ? new SolidColorBrush(accent)
            : new SolidColorBrush(Color.FromRgb(200, 210, 221));
        button.BorderThickness = new Thickness(isSelected ? 2 : 1);
    }

    private static string FormatMegabytes(long bytes)
    {
        // Divides by 1024 twice, so 1,572,864 bytes formats as 1.5; the decimal separator follows
        // the current culture.
        return (bytes / 1024.0 / 1024.0).ToString("0.0");
    }

    /// <summary>
    /// Each label lights once the percent reaches its threshold and stays lit above it; for
    /// example, 20 lights the first two labels, and 96 or more lights all four.
    /// </summary>
    private void UpdateStepState(double percent)
    {
        SetStepActive(StepInfoText, percent >= 3);
        SetStepActive(StepFormatText, percent >= 18);
        SetStepActive(StepDownloadText, percent >= 25);
        SetStepActive(StepFinishText, percent >= 96);
    }

    private static void SetStepActive(TextBlock textBlock, bool active)
    {
        textBlock.Foreground = active
            ? new SolidColorBrush(Color.FromRgb(15, 92, 92))
            : new SolidColorBrush(Color.FromRgb(153, 153, 153));
        textBlock.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
    }
}
