/*
 * Appends timestamped UTF-8 lines to one file per local calendar day in the logs folder and can
 * read back the tail of today's file. Both operations take the same lock, so within this process a
 * read never overlaps a write.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace BatchPrintCN;

/// <summary>按天滚动的文本日志。线程安全，任何失败都吞掉，不影响调用方。</summary>
public static class FileLogger
{
    static readonly object _lock = new();

    public static string LogDirectory => AppPaths.LogsDir;

    /// <summary>
    /// Recomputed on every call, so writes after midnight go to the new day's file.
    /// </summary>
    static string CurrentFile => Path.Combine(LogDirectory, "BatchPrintCN-" + DateTime.Now.ToString("yyyyMMdd") + ".log");

    public static void Write(string message)
    {
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(CurrentFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { }
    }

    /// <summary>当前日志文件的最后 n 行。</summary>
    public static string RecentLines(int n)
    {
        try
        {
            lock (_lock)
            {
                if (!File.Exists(CurrentFile)) return "";
                var lines = File.ReadAllLines(CurrentFile, Encoding.UTF8);
                // Returns every line when n exceeds the file length; e.g. asking for 100 lines of
                // a 30-line file returns all 30.
                return string.Join(Environment.NewLine, lines.Skip(Math.Max(0, lines.Length - n)));
            }
        }
        catch { return ""; }
    }
}
