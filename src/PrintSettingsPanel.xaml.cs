/*
 * Builds a print-settings panel that edits a caller's PrintOptions, previews the result, and
 * manages named templates; it never submits jobs itself. The constructor fills the combo boxes,
 * copies the incoming options into the controls, draws the preview and loads the template list,
 * then sets _ready so change handlers start reacting. Every control change clears any active
 * template selection and redraws the preview, while applying a template sets _applying so those
 * handlers leave the selection alone. Templates are read, saved and deleted through SqliteStore,
 * and ShowAsync hosts the panel in the main window's dialog, writing the controls back into the
 * same options instance only when the user confirms.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace BatchPrintCN;

/// <summary>
/// 打印设置面板
/// ===================================================
/// 打开时载入调用方传入的参数, 用户在本面板里确认时的参数为最终参数
/// 写注册表 / 下发作业统一交给调用方, 此处只产出参数
/// </summary>
public partial class PrintSettingsPanel
{
    /// <summary>
    /// Raised by the panel's own OK and Cancel buttons; ShowAsync subscribes to these to close the
    /// dialog with the matching result.
    /// </summary>
    public event Action? ConfirmRequested;
    public event Action? CancelRequested;

    /// <summary>
    /// Caller's options instance; read once when the panel opens and filled again by ApplyTo after
    /// confirmation.
    /// </summary>
    private readonly PrintOptions _opt;
    private readonly string _printerName;
    /// <summary>
    /// False until the constructor finishes, so handlers that fire while controls are being filled
    /// neither redraw nor drop a template selection.
    /// </summary>
    private bool _ready;
    private bool _applying;        // 模板应用期间屏蔽「手动改动」联动
    /// <summary>
    /// Set around programmatic changes to TemplateBox so OnTemplateSelected ignores them instead of
    /// reapplying a template.
    /// </summary>
    private bool _suppressTemplateEvent;

    /// <summary>
    /// PaperNames and PaperKinds are parallel: the same index gives the display name and the paper
    /// kind, and PaperBox items follow this order.
    /// </summary>
    private static readonly string[] PaperNames = { "A4", "A3", "A5", "B5", "Letter", "Legal" };
    private static readonly PaperKind[] PaperKinds =
    {
        PaperKind.A4, PaperKind.A3, PaperKind.A5, PaperKind.B5, PaperKind.Letter, PaperKind.Legal,
    };
    /// <summary>
    /// Allowed pages-per-sheet values in PagesBox order; a value not in this list loads as index 0,
    /// that is 1 page per sheet.
    /// </summary>
    private static readonly int[] PagesValues = { 1, 2, 4, 6, 9, 16 };

    /// <summary>本次打开时选中的模板名; 用户勾选模板 = "套用模板"场景(应显著提示)</summary>
    public string? AppliedTemplateName { get; private set; }

    /// <summary>
    /// 模板名 → 参数 列表
    /// ⚠ 一律先赋值为空列表(绝不留 null)
    /// </summary>
    private List<KeyValuePair<string, PrintOptions>> _templates = new();

    /// <param name="options">初始参数; 确认后写回同一实例</param>
    /// <param name="printerName">纸张来源下拉列表 = 该打印机的实际纸盒名
    ///    枚举进程内缓存(见 PaperSourceNames)
    /// </param>
    public PrintSettingsPanel(PrintOptions options, string printerName)
    {
        InitializeComponent();
        _opt = options ?? new PrintOptions();
        _printerName = printerName;

        // PagesBox labels come from localized text, with "{0}" replaced by the number for every
        // value above 1.
        foreach (var n in PaperNames) PaperBox.Items.Add(n);
        foreach (var v in PagesValues) PagesBox.Items.Add(v == 1 ? L("s.PsPagesOne") : L("s.PsPagesN").Replace("{0}", v.ToString()));
        InitParityScaleAndSourceCombos();

        LoadState();
        UpdatePreview();
        RefreshTemplateList(null);

        EffectiveText.Text = L("s.PsEffective") + _opt.Summary();
        _ready = true;
    }

    private void InitParityScaleAndSourceCombos()
    {
        // Item order matters: ParityBox indices 0, 1, 2 and ScaleModeBox indices 0 to 4 are read
        // back by FillInto, EffectiveScaleText and OnScaleModeChanged by position, with index 4
        // meaning custom percent.
        ParityBox.Items.Add(L("s.PsParityAll"));
        ParityBox.Items.Add(L("s.PsParityOdd"));
        ParityBox.Items.Add(L("s.PsParityEven"));
        ScaleModeBox.Items.Add(L("s.PsScaleFit"));
        ScaleModeBox.Items.Add(L("s.PsScaleNone"));
        ScaleModeBox.Items.Add(L("s.PsScaleShrink"));
        ScaleModeBox.Items.Add(L("s.PsScaleStretch"));
        ScaleModeBox.Items.Add(L("s.PsScaleCustom"));
        // Index 0 of PaperSourceBox is always the automatic choice; FillInto turns it into a null
        // source name, and real tray names follow from index 1.
        PaperSourceBox.Items.Add(L("s.PsPaperSourceAuto"));
        foreach (var n in PaperSourceNames(_printerName)) PaperSourceBox.Items.Add(n);
    }

    // ========= 纸张来源枚举缓存 =========
    // new PrinterSettings().PaperSources 会实时调驱动查纸盒, 较慢且阻塞 UI
    // 进程内按打印机名缓存, 换打印机名才重查
    // 枚举失败时静默返回空列表
    private static string? _psPrinter;
    private static List<string>? _psCache;
    /// <summary>枚举次数计数 - 单测用于断言缓存生效</summary>
    internal static int PaperSourceEnumCalls;

    /// <summary>枚举该打印机的纸盒名(仅名字 · 实际送纸在驱动内完成)</summary>
    internal static List<string> PaperSourceNames(string printerName)
    {
        // A null printer name is keyed as an empty string, so null and "" share one cache entry.
        var name = printerName ?? "";
        // Only one printer is cached at a time: switching from printer A to B and back to A
        // enumerates A again.
        if (_psCache != null && string.Equals(_psPrinter, name, StringComparison.Ordinal))
            return _psCache;

        PaperSourceEnumCalls++;
        var result = new List<string>();
        try
        {
            // A blank printer name skips the driver query and caches an empty list, leaving only
            // the automatic choice in the combo.
            if (!string.IsNullOrWhiteSpace(printerName))
            {
                var ps = new PrinterSettings { PrinterName = printerName };
                foreach (PaperSource src in ps.PaperSources)
                    result.Add(src.SourceName);
            }
        }
        catch
        {
        }
        // The result is cached even when enumeration threw, so a failing printer is not queried
        // again until another name is requested.
        _psPrinter = name;
        _psCache = result;
        return result;
    }

    // ========= 参数 <-> 控件 =========

    private void LoadState()
    {
        SimplexRb.IsChecked = _opt.Duplex == DuplexMode.Simplex;
        LongEdgeRb.IsChecked = _opt.Duplex == DuplexMode.DuplexLongEdge;
        ShortEdgeRb.IsChecked = _opt.Duplex == DuplexMode.DuplexShortEdge;
        ColorRb.IsChecked = _opt.Color == ColorMode.Color;
        BlackWhiteRb.IsChecked = _opt.Color == ColorMode.BlackWhite;
        AutoOrientRb.IsChecked = _opt.Orientation == OrientationMode.Auto;
        PortraitRb.IsChecked = _opt.Orientation == OrientationMode.Portrait;
        LandscapeRb.IsChecked = _opt.Orientation == OrientationMode.Landscape;

        // Paper kinds not in PaperKinds fall back to index 0 (A4) rather than leaving the combo
        // empty.
        var pIdx = Array.IndexOf(PaperKinds, _opt.Paper);
        PaperBox.SelectedIndex = pIdx >= 0 ? pIdx : 0;
        var pagesIdx = Array.IndexOf(PagesValues, _opt.PagesPerSheet);
        PagesBox.SelectedIndex = pagesIdx >= 0 ? pagesIdx : 0;
        // Assumes the PageParity enum values line up with the All, Odd, Even item order that
        // FillInto maps back from indices 0, 1 and 2.
        ParityBox.SelectedIndex = (int)_opt.PageParity;

        ScaleModeBox.SelectedIndex = (int)_opt.EffectiveScale;
        // The percent box is editable only in custom mode; its value is still loaded so switching
        // to custom shows the stored percent.
        ScaleBox.IsEnabled = _opt.EffectiveScale == ScaleMode.Custom;
        ScaleBox.Value = _opt.ScalePercent;
        BookletBox.IsChecked = _opt.Booklet;
        // Booklet mode disables parity and pages-per-sheet, matching OnBookletChanged, since the
        // preview forces 2 pages per sheet for booklets.
        ParityBox.IsEnabled = !_opt.Booklet;
        PagesBox.IsEnabled = !_opt.Booklet;

        SelectPaperSource(_opt.PaperSourceName);
    }

    private void SelectPaperSource(string? sourceName)
    {
        // An empty or missing source name selects the automatic entry at index 0.
        if (string.IsNullOrWhiteSpace(sourceName)) { PaperSourceBox.SelectedIndex = 0; return; }
        var idx = PaperSourceBox.Items.IndexOf(sourceName);
        // A tray name not offered by this printer, for example one saved in a template for another
        // printer, is appended so the stored choice survives a later FillInto instead of being
        // lost.
        if (idx < 0)
        {
            PaperSourceBox.Items.Add(sourceName);
            idx = PaperSourceBox.Items.IndexOf(sourceName);
        }
        PaperSourceBox.SelectedIndex = idx;
    }

    /// <summary>
    /// When no radio is checked the properties fall back to Simplex, Color and Auto orientation.
    /// </summary>
    private DuplexMode Duplex =>
        LongEdgeRb.IsChecked == true ? DuplexMode.DuplexLongEdge
        : ShortEdgeRb.IsChecked == true ? DuplexMode.DuplexShortEdge
        : DuplexMode.Simplex;

    private ColorMode Color =>
        BlackWhiteRb.IsChecked == true ? ColorMode.BlackWhite : ColorMode.Color;

    private OrientationMode Orientation =>
        PortraitRb.IsChecked == true ? OrientationMode.Portrait
        : LandscapeRb.IsChecked == true ? OrientationMode.Landscape
        : OrientationMode.Auto;

    /// <summary>
    /// Guards against an empty selection so PaperNames and PaperKinds are never indexed with -1.
    /// </summary>
    private int PaperIndex => PaperBox.SelectedIndex >= 0 ? PaperBox.SelectedIndex : 0;

    private int PagesPerSheet
    {
        get
        {
            int i = PagesBox.SelectedIndex;
            return i < 0 || i >= PagesValues.Length ? 1 : PagesValues[i];
        }
    }

    private int ScalePercent
    {
        get
        {
            double? v = ScaleBox.Value;
            // Rounds and clamps to 1..400, with 100 when the box is empty; for example 250.6 gives
            // 251, 0.3 rounds to 0 and becomes 1, and 900 becomes 400.
            return v is double d ? Math.Max(1, Math.Min(400, (int)Math.Round(d))) : 100;
        }
    }

    private string DuplexText() => Duplex == DuplexMode.DuplexLongEdge ? "双面-长边" :
        (Duplex == DuplexMode.DuplexShortEdge ? "双面-短边" : "单面");
    private string ColorText() => Color == ColorMode.BlackWhite ? "黑白" : "彩色";
    private string OrientationText() => Orientation == OrientationMode.Landscape ? "横向" :
        (Orientation == OrientationMode.Portrait ? "纵向" : "自动");

    // ========= 预览 =========

    /// <summary>控件联动: 刷新小页预览与摘要</summary>
    public void UpdatePreview()
    {
        // 摘要与预览展示用户的小册子选择
        bool isBooklet = BookletBox.IsChecked == true;
        // Booklets always render as 2 pages per sheet in the preview, whatever PagesBox holds.
        int render = isBooklet ? 2 : PagesPerSheet;
        string eff = EffectiveScaleText();
        Preview.Update(Duplex, Orientation, Color, PaperNames[PaperIndex], PaperKinds[PaperIndex], eff,
            render);
        string bookletTail = isBooklet ? " · 小册子" : "";
        string parityTail = ParityBox.SelectedIndex == 1 ? " · 仅奇数页"
                          : ParityBox.SelectedIndex == 2 ? " · 仅偶数页" : "";
        // The summary adds "每页N版" only when more than one page goes on a sheet, so 1-up output
        // shows no pages part.
        SummaryText.Text = "示意 · " + OrientationText() + " · " + ColorText() + " · "
            + DuplexText() + " · " + PaperNames[PaperIndex] + " · " + eff
            + (render > 1 ? " · 每页" + render + "版" : "")
            + bookletTail + parityTail;
    }

    private string EffectiveScaleText()
    {
        // Uses the same index mapping as FillInto, so the text matches the ScaleMode that will be
        // saved; index 0 or no selection reads as fit to page.
        return ScaleModeBox.SelectedIndex switch
        {
            1 => "不缩放",
            2 => "缩小适配",
            3 => "拉伸适配",
            4 => ScalePercent + "%",
            _ => "缩放到合适页面",
        };
    }

    private void OnAnyChecked(object sender, RoutedEventArgs e) { MarkManualEdit(); UpdatePreview(); }
    private void OnAnyChanged(object sender, SelectionChangedEventArgs e) { MarkManualEdit(); UpdatePreview(); }
    /// <summary>
    /// Text changes fire while the constructor and ApplyToControls set ScaleBox.Value, so both
    /// flags are checked to keep those from counting as manual edits.
    /// </summary>
    private void OnScaleTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_ready && !_applying) { MarkManualEdit(); UpdatePreview(); }
    }
    private void OnScaleModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // This handler can run while InitializeComponent is still connecting named elements, so a
        // null combo or an unready panel returns early.
        if (!_ready || ScaleModeBox == null) return;
        ScaleBox.IsEnabled = ScaleModeBox.SelectedIndex == 4;
        MarkManualEdit(); UpdatePreview();
    }
    private void OnBookletChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready || BookletBox == null) return;
        bool booklet = BookletBox.IsChecked == true;
        PagesBox.IsEnabled = !booklet;
        ParityBox.IsEnabled = !booklet;
        MarkManualEdit(); UpdatePreview();
    }

    /// <summary>用户手改参数 ⇒ 模板不再是本次打开的"激活套用"</summary>
    private void MarkManualEdit()
    {
        // Does nothing during construction, while a template is being applied, or when no template
        // is selected, so only real user edits after a template pick drop it.
        if (!_ready || _applying || TemplateBox == null || TemplateBox.SelectedIndex < 0) return;
        AppliedTemplateName = null;
        // Deselecting through SetTemplateSelection keeps OnTemplateSelected from treating the
        // change as a new pick.
        SetTemplateSelection(-1);
    }

    // ========= 模板 =========

    /// <summary>模板上限 = 5 个</summary>
    internal const int FreeMaxTemplates = 5;

    /// <summary>
    /// 能否保存为 name
    /// ①同名 = 覆盖, 数量不变, 放行 ②新名仅在未满 5 个时放行
    /// existing 兼容 null(旧行为 = 放行)
    /// </summary>
    internal static bool CanSaveTemplate(string name, List<string>? existing)
    {
        if (existing == null) return true;
        // More than the limit already stored blocks every save, even an overwrite; with exactly 5
        // an existing name passes and a new name is refused.
        if (existing.Count > FreeMaxTemplates) return false;     // 兜底: 历史超标一律拦
        if (existing.Contains(name)) return true;                // 覆盖同名
        return existing.Count < FreeMaxTemplates;
    }

    private void RefreshTemplateList(string? keepSelected)
    {
        try
        {
            // Each stored tuple becomes a name-to-options pair in SqliteStore's order, which is
            // also the TemplateBox item order that IndexOfTemplate relies on.
            _templates = SqliteStore.LoadTemplates()
                .Select(t => new KeyValuePair<string, PrintOptions>(t.Item1, t.Item2))
                .ToList();
        }
        catch
        {
            // A load failure leaves an empty list instead of null, so later lookups and the
            // TemplateBox fill still work.
            _templates = new List<KeyValuePair<string, PrintOptions>>();
        }
        _suppressTemplateEvent = true;
        try
        {
            TemplateBox.Items.Clear();
            foreach (var kv in _templates) TemplateBox.Items.Add(kv.Key);
            int idx = keepSelected == null ? -1 : IndexOfTemplate(keepSelected);
            // Prefers the requested name; otherwise it reselects the template currently marked as
            // applied, or leaves nothing selected.
            TemplateBox.SelectedIndex = idx >= 0 ? idx : (AppliedTemplateName == null ? -1 : IndexOfTemplate(AppliedTemplateName));
        }
        finally { _suppressTemplateEvent = false; }
        // Called after the suppression flag is cleared, because the hint depends only on whether
        // something ended up selected.
        UpdateTemplateHint();
    }

    private int IndexOfTemplate(string name)
    {
        for (int i = 0; i < _templates.Count; i++)
            if (string.Equals(_templates[i].Key, name, StringComparison.Ordinal)) return i;
        return -1;
    }

    private void SetTemplateSelection(int index)
    {
        _suppressTemplateEvent = true;
        try { TemplateBox.SelectedIndex = index; }
        finally { _suppressTemplateEvent = false; }
        UpdateTemplateHint();
    }

    private void UpdateTemplateHint()
    {
        if (TemplateHint == null || TemplateBox == null) return;
        // The hint shows only while no template is selected.
        TemplateHint.Visibility = TemplateBox.SelectedIndex >= 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// 从模板下拉列表中选中已存在模板时(SelectedIndex 变更)
    ///        自动应用该模板的所有参数到界面控件; 不向存储层写入任何修改
    /// 阻断: 参数缺失时不应用并弹窗提示, 不抛异常
    /// </summary>
    private void OnTemplateSelected(object sender, SelectionChangedEventArgs e)
    {
        // Runs before the suppression check so the hint also follows programmatic selection
        // changes.
        UpdateTemplateHint();
        if (_suppressTemplateEvent || _applying) return;

        string? name = TemplateBox.SelectedItem as string;
        if (string.IsNullOrEmpty(name))
        {
            AppliedTemplateName = null;
            return;
        }
        // A name that is not found yields a default pair whose Value is null, which takes the same
        // path as a template stored without options.
        var kv = _templates.FirstOrDefault(x => x.Key == name);
        if (kv.Value == null)
        {
            System.Windows.MessageBox.Show(Window.GetWindow(this), L("s.MsgEmptyTemplate"), L("s.Hint"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            AppliedTemplateName = null;
            SetTemplateSelection(-1);
            return;
        }
        // Only the controls change here; the caller's options are filled later, on confirmation in
        // ShowAsync.
        ApplyToControls(kv.Value);
        AppliedTemplateName = name;
        // Collect reads the controls just filled, so the log shows the options as the panel now
        // holds them.
        FileLogger.Write(L("s.TemplateApplied") + name + "（" + Collect().Summary() + "）");
    }

    private void ApplyToControls(PrintOptions src)
    {
        // While set, MarkManualEdit and OnScaleTextChanged ignore the control changes below, so
        // the template selection stays in place.
        _applying = true;
        try
        {
            SimplexRb.IsChecked = src.Duplex == DuplexMode.Simplex;
            LongEdgeRb.IsChecked = src.Duplex == DuplexMode.DuplexLongEdge;
            ShortEdgeRb.IsChecked = src.Duplex == DuplexMode.DuplexShortEdge;
            ColorRb.IsChecked = src.Color == ColorMode.Color;
            BlackWhiteRb.IsChecked = src.Color == ColorMode.BlackWhite;
            AutoOrientRb.IsChecked = src.Orientation == OrientationMode.Auto;
            PortraitRb.IsChecked = src.Orientation == OrientationMode.Portrait;
            LandscapeRb.IsChecked = src.Orientation == OrientationMode.Landscape;

            int pIdx = Array.IndexOf(PaperKinds, src.Paper);
            PaperBox.SelectedIndex = pIdx >= 0 ? pIdx : 0;
            int pagesIdx = Array.IndexOf(PagesValues, src.PagesPerSheet);
            PagesBox.SelectedIndex = pagesIdx >= 0 ? pagesIdx : 0;
            ParityBox.SelectedIndex = (int)src.PageParity;
            SelectPaperSource(src.PaperSourceName);
            ScaleModeBox.SelectedIndex = (int)src.EffectiveScale;
            ScaleBox.IsEnabled = src.EffectiveScale == ScaleMode.Custom;
            // The stored percent is clamped to 1..400 here as well, the same range that
            // ScalePercent reads back.
            ScaleBox.Value = Math.Max(1, Math.Min(400, src.ScalePercent));
            BookletBox.IsChecked = src.Booklet;
            ParityBox.IsEnabled = PagesBox.IsEnabled = !src.Booklet;
        }
        finally { _applying = false; }
        // The preview is redrawn once after all controls are set, not once per control change.
        UpdatePreview();
    }

    private void OnSaveTemplate(object sender, RoutedEventArgs e)
    {
        // The selected template name is offered as the default, so saving under it overwrites that
        // template.
        string? suggest = TemplateBox.SelectedItem as string;
        string? name = InputDialog.Ask(Window.GetWindow(this), L("s.SaveTemplate"), L("s.TemplatePrompt"), suggest);
        if (string.IsNullOrWhiteSpace(name)) return;
        // Names are trimmed before the limit check, so " A " and "A" count as the same template.
        name = name.Trim();

        // 已满且新名 ⇒ 提示并放弃保存
        var existing = _templates.Select(t => t.Key).ToList();
        if (!CanSaveTemplate(name, existing))
        {
            System.Windows.MessageBox.Show(Window.GetWindow(this), L("s.TemplateLimitHit"), L("s.Hint"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // Saves a fresh snapshot of the controls, not the caller's options instance.
        SqliteStore.SaveTemplate(name, Collect());
        AppliedTemplateName = name;
        // Reloading the list and passing the new name reselects it under suppression, so the
        // template just saved is not applied again.
        RefreshTemplateList(name);
        FileLogger.Write(L("s.TemplateSaved") + name);
    }

    private void OnDeleteTemplate(object sender, RoutedEventArgs e)
    {
        string? name = TemplateBox.SelectedItem as string;
        if (string.IsNullOrEmpty(name))
        {
            System.Windows.MessageBox.Show(Window.GetWindow(this), L("s.MsgNoTemplate"), L("s.Hint"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        // Deleting clears AppliedTemplateName before the reload so the deleted name is not looked
        // up for reselection.
        SqliteStore.DeleteTemplate(name);
        AppliedTemplateName = null;
        RefreshTemplateList(null);
        FileLogger.Write(L("s.TemplateDeleted") + name);
    }

    // ========= 采集 =========

    private PrintOptions Collect()
    {
        // Builds a separate instance so templates and logs never share the caller's object.
        var o = new PrintOptions();
        FillInto(o);
        return o;
    }

    private void FillInto(PrintOptions dst)
    {
        dst.Duplex = Duplex;
        dst.Color = Color;
        dst.Orientation = Orientation;
        // PaperIndex keeps both parallel arrays on the same valid index even when PaperBox has no
        // selection.
        dst.Paper = PaperKinds[PaperIndex];
        dst.PaperDisplayName = PaperNames[PaperIndex];
        ScaleMode sm = ScaleModeBox.SelectedIndex switch
        {
            1 => ScaleMode.None,
            2 => ScaleMode.Shrink,
            3 => ScaleMode.Stretch,
            4 => ScaleMode.Custom,
            _ => ScaleMode.FitPage,
        };
        dst.Scale = sm;
        // FitToPage is derived from the scale mode and is true only when index 0 or no selection
        // maps to FitPage.
        dst.FitToPage = sm == ScaleMode.FitPage;
        // The percent is written in every mode, so a template keeps the last custom value even
        // when it is saved in another mode.
        dst.ScalePercent = ScalePercent;
        dst.PagesPerSheet = PagesPerSheet;
        dst.PageParity = ParityBox.SelectedIndex switch
        {
            1 => PageParityMode.Odd,
            2 => PageParityMode.Even,
            _ => PageParityMode.All,
        };
        // The automatic entry and an empty selection both give a null source name; any other index
        // stores the tray text.
        dst.PaperSourceName = PaperSourceBox.SelectedIndex > 0 ? PaperSourceBox.SelectedItem as string : null;
        dst.Booklet = BookletBox.IsChecked == true;
    }

    /// <summary>
    /// 把面板当前参数写回给调用方传入的 PrintOptions(同一工作副本)
    /// ⚠ 不替换为新实例, 以免丢失调用方对象上的其他状态
    /// </summary>
    public void ApplyTo(PrintOptions dst) => FillInto(dst);

    /// <summary>从应用资源取本地化文本; 取不到时返回键本身</summary>
    private static string L(string key)
    {
        try
        {
            // A missing resource, a value that is not a string, or no running Application all give
            // back the key itself.
            return System.Windows.Application.Current?.TryFindResource(key) as string ?? key;
        }
        catch { return key; }
    }

    // ========= 按钮事件 =========

    private void OnCancel(object sender, RoutedEventArgs e) => CancelRequested?.Invoke();
    /// <summary>
    /// The buttons only raise events; closing the dialog and writing back the options are left to
    /// whoever subscribed.
    /// </summary>
    private void OnOk(object sender, RoutedEventArgs e) => ConfirmRequested?.Invoke();

    /// <summary>
    /// 解析使用的弹窗容器: 复用 MainWindow 的 RootContentDialog(顶层模态弹窗)
    ///
    /// 布局要点:
    ///   内容区定死高度(做到单页显示), 弹窗尺寸固定, 内外都不滚
    /// </summary>
    internal static ContentDialogHost? ResolveHost()
    {
        try
        {
            var main = System.Windows.Application.Current?.MainWindow;
            // Looks the dialog host up by name on the main window; any failure during the lookup
            // is reported as null.
            return main?.FindName("RootContentDialog") as ContentDialogHost;
        }
        catch { return null; }
    }

    /// <summary>弹出本面板; 返回 是否按「确定」</summary>
    public static async Task<(bool Ok, string? AppliedTemplateName)> ShowAsync(PrintOptions options, string printerName)
    {
        // Without a host the call returns "not confirmed", so the caller's options stay unchanged.
        var host = ResolveHost();
        var panel = new PrintSettingsPanel(options, printerName);
        if (host == null) return (false, null);

        // 内容区定死单页高度(实测 ~580 = 列表一屏显示 + 按钮区 ~70)
        panel.Height = 580;

        // The dialog footer is hidden because the panel's own buttons raise ConfirmRequested and
        // CancelRequested.
        var dlg = new ContentDialog(host)
        {
            Title = L("s.PrintSetup"),
            Content = panel,
            DialogWidth = 1020,
            DialogHeight = 690,           // = 内容 + 顶部 Header + 分割线 + 底部按钮区
            DialogMargin = new Thickness(0),
            IsFooterVisible = false,       // 按钮在面板内
        };
        // OK closes the dialog with Primary and Cancel with None; only Primary counts as
        // confirmation.
        panel.ConfirmRequested += () => dlg.Hide(ContentDialogResult.Primary);
        panel.CancelRequested += () => dlg.Hide(ContentDialogResult.None);
        bool ok = await dlg.ShowAsync() == ContentDialogResult.Primary;
        // Writes back into the caller's instance only on OK, so canceling leaves the options
        // exactly as they were passed in.
        if (ok) panel.ApplyTo(options);
        // The template name is returned only on confirmation and is null when the user edited the
        // controls by hand after picking a template.
        return (ok, ok ? panel.AppliedTemplateName : null);
    }

    /// <summary>单元测试专用: 当前面板参数(免弹窗验证联动/取值)</summary>
    internal PrintOptions CollectedForTest => Collect();
    /// <summary>
    /// Exposes the template name for tests, which can read the collected options and the applied
    /// template without opening the dialog.
    /// </summary>
    internal string? AppliedTemplateForTest => AppliedTemplateName;
}
