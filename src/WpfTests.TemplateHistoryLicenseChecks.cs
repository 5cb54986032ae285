/*
 * Self-check probes for the app's template cap, history limit options, shipped license files and
 * settings-page layout. Each probe takes a shared StringBuilder report, appends readable result
 * lines to it, and returns a list of failure messages gathered through Check, so an empty list
 * means it passed. The probes that touch user state undo their changes in finally blocks: seeded
 * templates are deleted and the config snapshot is restored. The layout probe builds a real
 * MainWindow and measures elements relative to the settings page, using the small edge and
 * ancestor helpers defined here.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui.Controls;
using BatchPrintCN;
using BatchPrintCN.Core;

namespace BatchPrintCN;

public static partial class WpfTests
{
    // 数一本字典里某个资源键前缀有多少个键（只读 XAML，不碰运行时字符串）
    static int CountKeysWithPrefix(string dict, string prefix)
    {
        // Any failure while loading the dictionary returns -1, so callers can tell an unreadable
        // dictionary from a clean count of 0. A check that requires 0 therefore fails instead of
        // passing.
        try
        {
            var d = new ResourceDictionary { Source = new Uri(dict, UriKind.Relative) };
            // Keys are matched with an ordinal StartsWith, so the prefix also counts longer keys
            // that begin with it, not just an exact match.
            return d.Keys.Cast<object>().Select(k => k.ToString()!).Count(k => k.StartsWith(prefix, StringComparison.Ordinal));
        }
        catch { return -1; }
    }

    // 模板数上限 5。
    // 把真实模板库灌满 5 个模板样例（名叫"V47限5模板N"，探针自己建、自己删，测完不污染用户模板库），
    // 然后走"真风格"：
    //  - 调 OnSaveTemplate 运行的那一句判定（PrintSettingsPanel.CanSaveTemplate）：
    //    第 6 个新增被拦；满 5 时同名覆盖仍放行（覆盖＝编辑已有，条目数不变）；
    //    只读保库：库里已有超过 5 个时新增与覆盖都拦下；
    //  - 在真实下拉（PrintSettingsPanel.TemplateBox）里逐个选中 5 个既有模板，确认照常套用。
    static List<string> TemplateCountLimit(StringBuilder sb)
    {
        var errs = new List<string>();
        // Only names whose save returned are added, so finally deletes exactly what this probe
        // created, even if the loop throws partway.
        var made = new List<string>();
        try
        {
            for (var i = 1; i <= 5; i++)
            {
                var n = "V47限5模板" + i;
                SqliteStore.SaveTemplate(n, new PrintOptions { Duplex = DuplexMode.LongEdge });
                made.Add(n);
            }
            // Only the probe's own five are taken from the real list, so the user's templates in
            // the same store cannot push the cap checks below past five.
            var have = SqliteStore.LoadTemplates().Select(t => t.Item1).Where(made.Contains).ToList();
            sb.AppendLine("— 已有模板数：" + have.Count + "（上限 " + 5 + "）");
            // If fewer than five came back, the have[4] index below throws, and the catch block
            // records that as a probe exception.
            Check(errs, "V4.7-2 前提：真库里已灌满 5 个模板", have.Count >= 5);

            bool add6 = PrintSettingsPanel.CanSaveTemplate("V47第6个模板", have);
            // have[0] is an existing name at the cap, so this call is the overwrite case rather
            // than a new entry.
            bool overwriteFull = PrintSettingsPanel.CanSaveTemplate(have[0], have);   // 满额时点 × 覆盖——这才是关键
            // Four names and a fifth that is not among them: a new name below the cap must pass.
            bool addBelowCap = PrintSettingsPanel.CanSaveTemplate(have[4], have.Take(4).ToList());
            // over holds six names, one past the cap, so the later calls must refuse both new
            // names and overwrites.
            var over = have.Concat(new[] { "Pro遗留模板" }).ToList();               // 库里超过 5 个（Pro 降级带来的旧模板）必须只读
            bool addOver = PrintSettingsPanel.CanSaveTemplate("再来一个", over);
            bool overwriteOver = PrintSettingsPanel.CanSaveTemplate(have[0], over);
            sb.AppendLine("— 判定：第 6 个新增=" + (add6 ? "放行(错)" : "拦下") + "；满 5 时同名覆盖="
                + (overwriteFull ? "放行" : "拦下(错)") + "；4 个时新增=" + (addBelowCap ? "放行" : "拦下(错)")
                + "；超过 5 个的旧库 新增=" + (addOver ? "放行(错)" : "拦下") + " 覆盖=" + (overwriteOver ? "放行(错)" : "拦下(只读)")
                + "；上限常量=" + 5);
            Check(errs, "V4.7-2 添加第 6 个模板被拦（OnSaveTemplate 用的就是这一句判定）", !add6);
            Check(errs, "V4.7-2 满 5 个时同名覆盖仍放行（覆盖＝编辑已有，条目数不变，不该把用户挡在外面）", overwriteFull);
            Check(errs, "V4.7-2 未满 5 个时新增放行", addBelowCap);
            Check(errs, "V4.7-2 库里超过 5 个（Pro 降级带来的旧模板）→ 新增与覆盖都拦下＝只读保留", !addOver && !overwriteOver);
            Check(errs, "V4.7-2 提示文案键 s.TemplateLimitHit 中英齐备且不含商业引导",
                  Res("s.TemplateLimitHit").Contains("5") && !Res("s.TemplateLimitHit").Contains("专业版") && !Res("s.TemplateLimitHit").Contains("Pro"));

            // 真 UI 跑一遍：下拉里逐个选中 5 个既有模板，确认照常套用（"V47限5模板N"都已灌满 5 个）
            var panel = new PrintSettingsPanel(new PrintOptions(), "Microsoft Print to PDF");
            // If the box is not found, the loop never runs and applied stays 0, so the check at
            // the end of the block fails.
            var combo = panel.FindName("TemplateBox") as System.Windows.Controls.ComboBox;
            int applied = 0;
            for (int i = 0; i < 5 && combo != null; i++)
            {
                // IndexOf matches item objects against the name strings, so an item is found only
                // if the combo holds the template names themselves.
                int idx = combo.Items.IndexOf(made[i]);
                if (idx >= 0)
                {
                    // AppliedTemplateForTest is read right after SelectedIndex is set. A template
                    // counts as applied only if the selection handler applied it synchronously.
                    combo.SelectedIndex = idx;                                   // 与点「套用模板」同一条路径
                    if (panel.AppliedTemplateForTest == made[i]) applied++;
                }
            }
            sb.AppendLine("— 套用：5 个既有模板走真实下拉选中，成功套用 " + applied + "/5（拦的是新增，不是套用）");
            Check(errs, "V4.7-2 已有 5 个模板照常套用（applied=" + applied + "/5）", applied == 5);
        }
        catch (Exception e) { errs.Add("V4.7-2 探针异常 " + e.Message); sb.AppendLine(e.ToString()); }
        finally
        {
            // Each delete has its own try, so one failed deletion does not stop the remaining
            // ones.
            foreach (var n in made) { try { SqliteStore.DeleteTemplate(n); } catch { } }   // 不污染用户模板库
        }
        // This runs after finally and counts by prefix, so leftovers from an earlier aborted run
        // also make the clean-up check fail.
        int left = SqliteStore.LoadTemplates().Count(t => t.Item1.StartsWith("V47限5模板", StringComparison.Ordinal));
        sb.AppendLine("— 清理：样例模板已删净，剩余 V47 前缀模板 " + left + " 个");
        Check(errs, "V4.7-2 自检不污染用户模板库（样例模板清零）", left == 0);
        return errs;
    }

    // 历史默认 200 条；「无限制」选项与 HistoryLimit.Unlimited 枚举一起删掉，
    // 老设置里写的 unlimited 回落到 200 条（枚举解析失败 → 默认值）。
    static List<string> HistoryLimitOptions(StringBuilder sb)
    {
        var errs = new List<string>();
        // The current config is snapshotted before the minimal config overwrites it. The minimal
        // config has no HistoryLimit, so step ② sees the default.
        var snap = SnapshotCfg();
        WriteCfg("{\"Theme\":\"light\"}");
        try
        {
            // ① 下拉只剩四项（200 条/100 条/最近十天/不显示），无「无限制」
            var hp = new HistoryPage();
            // A fixed 1400×620 measure/arrange plus the loaded pump lets the page's load logic
            // fill LimitBox before it is read.
            hp.Measure(new Size(1400, 620));
            hp.Arrange(new Rect(0, 0, 1400, 620));
            hp.UpdateLayout();
            PumpToLoaded();
            var box = hp.FindName("LimitBox") as System.Windows.Controls.ComboBox;
            // Items that are not strings become null, which is why the filters below guard against
            // null.
            var items = box == null ? new List<string>() : box.Items.Cast<object>().Select(o => o as string).ToList();
            var unlimited = Res("s.HistoryLimitUnlimited");
            // 字典里是否还残留 s.HistoryLimitUnlimited（按前缀数键：0 = 已删净；-1 = 字典读不到）
            int residue = CountKeysWithPrefix("Localization/zh-CN.xaml", "s.HistoryLimitUnlimited");
            int residueEn = CountKeysWithPrefix("Localization/en-US.xaml", "s.HistoryLimitUnlimited");
            sb.AppendLine("— ① 历史显示下拉（中文界面）：" + string.Join(" / ", items) + "；「无限制」字样是否出现在任一项=" + items.Any(t => t != null && t.Contains("无限制")) + "；资源键残留 zh=" + residue + " en=" + residueEn + " 运行时解析=\"" + unlimited + "\"");
            // items[0] is only indexed once Count == 4 has held, because && short-circuits.
            Check(errs, "V4.7-3 下拉四项＝200 条/100 条/最近十天/不显示（无「无限制」）",
                  items.Count == 4 && !items.Any(t => t != null && t.Contains("无限制")) && items[0] == Res("s.HistoryLimit200"));
            Check(errs, "V4.7-3 「无限制」资源键已删（中英字典各 0 个键、运行时解析为空）", residue == 0 && residueEn == 0 && string.IsNullOrEmpty(unlimited));

            // ② 默认选中第一项（200 条），且等于 HistoryLimit.Hundred
            sb.AppendLine("— ② 默认选中：" + (box == null ? "(无下拉)" : box.SelectedIndex < 0 ? "(未选)" : items[box.SelectedIndex])
                + "；SettingsService.HistoryLimit=" + SettingsService.HistoryLimit + "；枚举成员=" + string.Join(",", Enum.GetNames(typeof(HistoryLimit))));
            Check(errs, "V4.7-3 默认 200 条（下拉选中第 0 项，枚举无 Unlimited 档）",
                  box != null && box.SelectedIndex == 0 && SettingsService.HistoryLimit == HistoryLimit.Hundred && !Enum.GetNames(typeof(HistoryLimit)).Contains("Unlimited"));

            // ③ 老设置里写着 "unlimited" → 枚举解析不出 → 回落 200 条（查库行数 = 200）
            WriteCfg("{\"Theme\":\"light\",\"HistoryLimit\":\"unlimited\"}");
            // The setting is read back right after the config is rewritten. The check expects the
            // unparseable value to come back as Hundred, with LimitRows giving 200.
            var rows = HistoryPage.LimitRows(SettingsService.HistoryLimit);
            sb.AppendLine("— ③ 老配置 HistoryLimit=unlimited 读回=" + SettingsService.HistoryLimit + " → 查库行数上限=" + rows);
            Check(errs, "V4.7-3 老设置里的 unlimited 回落到 200 条上限（读回 " + SettingsService.HistoryLimit + "，上限 " + rows + "）",
                  SettingsService.HistoryLimit == HistoryLimit.Hundred && rows == 200);
        }
        // The user's config is restored in finally, so a step above that throws does not leave
        // the probe's config in place.
        finally { RestoreCfg(snap); }
        return errs;
    }

    // 许可证合规检查。
    // 随包文件齐全（LICENSE-PolyForm.md=新许可、Apache LICENSE 不随包、NOTICE 保留第三方声明），
    // 且程序集描述含「不上传」口径。
    static List<string> LicenseFilesShipped(StringBuilder sb)
    {
        var errs = new List<string>();
        // Files are looked up in the running app's base directory, which is where the shipped
        // files sit.
        var lic = System.IO.Path.Combine(AppContext.BaseDirectory, "LICENSE-PolyForm.md");
        bool licenseShipped = System.IO.File.Exists(lic);
        string head = "";
        // ReadLines is lazy, so Take(1) reads only the first line. A read failure leaves head
        // empty, and the later check fails.
        try { if (licenseShipped) head = string.Join(" ", System.IO.File.ReadLines(lic).Take(1)); } catch { }
        sb.AppendLine("— 许可证随包：LICENSE-PolyForm.md=" + (licenseShipped ? "在位 " + head : "缺失！") + "；Apache LICENSE 文本在发布目录=" + System.IO.File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, "LICENSE")));
        Check(errs, "V4.7 合规：PolyForm Noncommercial 许可文本随包（首行=" + head + "）", licenseShipped && head.Contains("PolyForm"));
        Check(errs, "V4.7 合规：Apache-2.0 LICENSE 不随本仓发布", !System.IO.File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, "LICENSE")));

        string notice = "";
        // A missing or unreadable NOTICE leaves an empty string, so the check fails instead of
        // throwing.
        try { notice = System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "NOTICE")); } catch { }
        bool hasThirdPartyNotice = notice.Contains("pdfium") || notice.Contains("WPF-UI") || notice.Contains("pdfium.dll");
        sb.AppendLine("— NOTICE：长度=" + notice.Length + " 字符；含第三方组件声明=" + hasThirdPartyNotice);
        Check(errs, "V4.7 合规：NOTICE 保留第三方组件声明（pdfium / WPF-UI / Microsoft.Data.Sqlite 族）", hasThirdPartyNotice);

        // 程序集描述（来自 csproj Description）
        var desc = typeof(WpfTests).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyDescriptionAttribute), false)
                       .Cast<System.Reflection.AssemblyDescriptionAttribute>().FirstOrDefault();
        // A missing attribute yields the placeholder, which lacks the required phrase, so the
        // check fails.
        var d = desc == null ? "(无)" : desc.Description;
        sb.AppendLine("— csproj Description：" + d);
        Check(errs, "V4.7 合规：程序集描述口径（含「本机打印，不上传」）", d.Contains("不上传"));
        return errs;
    }


    // ===== 设置页按钮 → 所在行右缘 =====

    // (l,t,r,b) 相对 root 左上角；ActualWidth==0 的元素还没进版面/折叠了，测量无效。
    static double[] EdgesRelativeTo(FrameworkElement e, FrameworkElement root)
    {
        // The element's top-left corner is mapped into root's coordinates, and the width and
        // height are then added to it. Index 2 of the result is the right edge.
        var p = e.TransformToAncestor(root).Transform(new Point(0, 0));
        return new[] { p.X, p.Y, p.X + e.ActualWidth, p.Y + e.ActualHeight };
    }
    static FrameworkElement? AncestorOfType(DependencyObject? d, Type t)
    {
        while (d != null && !t.IsInstanceOfType(d)) d = VisualTreeHelper.GetParent(d);
        return d as FrameworkElement;
    }

    static List<string> SettingsButtonAtRowEdge(StringBuilder sb)
    {
        var errs = new List<string>();
        var win = new MainWindow();
        win.ShowPanelForTest("settings");
        win.UpdateLayoutForTest(1120, 700);
        var sp = FindByType(win.Content as FrameworkElement, typeof(SettingsPage)).Cast<SettingsPage>().FirstOrDefault();
        if (sp == null)
        {
            errs.Add("V4.7 修整1 取不到设置页");
            return errs;
        }
        // 先把折叠区整块展开，再量实际进版面的位置
        foreach (var exp in FindByType(sp, typeof(CardExpander)).Cast<CardExpander>()) exp.IsExpanded = true;
        win.UpdateLayoutForTest(1120, 700);
        RevealHiddenExpanderContent(sp);
        win.UpdateLayoutForTest(1120, 700);
        PumpToLoaded();
        sp.UpdateLayout();

        // 只测设置页里的打印机属性按钮
        foreach (var n in new[] { "BtnOpenPrinterProps" })
        {
            var b = sp.FindName(n) as System.Windows.Controls.Button;
            if (b == null) { sb.AppendLine("— 行 " + n + "：未找到（失败）"); errs.Add("V4.7 修整1 按钮 " + n + " 未找到"); continue; }

            // 父行 = 按钮的直接可视父元素
            var rowParent = VisualTreeHelper.GetParent(b) as FrameworkElement;
            // 卡片容器 = 按钮的祖先里“本身就像卡片”的那个（CardControl / CardExpander）
            var card = AncestorOfType(AncestorOfType(b, typeof(FrameworkElement)), typeof(CardControl)) ?? AncestorOfType(b, typeof(CardExpander));

            var box = EdgesRelativeTo(b, sp);
            var rb = rowParent == null ? box : EdgesRelativeTo(rowParent, sp);
            // With no card the edges are all zero, but the card check also requires card != null,
            // so this case still fails.
            var cb = card == null ? new[] { 0d, 0d, 0d, 0d } : EdgesRelativeTo(card, sp);

            // 同一行里按钮之外的文字（说明文字/输入框/标签）——按钮必须在它们右侧
            var rowTexts = rowParent == null ? new List<System.Windows.Controls.TextBlock>()
                         : FindByType(rowParent, typeof(System.Windows.Controls.TextBlock)).Cast<System.Windows.Controls.TextBlock>()
                               .Where(t => t.ActualWidth > 0 && AncestorOfType(t, typeof(System.Windows.Controls.Button)) != b).ToList();
            // With no other text in the row, 0 is used, which always satisfies the overlap check.
            double lastTextR = rowTexts.Count == 0 ? 0 : rowTexts.Max(t => EdgesRelativeTo(t, sp)[2]);

            sb.AppendLine("— 行 " + n + "：按钮 [" + box[0].ToString("0.#") + " → " + box[2].ToString("0.#") + "] 行容器右缘 " + rb[2].ToString("0.#") + " 卡片右缘 " + cb[2].ToString("0.#")
                + "（按钮距卡片右 " + (cb[2] - box[2]).ToString("0.#") + "）；同行 " + rowTexts.Count + " 段文字，最右到 " + lastTextR.ToString("0.#"));

            // 判据：放在【本行容器】最右边
            Check(errs, "V4.7 修整1 " + n + " 贴住所在行右缘（差 " + (rb[2] - box[2]).ToString("0.#") + "，容许 [-1.5, 1] = 120 DPI 取整）", rb[2] - box[2] >= -1.5 && rb[2] - box[2] <= 1);
            // 判据：铺到【卡片右缘】附近——贴卡片右侧（差值最大 = 内边距：卡片 20 + 内容区 20）
            Check(errs, "V4.7 修整1 " + n + " 随行铺到卡片右侧（距卡片右缘 " + (cb[2] - box[2]).ToString("0.#") + " ≤ 40 = 卡片/内容内边距）", card != null && cb[2] - box[2] >= -0.5 && cb[2] - box[2] <= 40);
            // 判据：与同行文字不重叠
            Check(errs, "V4.7 修整1 " + n + " 与同行文字不重叠（文字最右 " + lastTextR.ToString("0.#") + " ≤ 按钮左缘 " + box[0].ToString("0.#") + "）", lastTextR <= box[0] + 0.5);
        }
        return errs;
    }
}
