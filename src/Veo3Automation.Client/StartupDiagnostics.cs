/*
 * Keeps a per-user startup log under local application data: Reset starts it over with a START
 * line holding the process id, while Write and WriteException append timestamped lines, each under
 * one shared lock.
 */
using System;
using System.IO;
using System.Text;

namespace Veo3Automation.Client;

internal static class StartupDiagnostics
{
    /// <summary>
    /// Serializes file access among threads of this process.
    /// </summary>
    private static readonly object Gate = new();

    public static string FolderPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Veo3Automation",
        "Client",
        "Diagnostics");

    public static string LogPath => Path.Combine(FolderPath, "startup.log");

    public static void Reset()
    {
        lock (Gate)
        {
            // Recreates the folder if it was deleted between calls.
            Directory.CreateDirectory(FolderPath);
            // Overwrites the file, so anything written before Reset is lost.
            File.WriteAllText(
                LogPath,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] START process={Environment.ProcessId}{Environment.NewLine}",
                Encoding.UTF8);
        }
    }

    public static void Write(string message)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(FolderPath);
            File.AppendAllText(
                LogPath,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}",
                Encoding.UTF8);
        }
    }

    public static void WriteException(string stage, Exception ex)
    {
        // The exception text, stack trace included, starts on a new line, so one entry can span
        // several lines.
        Write($"FAIL stage={stage}{Environment.NewLine}{ex}");
    }
}
