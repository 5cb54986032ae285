/*
 * Resolves every folder the program uses relative to the executable's own directory, so settings,
 * logs, data, temp files and printouts move with it. Init creates the four folders and swallows
 * any error, which leaves each later writer to fail on its own.
 */
using System;
using System.IO;

namespace BatchPrintCN;

/// <summary>便携布局：设置、日志、数据与临时文件都放在程序所在目录下。</summary>
public static class AppPaths
{
    public static string Root => AppContext.BaseDirectory;
    public static string LogsDir => Path.Combine(Root, "Logs");
    public static string DataDir => Path.Combine(Root, "Data");
    public static string TmpDir => Path.Combine(Root, "Tmp");
    public static string PrintoutDir => Path.Combine(Root, "Printout");
    public static string SettingsPath => Path.Combine(AppContext.BaseDirectory, "settings.json");

    /// <summary>建好各目录；失败（如只读目录）不抛，用到时再各自报错。</summary>
    public static void Init()
    {
        foreach (var d in new[] { LogsDir, DataDir, TmpDir, PrintoutDir })
        {
            try { Directory.CreateDirectory(d); } catch { }
        }
    }

    public static string Describe() =>
        "根目录 " + Root + "；日志 " + LogsDir + "；数据 " + DataDir + "；临时 " + TmpDir + "；打印输出 " + PrintoutDir + "；设置 " + SettingsPath;
}
