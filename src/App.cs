/*
 * Starts the application as a single instance and makes sure the WebView2 runtime is present
 * before the main window opens. A second launch finds the named mutex already created, signals the
 * shared named event and shuts down; the first instance's background listener waits on that event
 * and brings the widget to the front. Session end, process exit, app exit and unhandled exceptions
 * all route through SafeHideOverlays so that overlays are hidden even on crash paths.
 */
using System.Windows;
using ClassroomStudentRunner.Services;
using Microsoft.Web.WebView2.Core;

namespace ClassroomStudentRunner;

public partial class App : Application
{
    private const string SingleInstanceMutexName = "Local\\ClassroomControl.StudentRunner.SingleInstance";
    private const string ActivationEventName = "Local\\ClassroomControl.StudentRunner.Activate";

    /// <summary>
    /// Owned only by the first instance, which holds it until Exit releases it.
    /// </summary>
    private System.Threading.Mutex? _singleInstanceMutex;
    /// <summary>
    /// AutoReset, so each Set wakes one waiting listener and the event resets itself.
    /// </summary>
    private System.Threading.EventWaitHandle? _activationEvent;
    private System.Threading.CancellationTokenSource? _activationCts;
    internal static OverlayService? CurrentOverlayService { get; set; }
    internal static bool IsSystemSessionEnding { get; private set; }

    public App()
    {
        SessionEnding += (_, _) =>
        {
            IsSystemSessionEnding = true;
            SafeHideOverlays();
        };
        // The handler sets Handled to false after hiding overlays, so the exception still ends the
        // process.
        DispatcherUnhandledException += (sender, e) =>
        {
            AppLog.Write($"Dispatcher unhandled exception: {e.Exception}");
            OnDispatcherUnhandledException(sender, e);
        };
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            AppLog.Write($"Domain unhandled exception: {e.ExceptionObject}");
            OnDomainUnhandledException(sender, e);
        };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => SafeHideOverlays();
        Exit += (_, _) =>
        {
            SafeHideOverlays();
            StopActivationListener();
            ReleaseSingleInstanceResources();
        };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // The event is opened before the mutex check because both instances need it: the first
        // waits on it, and a duplicate opens the existing one to signal it.
        _activationEvent = new System.Threading.EventWaitHandle(
            false,
            System.Threading.EventResetMode.AutoReset,
            ActivationEventName);
        // With createdNew false, this process does not own the mutex, so ReleaseMutex on Exit
        // throws and the empty catch swallows it.
        _singleInstanceMutex = new System.Threading.Mutex(true, SingleInstanceMutexName, out bool createdNew);
        if (!createdNew)
        {
            SignalExistingInstance();
            Shutdown();
            return;
        }

        // A rejected second launch returns before reaching this line, so it never calls
        // AppLog.Reset.
        AppLog.Reset();
        AppLog.Write("Application startup.");

        TaskbarIdentityService.SetCurrentProcessAppId();

        // Runs before MainWindow is created and may end the process with exit code 1.
        EnsureWebView2Runtime();

