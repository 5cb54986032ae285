using System;
using System.Diagnostics;
using System.Windows;

namespace BatchPrintCN
{
    /// <summary>反馈入口：用默认浏览器打开官网反馈页，并把日志目录复制到剪贴板，方便附日志。</summary>
    public static class FeedbackSite
    {
        /// <summary>反馈页在本程序自己的官网（与检查更新同一站点）。</summary>
        public const string FeedbackPath = "/feedback";

        public static string Url => UpdateChecker.SiteBase.TrimEnd('/') + FeedbackPath;

        /// <summary>点一次反馈的结果：浏览器是否打开、日志路径是否已复制。</summary>
        public sealed class Jump
        {
            public bool BrowserLaunched;
            public string Url;
            public bool LogPathCopied;
            public string LogDirectory;
        }

        public static Jump Open()
        {
            var j = new Jump { Url = Url, LogDirectory = FileLogger.LogDirectory };
            // 两步各自兜底：浏览器打不开不影响复制，复制失败不影响浏览器。
            try
            {
                Process.Start(new ProcessStartInfo(j.Url) { UseShellExecute = true });
                j.BrowserLaunched = true;
            }
            catch (Exception ex) { FileLogger.Write("反馈：打开浏览器失败：" + ex.Message); }
            try
            {
                Clipboard.SetText(j.LogDirectory ?? "");
                j.LogPathCopied = true;
            }
            catch (Exception ex) { FileLogger.Write("反馈：复制日志目录失败：" + ex.Message); }
            FileLogger.Write("反馈：" + j.Url + " 浏览器=" + j.BrowserLaunched + " 日志目录已复制=" + j.LogPathCopied);
            return j;
        }
    }
}
