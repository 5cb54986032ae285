/*
 * Shows a print plan for confirmation before printing. The panel shows a summary line, a settings
 * line, an optional template line, and one card per group that lists its file names. Its three
 * buttons raise plain events. ShowPlanAsync places the panel in a Wpf.Ui ContentDialog and maps
 * each event to a dialog result. It then turns that result into a TaskPlanOutcome.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BatchPrintCN;
using Wpf.Ui.Controls;
using WpfThickness = System.Windows.Thickness;
using WpfCornerRadius = System.Windows.CornerRadius;

namespace BatchPrintCN
{
    public partial class TaskPlanPanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Parameterless events. The static dialog wrapper subscribes to them to close itself.
        /// </summary>
        public event Action ConfirmRequested;
        public event Action CancelRequested;
        public event Action ModifyRequested;

        /// <summary>
        /// Text that cannot be localized falls back to the resource key, via L. The template line
        /// is made visible only for a non-empty name; otherwise its markup visibility is kept.
        /// </summary>
        public TaskPlanPanel(IReadOnlyList<TaskPlanGroup> groups, string summary, string settingsSummary, string templateName)
        {
            InitializeComponent();
            SummaryText.Text = summary;
            SettingsLine.Text = L("s.PlanSettings") + settingsSummary;

            if (!string.IsNullOrEmpty(templateName))
            {
                TemplateLine.Text = L("s.TemplateLabel") + templateName;
                TemplateLine.Visibility = System.Windows.Visibility.Visible;
            }

            foreach (var g in groups)
            {
                // FindResource throws if CardBorder or AccentBrush cannot be found, unlike the
                // tolerant L lookup.
                var card = new System.Windows.Controls.Border
                {
                    Style = (System.Windows.Style)FindResource("CardBorder"),
                    Padding = new WpfThickness(12, 10, 12, 10),
                    Margin = new WpfThickness(0, 0, 0, 8),
                    CornerRadius = new WpfCornerRadius(8)
                };
                var sp = new System.Windows.Controls.StackPanel();
                sp.Children.Add(new System.Windows.Controls.TextBlock { Text = g.Header, FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 13, Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush"), Margin = new WpfThickness(0, 0, 0, 4) });
                foreach (var f in g.Files)
                    sp.Children.Add(new System.Windows.Controls.TextBlock { Text = "  · " + f, FontSize = 12, TextWrapping = System.Windows.TextWrapping.Wrap });
                card.Child = sp;
                GroupPanel.Children.Add(card);
            }
        }

        void OnOk(object sender, System.Windows.RoutedEventArgs e) { ConfirmRequested?.Invoke(); }
        void OnCancel(object sender, System.Windows.RoutedEventArgs e) { CancelRequested?.Invoke(); }
        void OnModify(object sender, System.Windows.RoutedEventArgs e) { ModifyRequested?.Invoke(); }

        /// <summary>
        /// Returns the key itself when the resource is missing, is not a string, or the lookup
        /// throws. A missing translation therefore shows as its key.
        /// </summary>
        static string L(string key)
        {
            try { return System.Windows.Application.Current?.TryFindResource(key) as string ?? key; }
            catch { return key; }
        }

        /// <summary>显示「计划摘要」ContentDialog。
        /// 返回 Confirmed（确认打印）/ Cancelled（取消）/ ModifySettings（修改设置）。
        /// 三种选择均在本方法内关闭弹窗。</summary>
        public static async Task<TaskPlanOutcome> ShowPlanAsync(
            System.Windows.Window owner, IReadOnlyList<TaskPlanGroup> groups,
            string summary, string settingsSummary, string templateName)
        {
            // Without a host the dialog is never shown, and the caller gets Cancelled.
            var host = PrintSettingsPanel.ResolveHost();
            if (host == null) return TaskPlanOutcome.Cancelled;

            var panel = new TaskPlanPanel(groups, summary, settingsSummary, templateName) { Height = 450 };
            // The footer is hidden, so the panel's own buttons are the visible way to answer.
            var dlg = new Wpf.Ui.Controls.ContentDialog(host)
            {
                Title = L("s.TaskPlanTitle"),
                Content = panel,
                DialogWidth = 760,
                DialogHeight = 560,
                DialogMargin = new System.Windows.Thickness(0),
                IsFooterVisible = false
            };

            // Each button closes the dialog with a distinct result: Primary for confirm, None for
            // cancel, Secondary for modify.
            panel.ConfirmRequested += () => dlg.Hide(ContentDialogResult.Primary);
            panel.CancelRequested += () => dlg.Hide(ContentDialogResult.None);
            panel.ModifyRequested += () => dlg.Hide(ContentDialogResult.Secondary);

            var r = await dlg.ShowAsync();
            if (r == ContentDialogResult.Primary) return TaskPlanOutcome.Confirmed;
            if (r == ContentDialogResult.Secondary) return TaskPlanOutcome.ModifySettings;
            // Any result other than Primary or Secondary is treated as Cancelled, including None.
            return TaskPlanOutcome.Cancelled;
        }
    }

    /// <summary>
    /// TaskPlanPanel reads only Header and Files.
    /// </summary>
    public sealed class TaskPlanGroup
    {
        public string Key;
        public string Header;
        public List<string> Files = new List<string>();
        public List<PrintJob> Jobs = new List<PrintJob>();
    }
}