        base.OnStartup(e);
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        StartActivationListener();
    }

    private void StartActivationListener()
    {
        if (_activationEvent == null) return;

        _activationCts = new System.Threading.CancellationTokenSource();
        var cancellationToken = _activationCts.Token;
        var activationEvent = _activationEvent;
        System.Threading.Tasks.Task.Run(() =>
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The 500 ms timeout lets the loop notice cancellation even when no one
                    // signals the event.
                    if (!activationEvent.WaitOne(TimeSpan.FromMilliseconds(500))) continue;
                    // StopActivationListener sets the event to wake this wait, and this check
                    // keeps that wake-up from bringing the window forward.
                    if (cancellationToken.IsCancellationRequested) break;
                    // BringWidgetToFront touches WPF objects, so the call is marshalled to the UI
                    // thread.
                    Dispatcher.Invoke(() =>
                    {
                        if (MainWindow is MainWindow window)
                            window.BringWidgetToFront();
                    });
                }
                catch (ObjectDisposedException)
                {
                    // Reached when ReleaseSingleInstanceResources disposes the event while the
                    // loop is still running.
                    break;
                }
                catch (Exception ex)
                {
                    AppLog.Write($"Activation listener failed: {ex}");
                }
            }
        }, cancellationToken);
    }

    private void StopActivationListener()
    {
        try
        {
            // Exit calls this before ReleaseSingleInstanceResources, so the loop is cancelled and
            // woken before the handle is disposed.
            _activationCts?.Cancel();
            _activationEvent?.Set();
        }
        catch
        {
        }
        finally
        {
            _activationCts?.Dispose();
            _activationCts = null;
        }
    }

    private void SignalExistingInstance()
    {
        try
        {
            _activationEvent?.Set();
        }
        catch
        {
        }
    }

    private void ReleaseSingleInstanceResources()
    {
        try
        {
            _singleInstanceMutex?.ReleaseMutex();
        }
        catch
        {
        }
        finally
        {
            _singleInstanceMutex?.Dispose();
            _singleInstanceMutex = null;
            _activationEvent?.Dispose();
            _activationEvent = null;
        }
    }

    /// WebView2 런타임이 없으면 번들된 Evergreen 설치파일로 자동 설치한다(관리자 권한 필요).
    private static void EnsureWebView2Runtime()
    {
        if (IsWebView2Installed()) return;

        string baseDir = AppContext.BaseDirectory;
        // Tried in order. A missing file is skipped, and a failed or cancelled install falls
        // through to the next file.
        string[] setupFiles = { "MicrosoftEdgeWebview2Setup.exe", "MicrosoftEdgeWebView2RuntimeInstallerX64.exe" };
        foreach (var file in setupFiles)
        {
            string setup = System.IO.Path.Combine(baseDir, file);
            if (!System.IO.File.Exists(setup)) continue;
            try
            {
                MessageBox.Show("수업 도구를 처음 실행합니다.\n브라우저 구성 요소(WebView2) 설치를 시작합니다. 몇 분 걸릴 수 있습니다.",
                    "수업 도구", MessageBoxButton.OK, MessageBoxImage.Information);
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = setup,
                    Arguments = "/silent /install",
                    UseShellExecute = true,
                    Verb = "runas"
                };
                System.Diagnostics.Process.Start(psi)?.WaitForExit();
                // Re-checking after the installer exits decides success; the installer's exit code
                // is not read.
                if (IsWebView2Installed()) return;
            }
            catch { /* 설치 실패 시 아래 안내로 */ }
        }

        MessageBox.Show("브라우저 구성 요소(Microsoft Edge WebView2 런타임)가 설치되어 있지 않습니다.\n아래 주소에서 \"Evergreen Standalone Installer (x64)\"를 다운로드해 설치한 뒤 다시 실행하세요.\n\nhttps://developer.microsoft.com/microsoft-edge/webview2/",
            "수업 도구", MessageBoxButton.OK, MessageBoxImage.Warning);
        Environment.Exit(1);
    }

    private static bool IsWebView2Installed()
    {
        try
        {
            // Throws when no runtime is found, so the catch returns false.
            string? version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            return !string.IsNullOrEmpty(version);
        }
        catch { return false; }
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        SafeHideOverlays();
        e.Handled = false;
    }

    private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        SafeHideOverlays();
    }

    private static void SafeHideOverlays()
    {
        try
        {
            var overlayService = CurrentOverlayService;
            if (overlayService == null) return;
            var dispatcher = Current?.Dispatcher;
            // ProcessExit and domain exceptions may arrive on a non-UI thread, so Hide is invoked
            // on the dispatcher.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(overlayService.Hide);
                return;
            }
            overlayService.Hide();
        }
        catch
        {
        }
    }
}
