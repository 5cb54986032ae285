using System.Drawing.Printing;

namespace BatchPrintCN;

/// <summary>
/// 一份打印参数（全局/模板）。用公开字段：SqliteStore 以 IncludeFields 序列化模板，枚举按数字保存。
/// </summary>
public class PrintOptions
{
    public DuplexMode Duplex = DuplexMode.Simplex;
    public ColorMode Color = ColorMode.Color;
    public OrientationMode Orientation = OrientationMode.Auto;
    // PaperKind 的 0 是 Custom，必须显式给 A4；显示名与之成对。
    public PaperKind Paper = PaperKind.A4;
    public string PaperDisplayName = "A4";
    /// <summary>旧字段，跟随 Scale：仅 Scale==Fit 时为 true。缩放以 Scale 为准。</summary>
    public bool FitToPage = true;
    public ScaleMode Scale = ScaleMode.Fit;
    public int ScalePercent = 100;
    public int PagesPerSheet = 1;
    public bool Booklet;
    public PageParityMode PageParity = PageParityMode.All;
    /// <summary>纸张来源（纸盒）名；null = 自动。</summary>
    public string PaperSourceName;
    /// <summary>「打印到 PDF」的输出目录；null = AppPaths.PrintoutDir。</summary>
    public string PrintoutDirectory;

    /// <summary>实际生效的缩放方式。</summary>
    public ScaleMode EffectiveScale => Scale;

    internal PrintOptions Clone() => (PrintOptions)MemberwiseClone();

    /// <summary>一行摘要，如「双面-长边 / 自动 / 彩色 / A4 / 缩放到合适页面」。</summary>
    public string Summary()
    {
        var parts = new List<string>
        {
            Duplex == DuplexMode.DuplexLongEdge ? "双面-长边" : Duplex == DuplexMode.DuplexShortEdge ? "双面-短边" : "单面",
            Orientation == OrientationMode.Portrait ? "纵向" : Orientation == OrientationMode.Landscape ? "横向" : "自动",
            Color == ColorMode.BlackWhite ? "黑白" : "彩色",
            PaperDisplayName ?? Paper.ToString(),
            EffectiveScale switch
            {
                ScaleMode.None => "不缩放",
                ScaleMode.Shrink => "缩小适配",
                ScaleMode.Stretch => "拉伸适配",
                ScaleMode.Custom => ScalePercent + "%",
                _ => "缩放到合适页面",
            },
        };
        if (Booklet) parts.Add("小册子");
        else
        {
            if (PagesPerSheet > 1) parts.Add("每页" + PagesPerSheet + "版");
            if (PageParity == PageParityMode.Odd) parts.Add("仅奇数页");
            else if (PageParity == PageParityMode.Even) parts.Add("仅偶数页");
        }
        if (!string.IsNullOrEmpty(PaperSourceName)) parts.Add(PaperSourceName);
        return string.Join(" / ", parts);
    }
}

/// <summary>逐文件参数覆盖：每项可空，null = 跟随全局。没有方向项（方向总取全局）。</summary>
public class PerFileOverride
{
    public DuplexMode? Duplex;
    public ColorMode? Color;
    public PaperKind? Paper;
    public string PaperDisplayName;
    public ScaleMode? Scale;
    public int? ScalePercent;
    public int? PagesPerSheet;
    public bool? Booklet;
    public PageParityMode? PageParity;
    /// <summary>纸盒名；null 或空串 = 跟随全局。</summary>
    public string PaperSourceOverride;
    public int? Copies;
    public string PageRange;

    public bool HasAny =>
        Duplex.HasValue || Color.HasValue || Paper.HasValue || Scale.HasValue || ScalePercent.HasValue
        || PagesPerSheet.HasValue || Booklet.HasValue || PageParity.HasValue
        || !string.IsNullOrEmpty(PaperSourceOverride) || Copies.HasValue || !string.IsNullOrEmpty(PageRange);

    /// <summary>被覆盖的参数项名称（经 L 取本地化文本），顺序固定。份数与页码有各自的列，不在此列。</summary>
    public List<string> CustomFields(Func<string, string> L)
    {
        var list = new List<string>();
        if (Duplex.HasValue) list.Add(L("s.PsDuplex"));
        if (Color.HasValue) list.Add(L("s.PsColor"));
        if (Paper.HasValue) list.Add(L("s.PsPaper"));
        if (Scale.HasValue || ScalePercent.HasValue) list.Add(L("s.PsScale"));
        if (PagesPerSheet.HasValue) list.Add(L("s.PsPagesPerSheet"));
        if (Booklet.HasValue) list.Add(L("s.PsBooklet"));
        if (PageParity.HasValue) list.Add(L("s.PsParity"));
        if (!string.IsNullOrEmpty(PaperSourceOverride)) list.Add(L("s.PsPaperSource"));
        return list;
    }
}

/// <summary>全局参数 + 逐文件覆盖 → 该文件实际生效的参数。</summary>
public static class EffectiveOptions
{
    /// <summary>无覆盖时返回全局同一实例；有覆盖时返回副本，全局实例从不被改。</summary>
    public static PrintOptions Resolve(PrintOptions global, PerFileOverride ov)
    {
        if (ov == null || !ov.HasAny) return global;
        var o = global.Clone();
        if (ov.Duplex.HasValue) o.Duplex = ov.Duplex.Value;
        if (ov.Color.HasValue) o.Color = ov.Color.Value;
        if (ov.Paper.HasValue)
        {
            // 纸张与显示名成对替换
            o.Paper = ov.Paper.Value;
            o.PaperDisplayName = ov.PaperDisplayName ?? ov.Paper.Value.ToString();
        }
        if (ov.Scale.HasValue)
        {
            o.Scale = ov.Scale.Value;
            o.FitToPage = o.Scale == ScaleMode.Fit;
        }
        if (ov.ScalePercent.HasValue) o.ScalePercent = ov.ScalePercent.Value;
        if (ov.PagesPerSheet.HasValue) o.PagesPerSheet = ov.PagesPerSheet.Value;
        if (ov.Booklet.HasValue) o.Booklet = ov.Booklet.Value;
        if (ov.PageParity.HasValue) o.PageParity = ov.PageParity.Value;
        if (!string.IsNullOrEmpty(ov.PaperSourceOverride)) o.PaperSourceName = ov.PaperSourceOverride;
        return o;
    }

    public static int Copies(PerFileOverride ov, int listCopies) => ov?.Copies ?? listCopies;

    /// <summary>覆盖里的页码范围优先，否则取列表里的范围。</summary>
    public static string RangeText(PerFileOverride ov, string listRange) =>
        string.IsNullOrEmpty(ov?.PageRange) ? listRange : ov.PageRange;
}
