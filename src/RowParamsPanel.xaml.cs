/*
 * Edits one row's per-file print override in a dialog. Each combo box keeps "follow global" at
 * index 0, and a value at table position k sits at index k+1. Bind writes the row's Override into
 * the controls, and Draft reads the controls back into a new PerFileOverride. RefreshEnable keeps
 * dependent controls consistent after every user change. DoSave stores the draft on the row and
 * raises ConfirmRequested, which ShowAsync uses to close its ContentDialog and report success.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Drawing.Printing;
using System.Threading;
using System.Threading.Tasks;
using Wpf.Ui.Controls;

namespace BatchPrintCN;

public partial class RowParamsPanel : System.Windows.Controls.UserControl
{
    /// <summary>
    /// PaperNames and PaperKinds are parallel arrays: Draft indexes both with SelectedIndex - 1, so
    /// they must keep the same order and length.
    /// </summary>
    private static readonly string[] PaperNames = { "A4", "A3", "A5", "B5", "Letter", "Legal" };
    private static readonly PaperKind[] PaperKinds =
        { PaperKind.A4, PaperKind.A3, PaperKind.A5, PaperKind.B5, PaperKind.Letter, PaperKind.Legal };
    /// <summary>
    /// The order here fixes both the combo labels and the mapping, e.g. 4 pages per sheet sits at
    /// table index 2 and combo index 3.
    /// </summary>
    private static readonly int[] PagesValues = { 1, 2, 4, 6, 9, 16 };
    /// <summary>
    /// Returned by Global when there is no owner, so RefreshEnable still has a booklet setting to
    /// read.
    /// </summary>
    private static readonly PrintOptions FallbackGlobal = new PrintOptions();

    private readonly MainWindow? _owner;
    private readonly RowVm? _row;
    /// <summary>
    /// True while code itself changes controls, so OnChanged ignores the change events this raises.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set only by DoSave; ShowAsync needs it as well as a Primary result before it returns true.
    /// </summary>
    public bool Saved { get; private set; }

    public event Action? ConfirmRequested;
    public event Action? CancelRequested;

    public RowParamsPanel(MainWindow owner, RowVm row)
    {
        InitializeComponent();
        _owner = owner;
        _row = row;
        Bind();
    }

    private PrintOptions Global => _owner is null ? FallbackGlobal : _owner.ActiveOptions;
    private string Printer => _owner is null ? "" : _owner.ActivePrinterName;

    private void Bind()
    {
        // Clearing and refilling items and setting SelectedIndex all fire change events; the
        // finally clears the flag even if binding throws.
        _loading = true;
        try
        {
            FillDynamicItems();
            var o = _row?.Override;
            // A null override or null property selects 0; otherwise an enum with numeric value 1
            // selects index 2, and Draft subtracts 1 again.
            RdDuplexBox.SelectedIndex = o?.Duplex.HasValue == true ? (int)o.Duplex.Value + 1 : 0;
            RdColorBox.SelectedIndex = o?.Color.HasValue == true ? (int)o.Color.Value + 1 : 0;
            // IndexOf gives -1 for null or a value not in the table, so +1 lands on 0; A5 gives 2
            // + 1 = 3.
            RdPaperBox.SelectedIndex = IndexOf(o?.Paper, PaperKinds) + 1;
            RdScaleBox.SelectedIndex = o?.Scale.HasValue == true ? (int)o.Scale.Value + 1 : 0;
            RdScalePctBox.Value = o?.ScalePercent.HasValue == true ? (double?)o.ScalePercent.Value : null;
            RdPagesBox.SelectedIndex = IndexOf(o?.PagesPerSheet, PagesValues) + 1;
            // Three states: null is 0, true is 1, false is 2, the same coding Draft reads back.
            RdBookletBox.SelectedIndex = o?.Booklet == null ? 0 : (o.Booklet == true ? 1 : 2);
            RdParityBox.SelectedIndex = o?.PageParity.HasValue == true ? (int)o.PageParity.Value + 1 : 0;
            // Must run after FillDynamicItems, because SourceIndex searches the freshly filled
            // items.
            RdSourceBox.SelectedIndex = SourceIndex(o?.PaperSourceOverride);
            RefreshEnable();
        }
        finally { _loading = false; }
    }

    /// <summary>纸张/页数/纸张来源三项带「跟随全局」首项，其余为可选值。</summary>
    private void FillDynamicItems()
    {
        RdPaperBox.Items.Clear();
        RdPaperBox.Items.Add(L("s.FollowGlobal"));
        foreach (var p in PaperNames) RdPaperBox.Items.Add(p);
        RdPagesBox.Items.Clear();
        RdPagesBox.Items.Add(L("s.FollowGlobal"));
        // Every count but 1 uses a "{0}" template filled with the number; 1 has its own label.
        foreach (var p in PagesValues) RdPagesBox.Items.Add(p == 1 ? L("s.PsPagesOne") : L("s.PsPagesN").Replace("{0}", p.ToString()));
        RdSourceBox.Items.Clear();
        RdSourceBox.Items.Add(L("s.FollowGlobal"));
        foreach (var s in PrintSettingsPanel.PaperSourceNames(Printer)) RdSourceBox.Items.Add(s);
        // 行值指向的是当前打印机源之外的（换机器残留）：仍选中它，免得一重开就丢。
        var keep = _row?.Override?.PaperSourceOverride;
        if (!string.IsNullOrEmpty(keep) && RdSourceBox.Items.IndexOf(keep) < 0)
            RdSourceBox.Items.Add(keep);
    }

    private static int IndexOf<T>(T? value, T[] table) where T : struct
        => value.HasValue ? Array.IndexOf(table, value.Value) : -1;

    private int SourceIndex(string? overrideValue)
    {
        if (string.IsNullOrEmpty(overrideValue)) return 0;
        var i = RdSourceBox.Items.IndexOf(overrideValue);
        // i < 1 turns both "not found" (-1) and a match on the follow-global label at index 0 into
        // 0.
        return i < 1 ? 0 : i;
    }

    /// <summary>
    /// Index 0 or -1, meaning no selection, yields null, which means "follow global".
    /// </summary>
    private static string? SourceFrom(int selectedIndex, System.Windows.Controls.ComboBox box)
        => selectedIndex <= 0 ? null : box.Items[selectedIndex] as string;

    private void OnChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        RefreshEnable();
    }

    internal PerFileOverride Draft()
    {
        // Scale index 5, the ScaleMode with numeric value 4, is the custom choice; ScalePercent is
        // kept only then.
        var customPct = RdScaleBox.SelectedIndex == 5;
        return new PerFileOverride
        {
            Duplex = RdDuplexBox.SelectedIndex >= 1 ? (DuplexMode?)(RdDuplexBox.SelectedIndex - 1) : null,
            Color = RdColorBox.SelectedIndex >= 1 ? (ColorMode?)(RdColorBox.SelectedIndex - 1) : null,
            Paper = RdPaperBox.SelectedIndex >= 1 ? (PaperKind?)PaperKinds[RdPaperBox.SelectedIndex - 1] : null,
            PaperDisplayName = RdPaperBox.SelectedIndex >= 1 ? PaperNames[RdPaperBox.SelectedIndex - 1] : null,
            Scale = RdScaleBox.SelectedIndex >= 1 ? (ScaleMode?)(RdScaleBox.SelectedIndex - 1) : null,
            ScalePercent = customPct ? PercentOf(RdScalePctBox.Value) : null,
            PagesPerSheet = RdPagesBox.SelectedIndex >= 1 ? PagesValues[RdPagesBox.SelectedIndex - 1] : null,
            Booklet = RdBookletBox.SelectedIndex == 1 ? true : RdBookletBox.SelectedIndex == 2 ? false : (bool?)null,
            PageParity = RdParityBox.SelectedIndex >= 1 ? (PageParityMode?)(RdParityBox.SelectedIndex - 1) : null,
            PaperSourceOverride = SourceFrom(RdSourceBox.SelectedIndex, RdSourceBox)
        };
    }

    /// <summary>
    /// Rounds, then clamps to 1..400: 0.4 becomes 0 and then 1, and 523.6 becomes 524 and then 400.
    /// </summary>
    private static int? PercentOf(double? v)
        => v.HasValue ? Math.Max(1, Math.Min(400, (int)Math.Round(v.Value))) : (int?)null;

    private void RefreshEnable()
    {
        // Booklet counts as on when the row sets it on, or follows global and global booklet is
        // on. An explicit "off" (index 2) ignores global.
        var bookletOn = RdBookletBox.SelectedIndex == 1 || (RdBookletBox.SelectedIndex == 0 && Global.Booklet);
        RdPagesBox.IsEnabled = !bookletOn;
        RdParityBox.IsEnabled = !bookletOn;
        var custom = RdScaleBox.SelectedIndex == 5;
        RdScalePctBox.IsEnabled = custom;
        if (!custom)
        {
            // Raising _loading keeps the percent box's own change event from re-entering
            // RefreshEnable.
            if (RdScalePctBox.Value is not null) { _loading = true; RdScalePctBox.Value = null; _loading = false; }
            RdScalePctHint.Text = L("s.FollowGlobal");
        }
        RdScalePctHint.Visibility = RdScalePctBox.Value is null ? Visibility.Visible : Visibility.Collapsed;
        // The mark shows whenever any override field would be saved.
        CustomMark.Visibility = Draft().HasAny ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnReset(object sender, RoutedEventArgs e)
    {
        // Every box goes back to "follow global" without a refresh per control; one RefreshEnable
        // afterwards updates the state.
        _loading = true;
        RdDuplexBox.SelectedIndex = 0; RdColorBox.SelectedIndex = 0; RdPaperBox.SelectedIndex = 0;
        RdScaleBox.SelectedIndex = 0; RdScalePctBox.Value = null; RdPagesBox.SelectedIndex = 0;
        RdBookletBox.SelectedIndex = 0; RdParityBox.SelectedIndex = 0; RdSourceBox.SelectedIndex = 0;
        _loading = false;
        RefreshEnable();
    }

    internal void DoSave()
    {
        if (_row != null)
        {
            var d = Draft();
            // A draft with no field set is stored as null rather than as an empty override.
            _row.Override = d.HasAny ? d : null;
            _row.NotifyOverrideChanged();
        }
        // Set even when there is no row, so the dialog still reports a save.
        Saved = true;
        ConfirmRequested?.Invoke();
    }

    internal void DoCancel() => CancelRequested?.Invoke();

    private void OnSave(object sender, RoutedEventArgs e) => DoSave();

    private void OnCancel(object sender, RoutedEventArgs e) => DoCancel();

    private static string L(string key)
    {
        // Falls back to the key itself when there is no application, the resource is missing or
        // not a string, or the lookup throws.
        try { return System.Windows.Application.Current?.TryFindResource(key) as string ?? key; }
        catch { return key; }
    }

    public static Task<bool> ShowAsync(MainWindow owner, RowVm row) => ShowAsync(owner, row, CancellationToken.None);

    public static async Task<bool> ShowAsync(MainWindow owner, RowVm row, CancellationToken token)
    {
        var host = PrintSettingsPanel.ResolveHost();
        // Without a host no dialog is shown and the result is false.
        if (host is null) return false;
        var panel = new RowParamsPanel(owner, row) { Height = 450 };
        var dlg = new ContentDialog(host)
        {
            Title = L("s.RowParamsTitle") + " · " + (row != null ? row.Name : ""),
            Content = panel,
            DialogWidth = 780,
            DialogHeight = 560,
            DialogMargin = new Thickness(0),
            IsFooterVisible = false
        };
        // The panel's own buttons close the dialog; any other close result makes ShowAsync return
        // false.
        panel.ConfirmRequested += () => dlg.Hide(ContentDialogResult.Primary);
        panel.CancelRequested += () => dlg.Hide(ContentDialogResult.None);
        var r = await dlg.ShowAsync(token);
        return r == ContentDialogResult.Primary && panel.Saved;
    }

    /// <summary>
    /// Test helpers look controls up by their XAML name and return null when the name is missing or
    /// the type differs.
    /// </summary>
    internal FrameworkElement? BoxForTest(string name) => FindName(name) as FrameworkElement;

    internal NumberBox? NumForTest(string name) => FindName(name) as NumberBox;

    internal RowVm? RowForTest => _row;

    internal void RefreshForTest() => RefreshEnable();
}
