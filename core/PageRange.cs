using System.Globalization;

namespace BatchPrintCN;

/// <summary>
/// 页码范围的结论（页数列、气泡提示与打印同用一次解析）。Total ≤ 0 表示总页数未知（Office 转换前）。
/// </summary>
public class RangeVerdict
{
    public RangeMark Mark { get; private set; }
    /// <summary>落在 1..Total 内的不同页数。</summary>
    public int Valid { get; private set; }
    public int Total { get; private set; }
    /// <summary>超出 Total 而被忽略的不同页数。</summary>
    public int Ignored { get; private set; }
    public bool TotalKnown => Total > 0;
    /// <summary>输入里有全角字符（已自动归一）。</summary>
    public bool FullWidth { get; private set; }
    /// <summary>要打印的页（从 1 起，按输入顺序去重）；总页数未知时为所请求的页（惰性，不展开整段）。</summary>
    public IEnumerable<int> Pages { get; private set; } = Array.Empty<int>();

    public static RangeVerdict Build(string text, int total)
    {
        var v = new RangeVerdict { Total = Math.Max(0, total) };
        if (string.IsNullOrWhiteSpace(text)) return v;
        List<(int a, int b)> spans = Parse(text, out bool full);
        v.FullWidth = full;
        if (!v.TotalKnown)
        {
            v.Mark = spans == null ? RangeMark.UnknownBad : RangeMark.UnknownOk;
            if (spans != null) v.Pages = Enumerate(spans, int.MaxValue);
            return v;
        }
        if (spans == null) { v.Mark = RangeMark.Bad; return v; }
        // 只展开 1..Total 内的部分；超出部分按区间并集计数，荒谬区间（如 1-999999999）不逐页展开。
        var pages = Enumerate(spans, v.Total).ToList();
        v.Pages = pages;
        v.Valid = pages.Count;
        v.Ignored = BeyondCount(spans, v.Total);
        v.Mark = v.Valid == 0 ? RangeMark.Bad : v.Ignored > 0 ? RangeMark.Partial : RangeMark.Ok;
        return v;
    }

    /// <summary>提示用页码清单：最多 max 项，多出的以「…」收尾。</summary>
    public static string PageList(IEnumerable<int> pages, string sep, int max)
    {
        var head = (pages ?? Array.Empty<int>()).Take(max + 1).ToList();
        string s = string.Join(sep, head.Take(max));
        return head.Count > max ? s + sep + "…" : s;
    }

    /// <summary>
    /// 解析为 1 起的闭区间；任一段不合法返回 null。全角数字/标点、中文逗号顿号、各式横线与「~」均归一。
    /// </summary>
    static List<(int a, int b)> Parse(string text, out bool fullWidth)
    {
        fullWidth = false;
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (char c0 in text)
        {
            char c = c0;
            if (c >= '\uFF01' && c <= '\uFF5E') { c = (char)(c - 0xFEE0); fullWidth = true; }
            else if (c == '\u3000') { c = ' '; fullWidth = true; }
            else if (c == '、') { c = ','; fullWidth = true; }
            if (c == '~' || c == '\u2013' || c == '\u2014' || c == '\u2212') c = '-';
            sb.Append(c);
        }
        var spans = new List<(int, int)>();
        foreach (string tok in sb.ToString().Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] ends = tok.Split('-');
            if (ends.Length > 2 || !TryPage(ends[0], out int a)) return null;
            int b = a;
            if (ends.Length == 2 && !TryPage(ends[1], out b)) return null;
            spans.Add(a <= b ? (a, b) : (b, a));
        }
        return spans.Count == 0 ? null : spans;
    }

    static bool TryPage(string s, out int page) =>
        int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out page) && page >= 1;

    static IEnumerable<int> Enumerate(List<(int a, int b)> spans, int max)
    {
        var seen = new HashSet<int>();
        foreach (var (a, b) in spans)
            for (long p = a; p <= Math.Min(b, max); p++)
                if (seen.Add((int)p)) yield return (int)p;
    }

    static int BeyondCount(List<(int a, int b)> spans, int total)
    {
        long count = 0, covered = total;
        foreach (var (a, b) in spans.Where(s => s.b > total).OrderBy(s => s.a))
        {
            long from = Math.Max(a, covered + 1);
            if (b >= from) { count += b - from + 1; covered = b; }
        }
        return (int)Math.Min(count, int.MaxValue);
    }
}

public partial class BatchPrinter
{
    /// <summary>
    /// 页码范围 → 从 0 起的页序号（按输入顺序去重）。全角输入自动归一；超出 total 的页静默忽略；
    /// 不合法或全部超出时返回空数组，调用方据此回退打印全部。与 RangeVerdict 同一次解析。
    /// </summary>
    public static int[] ParseRange(string text, int total)
    {
        RangeVerdict v = RangeVerdict.Build(text, total);
        return v.TotalKnown ? v.Pages.Select(p => p - 1).ToArray() : Array.Empty<int>();
    }
}
