namespace BatchPrintCN;

/// <summary>打印计划：源页的打印顺序与输出张面数（打印与预览同源）。</summary>
public static class PrintPlan
{
    /// <summary>
    /// 从 0 起的源页序号，按打印顺序。页码范围取 EffectiveOptions.RangeText(ov, rangeText)（两者皆可为 null）；
    /// 范围解析为空（未填、无效或全部超出）时回退打全部。小册子时忽略奇偶与每页版数，
    /// 不足 4 的倍数以 -1（空白页）补齐。
    /// </summary>
    public static int[] PageSequence(int pageCount, string rangeText, PerFileOverride ov, PrintOptions opt)
    {
        int[] pages = BatchPrinter.ParseRange(EffectiveOptions.RangeText(ov, rangeText), pageCount);
        if (pages.Length == 0) pages = Enumerable.Range(0, Math.Max(0, pageCount)).ToArray();
        if (opt.Booklet) return BookletOrder(pages);
        // 奇偶按源文档页号（第 1 页 = 序号 0 为奇数页）
        if (opt.PageParity == PageParityMode.Odd) return pages.Where(p => p % 2 == 0).ToArray();
        if (opt.PageParity == PageParityMode.Even) return pages.Where(p => p % 2 == 1).ToArray();
        return pages;
    }

    /// <summary>
    /// 每张纸两面各并排两页：第 s 张正面 (n-2s, 2s+1)、背面 (2s+2, n-2s-1)（从 1 起），
    /// 偶数张先正后背、奇数张先背后正。8 页 → (8,1)(2,7)(4,5)(6,3)。
    /// </summary>
    static int[] BookletOrder(int[] pages)
    {
        int n = (pages.Length + 3) / 4 * 4;
        int At(int i) => i < pages.Length ? pages[i] : -1;
        var seq = new List<int>(n);
        for (int s = 0; s < n / 4; s++)
        {
            int[] front = { At(n - 1 - 2 * s), At(2 * s) };
            int[] back = { At(2 * s + 1), At(n - 2 - 2 * s) };
            seq.AddRange(s % 2 == 0 ? front.Concat(back) : back.Concat(front));
        }
        return seq.ToArray();
    }

    /// <summary>输出面数：小册子每 4 页 2 面；否则按每页版数向上取整。</summary>
    public static int OutputPageCount(int pages, PrintOptions opt)
    {
        if (pages <= 0) return 0;
        if (opt.Booklet) return (pages + 3) / 4 * 2;
        int per = Math.Max(1, opt.PagesPerSheet);
        return (pages + per - 1) / per;
    }
}
