/*
 * Checks, without files or printers, four things: how page-range text is parsed and judged, how a
 * per-file override merges onto global options, and the page order and sheet count a print plan
 * gives.
 */
using System.Drawing.Printing;
using Xunit;

namespace BatchPrintCN.Tests;

public class OptionsTests
{
    [Fact]
    public void ParseRangeGivesZeroBasedPagesAndAcceptsFullWidth()
    {
        // 1-based text becomes 0-based indexes: "1,3-5" gives 0, 2, 3, 4. Full-width digits and
        // dash parse the same way, and an end past the last page is cut at page 8.
        Assert.Equal(new[] { 0, 2, 3, 4 }, BatchPrinter.ParseRange("1,3-5", 8));
        Assert.Equal(BatchPrinter.ParseRange("3-5", 8), BatchPrinter.ParseRange("３－５", 8));
        Assert.Equal(new[] { 6, 7 }, BatchPrinter.ParseRange("7-999999999", 8));
    }

    /// <summary>
    /// A total of 0 means the page count is unknown and yields the Unknown marks. For "1-8,13" on
    /// 12 pages, 8 pages are valid and 13 is ignored.
    /// </summary>
    [Theory]
    [InlineData("1", 12, RangeMark.Ok, 1, 0)]
    [InlineData("1-8,13", 12, RangeMark.Partial, 8, 1)]
    [InlineData("99", 12, RangeMark.Bad, 0, 1)]
    [InlineData("1-x", 12, RangeMark.Bad, 0, 0)]
    [InlineData(" ", 12, RangeMark.None, 0, 0)]
    [InlineData("3", 0, RangeMark.UnknownOk, 0, 0)]
    [InlineData("3-", 0, RangeMark.UnknownBad, 0, 0)]
    public void RangeVerdictMarks(string text, int total, RangeMark mark, int valid, int ignored)
    {
        var v = RangeVerdict.Build(text, total);
        Assert.Equal((mark, valid, ignored), (v.Mark, v.Valid, v.Ignored));
    }

    [Fact]
    public void ResolveKeepsGlobalAndCopiesOnOverride()
    {
        var global = new PrintOptions();
        // Resolve returns the global instance itself when the override is absent or holds only an
        // empty field. Otherwise it returns a copy and leaves the global untouched.
        Assert.Same(global, EffectiveOptions.Resolve(global, null));
        Assert.Same(global, EffectiveOptions.Resolve(global, new PerFileOverride { PaperSourceOverride = "" }));
        var r = EffectiveOptions.Resolve(global, new PerFileOverride { Paper = PaperKind.Letter, PaperDisplayName = "Letter", Scale = ScaleMode.None });
        Assert.NotSame(global, r);
        Assert.Equal((PaperKind.Letter, "Letter", ScaleMode.None, false), (r.Paper, r.PaperDisplayName, r.EffectiveScale, r.FitToPage));
        Assert.Equal((PaperKind.A4, "A4", ScaleMode.Fit, true), (global.Paper, global.PaperDisplayName, global.Scale, global.FitToPage));
    }

    [Fact]
    public void PageSequenceAndOutputCount()
    {
        Assert.Equal(new[] { 0, 2, 4 }, PrintPlan.PageSequence(5, null, null, new PrintOptions { PageParity = PageParityMode.Odd }));
        Assert.Equal(new[] { 1, 3 }, PrintPlan.PageSequence(5, null, null, new PrintOptions { PageParity = PageParityMode.Even }));
        var booklet = new PrintOptions { Booklet = true };
        // For 8 pages, booklet order pairs 8 with 1, 2 with 7, 4 with 5 and 6 with 3, giving 4
        // output pages.
        Assert.Equal(new[] { 7, 0, 1, 6, 3, 4, 5, 2 }, PrintPlan.PageSequence(8, null, null, booklet));
        // The out-of-range "99" falls back to every page. A per-file range of "2" wins over the
        // "3" that is passed in.
        Assert.Equal(new[] { 0, 1, 2 }, PrintPlan.PageSequence(3, "99", null, new PrintOptions()));
        Assert.Equal(new[] { 1 }, PrintPlan.PageSequence(3, "3", new PerFileOverride { PageRange = "2" }, new PrintOptions()));
        Assert.Equal(4, PrintPlan.OutputPageCount(8, booklet));
        // 10 pages at 9 per sheet round up to 2.
        Assert.Equal(2, PrintPlan.OutputPageCount(10, new PrintOptions { PagesPerSheet = 9 }));
    }
}
