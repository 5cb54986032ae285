/*
 * Checks the history list's rules. A search term matches a row's name or its folder, a null folder
 * is allowed, and an empty term matches every row.
 */
using System.Linq;
using Xunit;

namespace BatchPrintCN.Tests;

public class HistoryRulesTests
{
    [Fact]
    public void SearchMatchesNameOrFolder()
    {
        var rows = new[]
        {
            new SqliteStore.HistoryRow { Name = "季度报告.docx", Folder = @"C:\docs\2026" },
            new SqliteStore.HistoryRow { Name = "预算表.xlsx", Folder = @"C:\docs\财务" },
            new SqliteStore.HistoryRow { Name = "会议纪要.pdf", Folder = null },
        };
        Assert.Equal(1, rows.Count(r => HistoryRules.SearchMatch(r, "报告")));
        Assert.Equal(1, rows.Count(r => HistoryRules.SearchMatch(r, "财务")));
        Assert.Equal(3, rows.Count(r => HistoryRules.SearchMatch(r, "")));
    }

    [Fact]
    public void LimitRowsPerSettingAndUnknownFallsBackTo200()
    {
        var limits = new[] { HistoryLimit.R200, HistoryLimit.R100, HistoryLimit.TenDays, HistoryLimit.Hidden, (HistoryLimit)99 };
        // R200 and R100 give those row counts, TenDays gives -1 and Hidden gives 0. The undefined
        // value 99 falls back to 200.
        Assert.Equal(new[] { 200, 100, -1, 0, 200 }, limits.Select(HistoryRules.LimitRows));
    }
}
