/*
 * Reads the XAML dictionaries from the source tree as plain XML and checks two things: the theme
 * pair define identical key sets, and so do the language pair. It also checks that every s. key
 * referenced in source exists in zh-CN.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace BatchPrintCN.Tests;

// The theme and language dictionaries are read from the source tree as XML (WPF does not run here).
public class ResourceDictionaryTests
{
    static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    /// <summary>
    /// Climbs from the test output folder to the one holding BatchPrintCN.slnx; if no folder holds
    /// it, d ends null and the member access throws.
    /// </summary>
    static string Src()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !File.Exists(Path.Combine(d.FullName, "BatchPrintCN.slnx"))) d = d.Parent;
        return Path.Combine(d!.FullName, "src");
    }

    /// <summary>
    /// Only keys of the root's direct children are read; a missing x:Key casts to null and is
    /// dropped, and sorting lets the two files list keys in different orders.
    /// </summary>
    static string[] Keys(string rel) =>
        XDocument.Load(Path.Combine(Src(), rel)).Root!.Elements()
            .Select(e => (string)e.Attribute(X + "Key")).Where(k => k != null).OrderBy(k => k).ToArray();

    [Fact]
    public void ThemesAndLanguagesPairUp()
    {
        Assert.Equal(Keys("Themes/LightTheme.xaml"), Keys("Themes/DarkTheme.xaml"));
        Assert.Equal(Keys("Localization/zh-CN.xaml"), Keys("Localization/en-US.xaml"));
    }

    [Fact]
    public void EveryUsedKeyIsDefinedAndRetiredKeysAreGone()
    {
        // Keys that must not exist, and the bare prefixes the self-tests compare against.
        string[] absent = { "s.ColSize", "s.SettingsLogDesc", "s.SettingsDataDirDesc", "s.HistoryLimitUnlimited", "s.Monitor", "s.NavMonitor", "s.Pv", "s.Status" };
        var zh = Keys("Localization/zh-CN.xaml");
        var used = Directory.EnumerateFiles(Src(), "*.*", SearchOption.AllDirectories)
            .Where(f => (f.EndsWith(".cs") || f.EndsWith(".xaml")) && !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"(?:""|Resource )(s\.[A-Za-z0-9_]+)").Select(m => m.Groups[1].Value))
            .Distinct().Except(absent);
        Assert.Empty(used.Except(zh));
        Assert.DoesNotContain(zh, k => absent.Take(6).Contains(k) || k.StartsWith("s.Monitor"));
    }
}
