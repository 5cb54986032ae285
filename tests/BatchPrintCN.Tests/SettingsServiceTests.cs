/*
 * Round-trips settings through settings.json and checks the log folder. Each test instance
 * snapshots the file and the in-memory settings when it is constructed. Set pushes all six values
 * and saves, and Dispose restores both, deleting the file if there was none before. Sharing the
 * AppFolder collection makes these tests run one at a time with the other tests that touch the
 * same files.
 */
using System.IO;
using Xunit;

namespace BatchPrintCN.Tests;

// settings.json lives in the test bin folder; every test touching it sits in this collection.
[Collection("AppFolder")]
public class SettingsServiceTests : IDisposable
{
    private readonly string _savedFile = File.Exists(AppPaths.SettingsPath) ? File.ReadAllText(AppPaths.SettingsPath) : null;
    private readonly (AppTheme, AppLanguage, CloseBehavior, HistoryLimit, string, bool) _saved =
        (SettingsService.Theme, SettingsService.Language, SettingsService.CloseBehavior,
         SettingsService.HistoryLimit, SettingsService.LastPrinter, SettingsService.PrintReport);

    private static void Set(AppTheme t, AppLanguage l, CloseBehavior c, HistoryLimit h, string printer, bool report)
    {
        SettingsService.SetTheme(t);
        SettingsService.SetLanguage(l);
        SettingsService.SetCloseBehavior(c);
        SettingsService.SetHistoryLimit(h);
        SettingsService.SetLastPrinter(printer);
        SettingsService.SetPrintReport(report);
        SettingsService.Save();
    }

    public void Dispose()
    {
        var (t, l, c, h, p, r) = _saved;
        Set(t, l, c, h, p, r);
        if (_savedFile == null) File.Delete(AppPaths.SettingsPath);
        else File.WriteAllText(AppPaths.SettingsPath, _savedFile);
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        // The padding around the printer name checks that it loads back trimmed as "Office
        // Printer".
        Set(AppTheme.Dark, AppLanguage.EnUS, CloseBehavior.Exit, HistoryLimit.TenDays, "  Office Printer ", true);
        var written = File.ReadAllText(AppPaths.SettingsPath);
        // Different values overwrite both the in-memory state and the file, so Load can only pass
        // by reading them from the restored text.
        Set(AppTheme.Light, AppLanguage.ZhCN, CloseBehavior.Ask, HistoryLimit.R200, null, false);

        File.WriteAllText(AppPaths.SettingsPath, written);
        SettingsService.Load();

        Assert.Equal(AppTheme.Dark, SettingsService.Theme);
        Assert.Equal(AppLanguage.EnUS, SettingsService.Language);
        Assert.Equal(CloseBehavior.Exit, SettingsService.CloseBehavior);
        Assert.Equal(HistoryLimit.TenDays, SettingsService.HistoryLimit);
        Assert.Equal("Office Printer", SettingsService.LastPrinter);
        Assert.True(SettingsService.PrintReport);
    }

    [Fact]
    public void DamagedFileLeavesDefaults()
    {
        Set(AppTheme.Light, AppLanguage.ZhCN, CloseBehavior.Ask, HistoryLimit.R200, null, false);
        // The JSON is truncated: although it names dark and exit, Load must keep the values set
        // just before.
        File.WriteAllText(AppPaths.SettingsPath, "{\"Theme\":\"dark\",\"CloseBehavior\":\"exit\",\"HistoryLimit\":");
        SettingsService.Load();
        Assert.Equal(AppTheme.Light, SettingsService.Theme);
        Assert.Equal(CloseBehavior.Ask, SettingsService.CloseBehavior);
        Assert.Equal(HistoryLimit.R200, SettingsService.HistoryLimit);
    }

    [Fact]
    public void LoggerCreatesFolderAndReadsBack()
    {
        // Removing the folder first makes Write responsible for creating it; the GUID keeps the
        // line unique, and EndsWith tolerates any prefix on the line read back.
        if (Directory.Exists(FileLogger.LogDirectory)) Directory.Delete(FileLogger.LogDirectory, true);
        var line = "log check " + Guid.NewGuid();
        FileLogger.Write(line);
        Assert.True(Directory.Exists(FileLogger.LogDirectory));
        Assert.EndsWith(line, FileLogger.RecentLines(1));
    }
}
