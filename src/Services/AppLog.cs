/*
 * Appends timestamped lines to one log file under the user's local application data folder. Writes
 * are serialized through a single lock, and every I/O error is swallowed so logging never throws
 * to callers. Reset empties the same file.
 */
using System;
using System.IO;
using System.Text;

namespace ClassroomStudentRunner.Services;

public static class AppLog
{
    private static readonly object Sync = new();
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ClassSession",
        "logs",
        "session.log");

    public static string CurrentLogPath => LogPath;

    public static void Write(string message)
    {
        try
        {
            // The timestamp includes milliseconds and the UTC offset.
            var line = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] {message}{Environment.NewLine}";
            lock (Sync)
            {
                // Recreates the folder on every write, so logging still works after the folder has
                // been deleted.
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line, Encoding.UTF8);
            }
        }
        catch
        {
        }
    }

    public static void Reset()
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                // Truncates the file to zero length, using UTF-8 without a byte-order mark.
                File.WriteAllText(LogPath, string.Empty, new UTF8Encoding(false));
            }
        }
        catch
        {
        }
    }
}
