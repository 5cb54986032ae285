/*
 * Starts the application and switches its theme and language dictionaries at runtime. Startup
 * order matters: a probe flag exits with the probe's result first; without a self-test flag the
 * process must take the single-instance lock or notify the running instance and shut down; then
 * paths, database and global exception handlers are set up; a self-test flag then runs its test
 * and stops; otherwise settings load, theme and language apply, temp files are cleared and the
 * main window opens. Unhandled UI exceptions open a diagnostic window that can keep the
 * application running.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace BatchPrintCN
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var cmd = e.Args;
            // 诊断命令不抢单实例，也不进 GUI：由运行中的实例响应，自己当场计数后退出。
            // 必须排在单实例之前——否则探针被判成「第二个窗口」，转发给 HWND 之后自己也 Shutdown()，
            // 实例数永远是 1，探针因此毫无用处。
            if (HasFlag(cmd, "instance-probe"))
            {
                Environment.Exit(SingleInstance.RunProbe());
                return;
            }
            // Self-test runs never take the single-instance lock, so they can start while a normal
            // instance is running.
            var gate = SelfTestGate(cmd);
            if (gate == null)
            {
                var exePath = SingleInstance.CurrentExePath;
                if (!SingleInstance.TryAcquire(exePath))
                {
                    SingleInstance.NotifyExisting(exePath);
                    Shutdown();
                    return;
                }
                // Registers RestoreMainWindow as this instance's callback with
                // SingleInstance.Watch.
                SingleInstance.Watch(() => RestoreMainWindow());
            }
            // These run before the self-test branch, so test runs also get initialized paths and
            // database.
            AppPaths.Init();
            SqliteStore.EnsureDb();
            // 顶层异常兜底：先记日志，再由用户决定是否继续运行。
            DispatcherUnhandledException += (s, args) =>
            {
                FileLogger.Write("DispatcherUnhandledException: " + args.Exception);
                // Handled true keeps the dispatcher running; false lets the exception end the
                // application.
                args.Handled = ConfirmFatal(args.Exception);
            };
            // 非 UI 线程异常无法恢复：至少把第一现场留在日志里，后续事故分析才有得查。
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
                FileLogger.Write("AppDomain.UnhandledException: " + args.ExceptionObject);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                FileLogger.Write("UnobservedTaskException: " + args.Exception);
                // Marking the exception observed after logging keeps it from being escalated
                // further.
                args.SetObserved();
            };
            if (gate != null)
            {
                // The gate is already normalized by SelfTestGate, so any value other than the
                // three listed is "themetest".
                WpfTests.FinishGate(gate, gate switch
                {
                    "formtest" => WpfTests.RenderMain(),
                    "dialogtest" => WpfTests.RenderDialog(),
                    "selftest" => WpfTests.EngineSelfTest(),
                    _ => WpfTests.RenderTheme()
                });
                return;
            }
            // Settings must load before theme and language are applied, since both values come
            // from SettingsService.
            SettingsService.Load();
            ApplyTheme(SettingsService.Theme);
            ApplyLanguage(SettingsService.Language);
            // Runs before the main window opens, so nothing from this run is in the temp directory
            // yet.
            CleanupTmp();
            new MainWindow().Show();
        }

        internal static string SelfTestGate(string[] cmd)
        {
            // The first matching flag wins; for example "--formtest /selftest" gives "formtest".
            foreach (var a in cmd)
            {
                var n = NormalizeFlag(a);
                if (n is "selftest" or "formtest" or "dialogtest" or "themetest") return n;
            }
            return null;
        }
        internal static bool HasFlag(string[] cmd, string name)
        {
            foreach (var a in cmd) if (NormalizeFlag(a) == name) return true;
            return false;
        }

        /// <summary>
        /// Leading dashes and slashes are dropped and case is ignored, so "--SelfTest", "/selftest"
        /// and "selftest" match alike; a null argument becomes empty.
        /// </summary>
        static string NormalizeFlag(string a)
            => (a ?? "").Trim().TrimStart('-', '/').ToLowerInvariant();

        // 已驻留在托盘时，把「再次启动」翻成切回主窗口（典型场景：开机自启动）。
        internal static bool RestoreMainWindow()
        {
            var w = Current?.MainWindow;
            if (w == null) return false;
            // A hidden or tray-resident window is restored through TrayIcon; otherwise it is
            // un-minimized and activated, and toggling Topmost brings it above other windows
            // without leaving it pinned.
            if (TrayIcon.IsVisible || w.Visibility != Visibility.Visible) { TrayIcon.Restore(); return true; }
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            try { w.Activate(); w.Topmost = true; w.Topmost = false; } catch { }
            return true;
        }

        static void CleanupTmp()
        {
            try { if (Directory.Exists(AppPaths.TmpDir)) foreach (var f in Directory.GetFiles(AppPaths.TmpDir)) { try { File.Delete(f); } catch { } } } catch { }
        }

        public static void ApplyTheme(AppTheme theme)
        {
            if (Application.Current == null) return;
            var dicts = Application.Current.Resources.MergedDictionaries;
            // The old theme dictionary is found by file-name suffix so the new one takes its index
            // and keeps its precedence among merged dictionaries; if none is found it is appended.
            int idx = -1;
            for (int i = 0; i < dicts.Count; i++)
            {
                var s = dicts[i].Source; if (s == null) continue;
                if (s.OriginalString.EndsWith("LightTheme.xaml", StringComparison.OrdinalIgnoreCase)
                    || s.OriginalString.EndsWith("DarkTheme.xaml", StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            }
            var relPath = theme == AppTheme.Dark ? "Themes/DarkTheme.xaml" : "Themes/LightTheme.xaml";
            var newDict = new ResourceDictionary { Source = new Uri(relPath, UriKind.Relative) };
            if (idx >= 0) { dicts.RemoveAt(idx); dicts.Insert(idx, newDict); }
            else dicts.Add(newDict);
            // 切换自定义主题字典后同步 Wpf.Ui 运行时主题，让 Wpf.Ui 控件随之重绘。
            try
            {
                Wpf.Ui.Appearance.ApplicationThemeManager.Apply(
                    theme == AppTheme.Dark ? Wpf.Ui.Appearance.ApplicationTheme.Dark : Wpf.Ui.Appearance.ApplicationTheme.Light,
                    Wpf.Ui.Controls.WindowBackdropType.None, false);
            }
            catch { }
        }

        public static void ApplyLanguage(AppLanguage lang)
        {
            if (Application.Current == null) return;
            var dicts = Application.Current.Resources.MergedDictionaries;
            // Only the first language dictionary found is removed, and the new one is appended
            // last, so its keys win over earlier merged dictionaries.
            var old = dicts.FirstOrDefault(d => d.Source != null &&
                (d.Source.OriginalString.EndsWith("zh-CN.xaml", StringComparison.OrdinalIgnoreCase) || d.Source.OriginalString.EndsWith("en-US.xaml", StringComparison.OrdinalIgnoreCase)));
            if (old != null) dicts.Remove(old);
            var relPath = lang == AppLanguage.EnUS ? "Localization/en-US.xaml" : "Localization/zh-CN.xaml";
            dicts.Add(new ResourceDictionary { Source = new Uri(relPath, UriKind.Relative) });
        }


        // 崩溃确认：别让一个非关键错误把整个程序杀掉。自检模式下不弹窗。
        // 返回 true 表示用户选择继续运行（Dispatcher 不再退出）；返回 false 则按默认行为退出。
        static bool ConfirmFatal(Exception ex)
        {
            string[] args;
            // If reading the arguments fails, the empty list counts as no self-test, so the dialog
            // still appears.
            try { args = Environment.GetCommandLineArgs(); } catch { args = new string[0]; }
            // Self-test runs return false without a dialog, so the exception ends the run.
            if (SelfTestGate(args) != null) return false;
            try
            {
                // If building or showing the diagnostic window throws, the catch returns true and
                // the application keeps running.
                var w = new DiagnosticWindow(BuildDiagnostic(ex));
                if (Application.Current?.MainWindow != null) { try { w.Owner = Application.Current.MainWindow; } catch { } }
                w.ShowDialog();
                return w.ContinueRunning;
            }
            catch { return true; }
        }

        static string BuildDiagnostic(Exception ex)
        {
            var sb = new StringBuilder();
            try
            {
                sb.AppendLine("版本：" + AppVersion.Display + "（" + AppVersion.Full + "）");
                sb.AppendLine("系统：" + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " x64" : " x86"));
                sb.AppendLine(".NET：" + Environment.Version);
                sb.AppendLine("日志目录：" + FileLogger.LogDirectory);
                sb.AppendLine();
                sb.AppendLine("---- 最近日志 ----");
                sb.AppendLine(FileLogger.RecentLines(20));
                sb.AppendLine();
                sb.AppendLine("---- 异常 ----");
                sb.AppendLine(ex.ToString());
            }
            catch { sb.AppendLine(ex.ToString()); }
            return sb.ToString();
        }
    }
}
