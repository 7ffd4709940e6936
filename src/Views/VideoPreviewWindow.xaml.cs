/*
 * Plays one video file for review and records whether the user chose to submit it. The owner reads
 * FilePath to decide whether to reuse this window, and reads SubmitRequested in its Closed handler
 * to start the upload. Playback state is tracked by the handlers, which switch the play button
 * between pause, play and replay labels.
 */
using System;
using System.Windows;

namespace ClassroomStudentRunner.Views;

public partial class VideoPreviewWindow : Window
{
    private readonly string _filePath;
    /// <summary>
    /// Kept in step by every play, pause, end and failure handler, since the toggle button relies
    /// on it.
    /// </summary>
    private bool _isPlaying;

    public string FilePath => _filePath;
    public bool SubmitRequested { get; private set; }

    public VideoPreviewWindow(string filePath)
    {
        InitializeComponent();
        _filePath = filePath;
        FileTitleText.Text = System.IO.Path.GetFileName(filePath);
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Uses the full path the list takes from FileInfo.FullName, and playback starts as soon as
        // the window loads.
        VideoPlayer.Source = new Uri(_filePath);
        VideoPlayer.Play();
        _isPlaying = true;
        PlayPauseButton.Content = "일시정지";
        StatusText.Text = "재생 중";
    }

    private void PlayPauseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isPlaying)
        {
            VideoPlayer.Pause();
            _isPlaying = false;
            PlayPauseButton.Content = "재생";
            StatusText.Text = "일시정지";
            return;
        }

        // After the video ends the position sits at its end; for a 90-second file at 90 s, this
        // rewinds to zero before playing.
        if (IsAtEnd())
        {
            VideoPlayer.Position = TimeSpan.Zero;
        }

        VideoPlayer.Play();
        _isPlaying = true;
        PlayPauseButton.Content = "일시정지";
        StatusText.Text = "재생 중";
    }

    private void RestartButton_Click(object sender, RoutedEventArgs e)
    {
        VideoPlayer.Position = TimeSpan.Zero;
        VideoPlayer.Play();
        _isPlaying = true;
        PlayPauseButton.Content = "일시정지";
        StatusText.Text = "처음부터 재생 중";
    }

    private void VideoPlayer_MediaEnded(object sender, RoutedEventArgs e)
    {
        _isPlaying = false;
        PlayPauseButton.Content = "다시 재생";
        StatusText.Text = "재생 완료";
    }

    private void VideoPlayer_MediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        _isPlaying = false;
        PlayPauseButton.Content = "재생";
        StatusText.Text = "영상을 재생할 수 없습니다.";
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Only this button sets SubmitRequested; closing any other way leaves it false, so the owner
    /// does not upload.
    /// </summary>
    private void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        SubmitRequested = true;
        Close();
    }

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
        Topmost = false;
        Focus();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops playback and detaches the source; any error during this teardown is ignored so the
        // window still closes.
        try
        {
            VideoPlayer.Stop();
            VideoPlayer.Source = null;
        }
        catch
        {
        }

        base.OnClosed(e);
    }

    private bool IsAtEnd()
    {
        // Returns false while the duration is still unknown, so no rewind happens then.
        return VideoPlayer.NaturalDuration.HasTimeSpan && VideoPlayer.Position >= VideoPlayer.NaturalDuration.TimeSpan;
    }
}
