/*
 * Exercises the SQLite store against the real data folder: templates are saved, loaded, counted
 * and deleted, and history is inserted and queried. The constructor runs before each test so that
 * the folder and database exist. GUID-based names keep these rows apart from data left by earlier
 * runs.
 */
using Microsoft.Data.Sqlite;
using System.Drawing.Printing;
using Xunit;

namespace BatchPrintCN.Tests;

[Collection("AppFolder")]
public class SqliteStoreTests
{
    public SqliteStoreTests() { AppPaths.Init(); SqliteStore.EnsureDb(); }

    [Fact]
    public void TemplatesRoundTripCountEmptyAndDelete()
    {
        string name = "t-" + Guid.NewGuid().ToString("N"), empty = name + "-empty";
        var saved = new PrintOptions
        {
            Duplex = DuplexMode.ShortEdge, Color = ColorMode.BlackWhite, Orientation = OrientationMode.Landscape,
            Paper = PaperKind.Legal, PaperDisplayName = "Legal", FitToPage = false, Scale = ScaleMode.Custom,
            ScalePercent = 150, PagesPerSheet = 9, Booklet = true, PageParity = PageParityMode.Odd,
            PaperSourceName = "手动送纸", PrintoutDirectory = "out",
        };
        SqliteStore.SaveTemplate(name, saved);
        using (var conn = new SqliteConnection("Data Source=" + Path.Combine(AppPaths.DataDir, "history.db")))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // A row whose options are an empty JSON object, written directly rather than through
            // SaveTemplate, must load with null options and count as empty.
            cmd.CommandText = "INSERT INTO print_templates(name, options_json, created_at) VALUES($n,'{}','2000-01-01 00:00:00')";
            cmd.Parameters.AddWithValue("$n", empty);
            cmd.ExecuteNonQuery();
        }
        var list = SqliteStore.LoadTemplates();
        var got = list.Single(t => t.name == name).opt;
        // Compares every public field by reflection, so a field added to PrintOptions is covered
        // without editing the test.
        foreach (var f in typeof(PrintOptions).GetFields()) Assert.Equal(f.GetValue(saved), f.GetValue(got));
        Assert.Null(list.Single(t => t.name == empty).opt);
        // The count is at least one, because empty rows from other runs may also exist.
        Assert.True(SqliteStore.EmptyTemplateCount >= 1);
        SqliteStore.DeleteTemplate(name);
        SqliteStore.DeleteTemplate(empty);
        Assert.DoesNotContain(SqliteStore.LoadTemplates(), t => t.name == name || t.name == empty);
    }

    [Fact]
    public void HistoryNewestFirstFilteredLimitedAndPrintersDistinct()
    {
        string p1 = "P1-" + Guid.NewGuid().ToString("N"), p2 = "P2-" + Guid.NewGuid().ToString("N");
        foreach (var (n, p) in new[] { ("a", p1), ("b", p2), ("c", p1), ("d", p1) })
            SqliteStore.InsertHistory(new PrintRecord { Name = n, Printer = p, Copies = 1, Success = true, Time = DateTime.Now });
        // Of p1's rows a, c and d, filter "all" with a limit of 2 expects d then c, newest first.
        Assert.Equal(new[] { "d", "c" }, SqliteStore.QueryHistory(p1, "all", 2).Select(r => r.Name));
        var printers = SqliteStore.QueryPrinters();
        // Assert.Single with an item requires exactly one match, so p1, inserted three times, must
        // appear once.
        Assert.Single(printers, p1);
        Assert.Single(printers, p2);
    }
}
