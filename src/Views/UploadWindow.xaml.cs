/*
 * Lists the MP4 files in the downloads folder, newest first, and lets the student pick one. It
 * checks the chosen file through UploadService against the payload's accepted extensions and size
 * limit, then uploads it and reports progress. A selection arrives from the list or from a preview
 * window's submit button and goes to SelectDownloadFile, which sets _selectedFilePath and enables
 * sending only when the check passes. SubmitSelectedFileAsync checks the file again before
 * uploading. _isUploading is the shared flag that disables the controls and blocks both ways of
 * closing while a transfer runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ClassroomStudentRunner.Models;
using ClassroomStudentRunner.Services;

namespace ClassroomStudentRunner.Views;

public partial class UploadWindow : Window
{
    private readonly UploadService _uploadService;
    private readonly ShowUploadPayload _payload;
    /// <summary>
    /// The one tracked preview window; null when none is open, and cleared when that window closes.
    /// </summary>
    private VideoPreviewWindow? _previewWindow;
    /// <summary>
    /// Set only after a file passes validation, so a non-null value means the send button may
    /// submit it; completion and ClearSelectedFile reset it to null.
    /// </summary>
    private string? _selectedFilePath;
    private bool _isUploading;

    /// <summary>
    /// Raised once per successful upload from SetCompleted, before the confirmation message box
    /// appears.
    /// </summary>
    public event EventHandler? UploadCompleted;

    public string AssignmentId => _payload.AssignmentId;
    public bool IsUploading => _isUploading;
    /// <summary>
    /// Stays true after the first success, so later selections label the send button as a
    /// resubmission.
    /// </summary>
    public bool WasUploadCompleted { get; private set; }

    public UploadWindow(UploadService uploadService, ShowUploadPayload payload)
    {
        InitializeComponent();
        _uploadService = uploadService;
        _payload = payload;

        // The rule line shows the accepted type list, a single-file note and the size limit in
        // megabytes, derived from MaxSizeGb through UploadService.MaxSizeBytes.
        RuleText.Text = $"{BuildAcceptedFileTypeText(payload.AcceptedExts)} · 파일 1개 · {UploadService.FormatMegabytes(UploadService.MaxSizeBytes(payload.MaxSizeGb))}MB 이하";
        // The list is filled once the window has loaded; the select button later refreshes it
        // through the same method.
        Loaded += (_, _) => ShowDownloadFileList();
    }

    private void SelectFileButton_Click(object sender, RoutedEventArgs e)
    {
        ShowDownloadFileList();
    }

    private void DownloadFileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DownloadFileList.SelectedItem is not DownloadVideoFile selectedFile)
        {
            return;
        }

        SelectDownloadFile(selectedFile.FilePath);
    }

    private void PreviewDownloadFileButton_Click(object sender, RoutedEventArgs e)
    {
        // Marks the routed click handled so it goes no further up the element tree, such as to the
        // containing list item.
        e.Handled = true;
        // The button sits inside a list item, so its DataContext is that row's file record.
        if (sender is not FrameworkElement { DataContext: DownloadVideoFile selectedFile })
        {
            return;
        }

        if (!File.Exists(selectedFile.FilePath))
        {
            SetFailure("확인할 영상을 찾을 수 없습니다. 목록 새로고침을 누르세요.");
            return;
        }

        // Selecting also validates; if validation fails the preview still opens, but
        // _selectedFilePath stays null, so submitting from it only shows the pick-a-file message.
        SelectDownloadFile(selectedFile.FilePath);

        // Paths are compared ignoring case, so reopening the same file raises the existing
        // preview, while a different file closes the old preview first.
        if (_previewWindow is not null && _previewWindow.IsVisible)
        {
            if (string.Equals(_previewWindow.FilePath, selectedFile.FilePath, StringComparison.OrdinalIgnoreCase))
            {
                _previewWindow.BringToFront();
                return;
            }

            _previewWindow.Close();
        }

        var window = new VideoPreviewWindow(selectedFile.FilePath)
        {
            Owner = this
        };

        // Subscribed before Show so every close is observed; the handler unsubscribes and clears
        // the reference.
        window.Closed += PreviewWindow_Closed;
        _previewWindow = window;
        window.Show();
        window.BringToFront();
    }

    /// <summary>
    /// Declared async void because it is an event handler; upload exceptions are caught inside
    /// SubmitSelectedFileAsync.
    /// </summary>
    private async void PreviewWindow_Closed(object? sender, EventArgs e)
    {
        if (sender is not VideoPreviewWindow window)
        {
            return;
        }

        window.Closed -= PreviewWindow_Closed;
        // The reference check keeps a newer preview's reference from being cleared by an older
        // window that is closing.
        if (ReferenceEquals(_previewWindow, window))
        {
            _previewWindow = null;
        }

        // Uploads whatever is currently selected, which SelectDownloadFile set when the preview
        // opened; skipped while an upload is already running.
        if (window.SubmitRequested && !_isUploading)
        {
            await SubmitSelectedFileAsync();
        }
    }

    private void ShowDownloadFileList()
    {
        var downloadDirectory = ResolveDownloadDirectory();
        var files = LoadDownloadVideoFiles(downloadDirectory);
        // Captured before rebinding so the earlier choice can be restored if the same path is
        // still in the refreshed list.
        var previouslySelectedPath = _selectedFilePath;

        DownloadFilePanel.Visibility = Visibility.Visible;
        DownloadFolderText.Text = $"다운로드 폴더: {downloadDirectory}";
        SelectFileButton.Content = "목록 새로고침";
        DownloadFileList.ItemsSource = files;
        DownloadFileList.Visibility = files.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        FileListEmptyText.Visibility = files.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        // An empty folder, or a missing one that LoadDownloadVideoFiles returns as an empty array,
        // clears the selection and shows guidance.
        if (files.Length == 0)
        {
            ClearSelectedFile();
            FileNameText.Text = "고른 영상 없음";
            FileSizeText.Text = "다운로드 폴더에 MP4 영상이 없습니다.";
            StatusText.Text = "유튜브 다운로드가 끝난 뒤 목록 새로고침을 누르세요.";
            return;
        }

        var selected = string.IsNullOrWhiteSpace(previouslySelectedPath)
            ? null
            : files.FirstOrDefault(file => string.Equals(file.FilePath, previouslySelectedPath, StringComparison.OrdinalIgnoreCase));

        // Selecting a matching record triggers the SelectionChanged handler, which revalidates the
        // file; null leaves nothing selected.
        DownloadFileList.SelectedItem = selected;
        if (selected is null)
        {
            ClearSelectedFile();
            FileNameText.Text = "목록에서 영상 고르기";
            FileSizeText.Text = $"{files.Length}개 영상 표시됨";
            StatusText.Text = "제출할 영상을 고른 뒤 확인 후 제출 버튼을 누르세요.";
        }
    }

    private void SelectDownloadFile(string filePath)
    {
        // Cleared first so a failed validation leaves no stale path and a disabled send button.
        _selectedFilePath = null;
        SendButton.IsEnabled = false;

        if (!UploadService.TryValidateFile(filePath, _payload, out var error))
        {
            FileNameText.Text = Path.GetFileName(filePath);
            FileSizeText.Text = "제출할 수 없는 파일";
            SetFailure(error);
            return;
        }

        var file = new FileInfo(filePath);
        _selectedFilePath = filePath;
        FileNameText.Text = file.Name;
        FileSizeText.Text = $"{UploadService.FormatMegabytes(file.Length)}MB";
        UploadProgressBar.Value = 0;
        PercentText.Text = "0%";
        StatusText.Text = "목록 오른쪽의 확인 후 제출 버튼을 누르면 영상을 확인할 수 있습니다.";
        SendButton.Content = WasUploadCompleted ? "선택한 영상 다시 제출" : "선택한 영상 제출";
        SendButton.IsEnabled = true;
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        await SubmitSelectedFileAsync();
    }

    /// <summary>
    /// Validation runs again here because the file on disk may have changed or been removed since
    /// it was selected.
    /// </summary>
    private async Task SubmitSelectedFileAsync()
    {
        if (_selectedFilePath is null)
        {
            SetFailure("제출할 영상을 먼저 고르세요.");
            return;
        }

        if (!UploadService.TryValidateFile(_selectedFilePath, _payload, out var error))
        {
            SetFailure(error);
            return;
        }

        // SetUploading sets the flag and disables the controls before the first await, so a second
        // click cannot start another upload.
        SetUploading();
        try
        {
            // A Progress<T> created on the UI thread posts each UpdateProgress call back to that
            // thread, so it can update controls directly.
            var progress = new Progress<UploadProgressInfo>(UpdateProgress);
            // CancellationToken.None is passed, so the upload runs until it finishes or throws.
            await _uploadService.UploadFileAsync(_payload, _selectedFilePath, progress, CancellationToken.None);
            SetCompleted();
        }
        catch (Exception ex)
        {
            // Any exception becomes a status message; the selected path is kept, so SetFailure
            // re-enables the send button for a retry.
            SetFailure($"제출 실패: {ex.Message}");
        }
        finally
        {
            // Runs on both paths; SetCompleted leaves the flag set, so this is where it is cleared
            // after success.
            _isUploading = false;
            CloseButton.IsEnabled = true;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isUploading)
        {
            StatusText.Text = "제출 중에는 창을 닫을 수 없습니다.";
            return;
        }

        Close();
    }

    /// <summary>
    /// Covers closes that bypass CloseButton, such as the title bar button, while an upload runs.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_isUploading)
        {
            e.Cancel = true;
            StatusText.Text = "제출 중에는 창을 닫을 수 없습니다.";
            return;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The preview window is closed together with this window.
        _previewWindow?.Close();
        _previewWindow = null;
        base.OnClosed(e);
    }

    private void SetUploading()
    {
        _isUploading = true;
        SelectFileButton.IsEnabled = false;
        DownloadFileList.IsEnabled = false;
        SendButton.IsEnabled = false;
        CloseButton.IsEnabled = false;
        UploadProgressBar.Value = 0;
        PercentText.Text = "0%";
        StatusText.Text = "제출을 시작합니다.";
    }

    private void UpdateProgress(UploadProgressInfo progress)
    {
        // A TotalBytes of zero or less shows 0% instead of dividing by zero. For example, 25 of
        // 200 MB gives Math.Round(12.5), which rounds to the even value 12; the clamp caps an
        // over-reported SentBytes at 100.
        var percent = progress.TotalBytes <= 0
            ? 0
            : (int)Math.Round(progress.SentBytes * 100.0 / progress.TotalBytes);
        percent = Math.Clamp(percent, 0, 100);

        UploadProgressBar.Value = percent;
        PercentText.Text = $"{percent}%";
        StatusText.Text = $"{UploadService.FormatMegabytes(progress.SentBytes)}MB / {UploadService.FormatMegabytes(progress.TotalBytes)}MB 제출 중";
    }

    private void SetCompleted()
    {
        // The selection is cleared, so sending again requires picking a file, and the button then
        // reads as a resubmission.
        WasUploadCompleted = true;
        _selectedFilePath = null;
        UploadProgressBar.Value = 100;
        PercentText.Text = "100%";
        SelectFileButton.IsEnabled = true;
        DownloadFileList.IsEnabled = true;
        SendButton.IsEnabled = false;
        SendButton.Content = "선택한 영상 다시 제출";
        StatusText.Text = "제출이 완료되었습니다.";
        CloseButton.Content = "닫기";
        // Listeners are notified before the modal message box, which holds this method until it is
        // dismissed.
        UploadCompleted?.Invoke(this, EventArgs.Empty);
        MessageBox.Show(this, "제출이 완료되었습니다.", "제출 완료", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Restores a minimized window and shows a hidden one before raising it; Topmost is set here
    /// and never cleared.
    /// </summary>
    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        if (!IsVisible)
        {
            Show();
        }

        Topmost = true;
        Activate();
        Focus();
    }

    /// <summary>
    /// Used for both validation and upload failures; it re-enables the list and the close button,
    /// and enables send only when a validated path remains.
    /// </summary>
    private void SetFailure(string message)
    {
        _isUploading = false;
        SelectFileButton.IsEnabled = true;
        DownloadFileList.IsEnabled = true;
        SendButton.IsEnabled = _selectedFilePath is not null;
        CloseButton.IsEnabled = true;
        StatusText.Text = message;
    }

    private void ClearSelectedFile()
    {
        _selectedFilePath = null;
        SendButton.IsEnabled = false;
        UploadProgressBar.Value = 0;
        PercentText.Text = "0%";
    }

    /// <summary>
    /// Blank entries are dropped, and a wildcard or no usable entry gives the generic label. For
    /// example, ".mp4", "*.MP4" and "mov" become "MP4, MOV".
    /// </summary>
    private static string BuildAcceptedFileTypeText(string[] acceptedExts)
    {
        var normalized = acceptedExts
            .Where(ext => !string.IsNullOrWhiteSpace(ext))
            .Select(ext => ext.Trim())
            .ToArray();

        if (normalized.Length == 0 || normalized.Any(ext => ext == "*" || ext == "*.*"))
        {
            return "제출 가능: 파일";
        }

        var displayNames = normalized
            .Select(ext => ext.TrimStart('*').TrimStart('.').ToUpperInvariant())
            .Where(ext => ext.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return displayNames.Length == 0
            ? "제출 가능: 파일"
            : $"제출 가능: {string.Join(", ", displayNames)} 파일";
    }

    /// <summary>
    /// If the resolver throws, falls back to Downloads under the user profile, or under the app
    /// folder when the profile path is empty.
    /// </summary>
    private static string ResolveDownloadDirectory()
    {
        try
        {
            return YouTubeDownloadService.ResolveDownloadDirectory();
        }
        catch
        {
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return string.IsNullOrWhiteSpace(profile)
                ? Path.Combine(AppContext.BaseDirectory, "Downloads")
                : Path.Combine(profile, "Downloads");
        }
    }

    /// <summary>
    /// Only top-level .mp4 files are listed, newest write time first; the Exists check drops files
    /// removed during enumeration.
    /// </summary>
    private static DownloadVideoFile[] LoadDownloadVideoFiles(string downloadDirectory)
    {
        if (!Directory.Exists(downloadDirectory))
        {
            return Array.Empty<DownloadVideoFile>();
        }

        return Directory
            .EnumerateFiles(downloadDirectory, "*.mp4", SearchOption.TopDirectoryOnly)
            .Where(path => !path.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
            .Select(path => new FileInfo(path))
            .Where(file => file.Exists)
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Select(file => new DownloadVideoFile(file.FullName, file.Name))
            .ToArray();
    }

    /// <summary>
    /// Bound to list rows; FilePath is the full path used for validation, preview and upload.
    /// </summary>
    private sealed record DownloadVideoFile(string FilePath, string Name);
}
