/*
 * Holds the app's user settings in static fields and persists them as one JSON file at
 * AppPaths.SettingsPath. Load fills the fields from that file. Each Set method returns early on an
 * unchanged value; otherwise it updates the field and rewrites the whole file through Save. For
 * theme, language, report switch and last printer it then raises the matching event so open views
 * can follow. Enum values are stored as lowercase string keys and parsed back leniently, so
 * unknown or damaged entries fall back to defaults. Language has no stored default: until one is
 * chosen it follows the current UI culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace BatchPrintCN;

// 设置持久化：主题 / 语言 / 报告开关 / 历史条数 / 上次打印机 / 关闭行为
public static class SettingsService
{
    public static AppTheme    Theme           => _theme;

    /// <summary>有效语言：已保存的优先，否则按界面文化推断。</summary>
    internal static AppLanguage ResolveEffective(AppLanguage? saved, string uiCultureTwoLetterIso)
        => saved is { } s ? s : FromCulture(uiCultureTwoLetterIso);

    /// <summary>界面文化 zh → 中文，其余 → 英文。</summary>
    internal static AppLanguage FromCulture(string twoLetterIso)
        => string.Equals((twoLetterIso ?? "").Trim(), "zh", StringComparison.OrdinalIgnoreCase)
            ? AppLanguage.ZhCN : AppLanguage.EnUS;

    /// <summary>解析已保存的语言；无法识别（脏值 / 未保存）返回 null，由 <see cref="ResolveEffective"/> 兜底。</summary>
    internal static AppLanguage? ParseSavedLanguage(string? saved)
    {
        // Prefix match after trimming and lowercasing: "zh-CN" and "ZH" give ZhCN, "en-US" gives
        // EnUS, and "fr" or an empty string give null.
        var s = (saved ?? "").Trim().ToLowerInvariant();
        if (s.StartsWith("zh", StringComparison.Ordinal)) return AppLanguage.ZhCN;
        if (s.StartsWith("en", StringComparison.Ordinal)) return AppLanguage.EnUS;
        return null;
    }
    /// <summary>
    /// Null means no explicit choice; Save writes it as null, so the culture fallback survives a
    /// restart.
    /// </summary>
    private static AppLanguage? _language = null;

    /// <summary>
    /// Resolved on every read, so while nothing is saved it tracks the current UI culture.
    /// </summary>
    public static AppLanguage Language => ResolveEffective(_language, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
    public static ConverterEngine ConverterEngine => _engine;
    public static bool PrintReport => _printReport;

    public static event Action? ThemeChanged;
    public static event Action? LanguageChanged;
    public static event Action? ReportSettingsChanged;
    public static event Action? LastPrinterChanged;

    public static HistoryLimit HistoryLimit => _historyLimit;
    public static string ReportDirectory => FileLogger.LogDirectory;

    /// <summary>
    /// Guards only the directory creation and file write inside Save.
    /// </summary>
    private static readonly object Sync             = new();
    private static AppTheme    _theme           = AppTheme.Light;
    private static bool        _printReport     = false;
    private static HistoryLimit _historyLimit    = HistoryLimit.R200;
    private static CloseBehavior _closeBehavior = CloseBehavior.Ask;
    private static string?     _lastPrinter;
    private static readonly ConverterEngine _engine = ConverterEngine.Auto;

    public static CloseBehavior CloseBehavior => _closeBehavior;

    public static void SetCloseBehavior(CloseBehavior b)
    {
        // Unlike the other setters this raises no event; SettingsPage re-reads the value through
        // RefreshCloseBox whenever the page becomes visible.
        if (_closeBehavior == b) return;
        _closeBehavior = b;
        Save();
    }

    internal static CloseBehavior ParseCloseBehavior(string? saved)
    {
        // Only the keys "minimize" and "exit" are recognised, ignoring case and surrounding
        // spaces; anything else, including null, gives Ask.
        var s = (saved ?? "").Trim().ToLowerInvariant();
        if (s == "minimize") return CloseBehavior.Minimize;
        if (s == "exit") return CloseBehavior.Exit;
        return CloseBehavior.Ask;
    }

    /// <summary>
    /// Produces the keys that ParseCloseBehavior reads back.
    /// </summary>
    internal static string CloseBehaviorToKey(CloseBehavior b) =>
        b switch { CloseBehavior.Exit => "exit", CloseBehavior.Minimize => "minimize", _ => "ask" };

    // 上次选的打印机
    public static string? LastPrinter => _lastPrinter;

    public static bool KeepConvertedPdf => false;
    public static string PrintoutDirectory => DefaultPrintoutDirectory;
    public static string ConvertOutputDirectory => DefaultPrintoutDirectory;
    public static string DefaultPrintoutDirectory => AppPaths.PrintoutDir;

    /// <summary>
    /// Shape of the settings file; with System.Text.Json defaults, the property names become the
    /// JSON keys.
    /// </summary>
    private sealed class Persist
    {
        public string? Theme        { get; set; }
        public string? Language     { get; set; }
        public bool    PrintReport  { get; set; }
        public string? HistoryLimit { get; set; }
        public string? LastPrinter  { get; set; }
        public string? CloseBehavior { get; set; }
    }

    private static string SettingsPath => AppPaths.SettingsPath;

    /// <summary>
    /// A missing file or a null deserialization leaves every field at its default. No change events
    /// are raised, so anything read before this call sees the defaults.
    /// </summary>
    public static void Load()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return;
            var p = JsonSerializer.Deserialize<Persist>(File.ReadAllText(SettingsPath));
            if (p is null) return;

            // Only "dark" changes the theme; any other value keeps the current one.
            if (string.Equals(p.Theme, "dark", StringComparison.OrdinalIgnoreCase))
                _theme = AppTheme.Dark;
            _language     = ParseSavedLanguage(p.Language);
            _printReport  = p.PrintReport;
            _historyLimit = ParseHistoryLimit(p.HistoryLimit);
            // Blank names are stored as null and others are trimmed, matching SetLastPrinter.
            _lastPrinter  = string.IsNullOrWhiteSpace(p.LastPrinter) ? null : p.LastPrinter!.Trim();
            _closeBehavior = ParseCloseBehavior(p.CloseBehavior);
        }
        catch { /* 损坏的设置文件：沿用默认值，不影响启动 */ }
    }

    // 历史记录显示条数：无法识别时默认 200。
    private static HistoryLimit ParseHistoryLimit(string? s)
    {
        // Example: "TenDays" gives TenDays because case is ignored, while "300", null or an empty
        // string give R200.
        if (string.Equals(s, "100", StringComparison.OrdinalIgnoreCase)) return HistoryLimit.R100;
        if (string.Equals(s, "tendays", StringComparison.OrdinalIgnoreCase)) return HistoryLimit.TenDays;
        if (string.Equals(s, "hidden", StringComparison.OrdinalIgnoreCase)) return HistoryLimit.Hidden;
        return HistoryLimit.R200;
    }

    public static void Save()
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                // A snapshot of all fields, so every save rewrites the complete file; the history
                // limit uses the same keys that ParseHistoryLimit accepts.
                var p = new Persist {
                    Theme        = _theme == AppTheme.Dark ? "dark" : "light",
                    Language     = _language is null ? null : _language == AppLanguage.EnUS ? "en" : "zh",
                    PrintReport  = _printReport,
                    HistoryLimit = _historyLimit == HistoryLimit.R100 ? "100" : _historyLimit == HistoryLimit.TenDays ? "tendays" : _historyLimit == HistoryLimit.Hidden ? "hidden" : "200",
                    LastPrinter  = _lastPrinter,
                    CloseBehavior = CloseBehaviorToKey(_closeBehavior),
                };
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(p));
            }
        }
        catch { /* 设置写失败：当前进程内仍生效，后续会话使用默认 */ }
    }

    public static void SetTheme(AppTheme theme)
    {
        if (_theme == theme) return;
        _theme = theme;
        // Saving before raising the event means subscribers already find the new value in the
        // property and on disk.
        Save();
        ThemeChanged?.Invoke();
    }

    public static void SetLanguage(AppLanguage lang)
    {
        // With no saved language, the first explicit choice always stores, even when it equals the
        // culture-derived value.
        if (_language == lang) return;
        _language = lang;
        Save();
        LanguageChanged?.Invoke();
    }

    public static void SetPrintReport(bool enabled)
    {
        if (_printReport == enabled) return;
        _printReport = enabled;
        Save();
        ReportSettingsChanged?.Invoke();
    }

    public static void SetHistoryLimit(HistoryLimit limit)
    {
        if (_historyLimit == limit) return;
        _historyLimit = limit;
        Save();
    }

    public static void SetLastPrinter(string? name)
    {
        // Example: "  Office  " is stored as "Office"; null or whitespace clears the value to
        // null.
        var v = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        if (_lastPrinter == v) return;
        _lastPrinter = v;
        Save();
        // Raised synchronously; SettingsPage listens to it to update its printer list.
        LastPrinterChanged?.Invoke();
    }
}
