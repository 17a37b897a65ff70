/*
 * Process-wide diagnostic log that writes events from a fixed set of critical areas to one UTF-8
 * file per process. The file path is set lazily on first use under a lock, every append is
 * serialized through the same lock, and any failure while logging is swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GALTEREL.Programmer.Protocol;

public static class DiagnosticLog
{
    private static readonly object Sync = new();
    /// <summary>
    /// Write returns without writing for any other area, such as the READ, TX and RX traces in
    /// TrackerProtocol.
    /// </summary>
    private static readonly HashSet<string> CriticalAreas =
    [
        "UI-FATAL",
        "DOMAIN-FATAL",
        "TASK",
        "COMMAND-FATAL",
        "UI-UNEXPECTED"
    ];
    private static string? _filePath;
    public static string FilePath { get { EnsureInitialized(); return _filePath!; } }

    public static void Initialize(string? directory = null)
    {
        lock (Sync)
        {
            // This is re-checked under the lock so that concurrent first calls create only one
            // file. The Write call below re-enters the lock on the same thread, which a C# lock
            // permits.
            if (_filePath is not null) return;
            // Logging is intentionally silent during ordinary operation.
            // Critical diagnostic events opt in through DiagnosticLog.Write.
            directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXVATO Marine Service", "IXVATO B1 Settings", "Logs");
            Directory.CreateDirectory(directory);
            // The timestamp and process id keep simultaneous instances from sharing a file.
            _filePath = Path.Combine(directory, $"B1-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
            Write("APP", $"Log started. OS={Environment.OSVersion}; .NET={Environment.Version}; PID={Environment.ProcessId}");
        }
    }

    public static void Write(string area, string message)
    {
        if (!CriticalAreas.Contains(area)) return;
        try
        {
            EnsureInitialized();
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId:000}] [{area}] {message}{Environment.NewLine}";
            lock (Sync) File.AppendAllText(_filePath!, line, new UTF8Encoding(false));
        }
        catch
        {
            // Diagnostic logging must never change the behavior of the application.
        }
    }

    public static void Exception(string area, Exception exception, string? context = null)
        => Write(area, $"EXCEPTION {context}\n{exception}");

    public static string Hex(ReadOnlySpan<byte> data) => Convert.ToHexString(data).Replace("-", " ");

    private static void EnsureInitialized()
    {
        if (_filePath is null) Initialize();
    }
}
