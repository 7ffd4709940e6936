/*
 * Gives the process one fixed AppUserModelID, so the taskbar groups all of the runner's windows under
 * this app. A failure is logged and ignored, as the other start-up steps do.
 */
using System.Runtime.InteropServices;

namespace ClassroomStudentRunner.Services;

public static class TaskbarIdentityService
{
    private const string AppId = "ClassroomControl.StudentRunner";

    public static void SetCurrentProcessAppId()
    {
        try
        {
            var result = SetCurrentProcessExplicitAppUserModelID(AppId);
            if (result != 0)
            {
                AppLog.Write($"Setting the taskbar app id failed: 0x{result:X8}");
            }
        }
        catch (Exception ex)
        {
            AppLog.Write($"Setting the taskbar app id failed: {ex}");
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
}
