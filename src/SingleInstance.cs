/*
 * Keeps one running instance per EXE path. TryAcquire creates a named mutex whose name contains a
 * short hash of the lowercased path, and holds it while the process runs. The first instance then
 * calls Watch to wait on a matching named event, and a later launch calls NotifyExisting to signal
 * that event, so the first instance runs its restore callback. Release drops the wait, the event
 * and the mutex in that order. RunProbe acquires and releases at once to report whether another
 * instance holds the name.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace BatchPrintCN;

/// <summary>
/// 单实例：按 EXE 路径命名的互斥体占位，另开一个命名事件供后启动的进程唤醒已在运行的实例。
/// </summary>
public static class SingleInstance
{
    private static Mutex? _gate;            // 互斥体：持有即为首个实例
    private static EventWaitHandle? _request;  // 事件：后启动的进程请求恢复窗口
    private static RegisteredWaitHandle? _reg;
    private static string? _exePath;

    /// <summary>此进程是否已持有互斥体</summary>
    public static bool Acquired => _gate is not null;

    /// <summary>互斥体名：按 EXE 路径区分</summary>
    internal static string MutexNameFor(string exePath)
        => "BatchPrintCN-" + Hash(exePath) + "-Gate";

    /// <summary>恢复窗口事件名：按 EXE 路径区分</summary>
    internal static string EventNameFor(string exePath)
        => "BatchPrintCN-" + Hash(exePath) + "-Restore";

    private static string Hash(string exePath)
    {
        // Trimmed and lowercased first, so "C:\App\X.EXE" and "c:\app\x.exe" map to the same name.
        var n = (exePath ?? "").Trim().ToLowerInvariant();  // 路径不区分大小写
        try
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            var h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(n));
            return BitConverter.ToString(h, 0, 6).Replace("-", ""); // 取前 6 字节 = 12 位十六进制
        }
        catch
        {
            // 哈希不可用：退回路径末 6 个字符的十六进制
            return BitConverter.ToString(System.Text.Encoding.UTF8.GetBytes(n.Length > 6 ? n[^6..] : n)).Replace("-", "");
        }
    }

    /// <summary>当前进程的 EXE 路径</summary>
    public static string CurrentExePath
    {
        get
        {
            // Falls back to the base directory plus a fixed file name when the main module cannot
            // be read.
            try { return Process.GetCurrentProcess().MainModule!.FileName; }
            catch { return AppContext.BaseDirectory + "BatchPrintCNWpf.exe"; }
        }
    }

    /// <summary>
    /// 尝试成为首个实例：返回 true = 已持有（或无法创建互斥体时放行），false = 已有实例在运行。
    /// </summary>
    public static bool TryAcquire(string exePath)
    {
        // A second call in the same process reports false rather than reopening the mutex.
        if (_gate is not null) return false;  // 本进程已持有
        Mutex? mut;
        bool created;
        try
        {
            // The mutex is not taken as owned; created alone tells whether this process made the
            // name, and keeping the handle open keeps the name in existence.
            mut = new Mutex(false, MutexNameFor(exePath), out created);
        }
        catch
        {
            // 无法创建互斥体：不阻止启动
            return true;
        }
        // When the name already exists, the extra handle is closed, so only the first instance
        // keeps the mutex alive.
        if (!created)
        {
            // 已有实例持有
            mut.Close();
            return false;
        }
        _gate = mut;
        _exePath = exePath;
        return true;
    }

    /// <summary>
    /// 首个实例监听恢复请求：收到后在 UI 线程执行回调（无 Application 时直接执行）。
    /// </summary>
    public static void Watch(Action onRestoreRequested)
    {
        // Only the instance holding the gate listens, and a null callback disables listening.
        if (_gate is null || onRestoreRequested is null) return;
        try
        {
            _request = new EventWaitHandle(false, EventResetMode.AutoReset, EventNameFor(_exePath!));
            // An infinite timeout (-1) with executeOnlyOnce false keeps the wait registered, and
            // the auto-reset event rearms after each signal, so every later launch triggers one
            // callback.
            _reg = ThreadPool.RegisterWaitForSingleObject(_request, (_, timedOut) =>
            {
                if (timedOut) return;
                var app = Application.Current;
                if (app is null) { onRestoreRequested(); return; }
                // BeginInvoke runs the callback on the UI thread without blocking the pool thread;
                // if dispatching throws, the callback runs on the pool thread instead.
                try { app.Dispatcher.BeginInvoke(onRestoreRequested); }
                catch { onRestoreRequested(); }
            }, null, -1, false);
        }
        catch { /* 监听失败：不影响运行 */ }
    }

    /// <summary>
    /// 通知已在运行的实例恢复窗口：事件由本进程新建 = 无实例在监听，返回 false。
    /// </summary>
    public static bool NotifyExisting(string exePath)
    {
        try
        {
            using var ev = new EventWaitHandle(false, EventResetMode.AutoReset, EventNameFor(exePath),
                out bool created);
            // If this call created the event, no first instance has opened it, so the new handle
            // is simply disposed at the end of the using block.
            if (created) return false;   // 没有实例在监听
            ev.Set();
            return true;
        }
        catch { return false; }
    }

    public static void Release()
    {
        // Unregistering before disposing the event keeps the pool from waiting on a closed handle.
        try { _reg?.Unregister(null); } catch { }
        _reg = null;
        try { _request?.Dispose(); } catch { }
        _request = null;
        try { _gate?.Close(); } catch { }
        _gate = null;
        _exePath = null;
    }

    public const int ProbeCodeFree = 0;        // 未被占用
    public const int ProbeCodeOwnedByOther = 3; // 已被其他实例占用

    /// 探测（TryAcquire + Release）：
    /// 0 = 未被占用，3 = 已被其他实例占用
    public static int RunProbe()
    {
        // Example: with another process holding the name, TryAcquire returns false and the result
        // is 3; otherwise the mutex is briefly created, released, and 0 returned.
        bool first = TryAcquire(CurrentExePath);
        Release();
        return first ? ProbeCodeFree : ProbeCodeOwnedByOther;
    }
}
