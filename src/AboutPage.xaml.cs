/*
 * Drives the About page: it shows the log directory and a localized update description ending with
 * the assembly version, and offers buttons to open the log folder, open the feedback channel and
 * check for updates. Text comes from application resources through L, which falls back to the key
 * itself. The page listens to SettingsService.LanguageChanged only while loaded and rebuilds the
 * version description on each change. The update check runs behind a flag and a disabled button,
 * then NoticeFor turns its result into a message box.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BatchPrintCN
{
    public partial class AboutPage : UserControl
    {
        /// <summary>
        /// Set while an update check is awaiting, so a second click during that time returns at
        /// once.
        /// </summary>
        bool _checkingUpdate;

        public AboutPage()
        {
            InitializeComponent();
            LogPathText.Text = FileLogger.LogDirectory;
            UpdateDescText.Text = VersionedDesc();
            // Removing before adding keeps a single subscription even if Loaded fires again after
            // the page re-enters the visual tree; Unloaded drops it so the static event does not
            // keep a detached page alive.
            Loaded   += (s, e) => { SettingsService.LanguageChanged -= OnLangChanged; SettingsService.LanguageChanged += OnLangChanged; };
            Unloaded += (s, e) => { SettingsService.LanguageChanged -= OnLangChanged; };
        }

        // 切语言时（资源字典已换）刷新随动的说明：当前版本 %0 这一段要重新拼，否则会停在开页那时的语言。
        // 只动 L() 出来的两段；拼在 VersionedDesc() 里，和开页首次显示走的是同一条路，不会漂。
        void OnLangChanged()
        {
            var t = UpdateDescText;
            if (t == null) return;
            // The language event may be raised from any thread, and SetLanguage raises it before
            // App.ApplyLanguage swaps the dictionary, so the update is queued on the page's own
            // thread after the swap. A failure here is swallowed so the language switch itself
            // still completes.
            t.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => { try { t.Text = VersionedDesc(); } catch { } }));
        }

        // 「点击检查」说明的唯一拼装口。语言切换要重刷它，就得只有这一个来源。
        static string VersionedDesc() => L("s.AboutUpdateDesc") + "（" + L("s.AboutVersionNow") + " " + AppVersion.Full + "）";

        // 测试专用入口：验「切语言后确实重拼了当前版本」，不必为此去跑一遍 UI 切换流程。
        internal string UpdateDescForTest => UpdateDescText?.Text;
        internal string FeedbackNoteForTest => FeedbackNoteText?.Text;
        internal bool FeedbackNoteShownForTest => FeedbackNoteText != null && FeedbackNoteText.Visibility == Visibility.Visible;

        /// <summary>
        /// A missing key, a non-string resource or no running Application all yield the key text
        /// itself.
        /// </summary>
        static string L(string key)
        {
            try { return Application.Current?.TryFindResource(key) as string ?? key; }
            catch { return key; }
        }

        void OnOpenLog(object sender, RoutedEventArgs e)
        {
            // The quotes keep a path with spaces as one Explorer argument; a launch failure
            // appends the exception message to the localized prefix.
            try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + FileLogger.LogDirectory + "\"") { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(L("s.AboutOpenLogFailed") + ex.Message, L("s.Error"), MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        // —————— 检查更新 ——————
        // 「发现新版」「已是最新」「检查失败」三种结论各用各的文案，不能共用一句话。
        internal static string NoticeFor(UpdateChecker.Result r, Version current) => r switch
        {
            null => L("s.UpdateFailedFmt"),
            { Outcome: UpdateChecker.Outcome.Found } =>
                L("s.UpdateFoundFmt").Replace("{0}", r.Latest!.Version).Replace("{1}", r.Latest!.Date ?? "")
                + (string.IsNullOrWhiteSpace(r.Latest!.Notes) ? "" : "\n" + L("s.UpdateNotesFmt").Replace("{0}", r.Latest.Notes))
                + "\n\n" + L("s.UpdateAskDownload"),
            { Outcome: UpdateChecker.Outcome.Failed } =>
                r.Fail == UpdateChecker.FailKind.Timeout ? L("s.UpdateFailTimeout") : L("s.UpdateFailNetwork"),
            _ => r.Unrecognized
                ? L("s.UpdateUnrecognized")
                : L("s.UpdateLatestFmt").Replace("{0}", current?.ToString(4) ?? AppVersion.Display),
        };

        internal static string NoticeTitle => L("s.AboutUpdateTitle");

        // 反馈：打开反馈渠道，并把结果写到界面上（FeedbackSite.Jump）。
        void OnFeedback(object sender, RoutedEventArgs e)
            => ShowFeedbackJump(FeedbackSite.Open());

        // 抽成可测的一步：点了反馈之后界面写了什么。
        internal string ShowFeedbackJump(FeedbackSite.Jump j)
        {
            if (j == null) return "";
            // Browser failed gives the open-failed text with the URL; browser opened and log path
            // copied gives the copied text; opened but not copied gives the copy-failed text with
            // the log directory.
            string note = !j.BrowserLaunched ? L("s.FbOpenFailed").Replace("{0}", j.Url ?? "")
                : j.LogPathCopied ? L("s.FbCopied")
                : L("s.FbCopyFailed").Replace("{0}", j.LogDirectory ?? "");
            // Nothing here hides the note again; later clicks only replace its text.
            if (FeedbackNoteText != null) { FeedbackNoteText.Text = note; FeedbackNoteText.Visibility = Visibility.Visible; }
            return note;
        }

        async void OnCheckUpdate(object sender, RoutedEventArgs e)
        {
            if (_checkingUpdate) return;
            _checkingUpdate = true;
            BtnCheckUpdate.IsEnabled = false;
            // The finally clears the flag and re-enables the button whether the check completes or
            // throws.
            try
            {
                var cur = typeof(AboutPage).Assembly.GetName().Version;
                var r = await UpdateChecker.CheckAsync(cur);
                var owner = Window.GetWindow(this);

                // A found update asks Yes/No, and Yes opens the download with a warning if
                // OpenDownload returns false; other outcomes get one OK box, with a warning icon
                // for Failed.
                if (r.Outcome == UpdateChecker.Outcome.Found)
                {
                    var go = MessageBox.Show(owner, NoticeFor(r, cur), NoticeTitle, MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (go == MessageBoxResult.Yes && !UpdateChecker.OpenDownload(r.Latest!))
                        MessageBox.Show(owner, L("s.UpdateOpenFailed"), NoticeTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                    MessageBox.Show(owner, NoticeFor(r, cur), NoticeTitle, MessageBoxButton.OK,
                        r.Outcome == UpdateChecker.Outcome.Failed ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            finally { _checkingUpdate = false; BtnCheckUpdate.IsEnabled = true; }
        }
    }
}
