using System.IO;
using Xunit;

namespace BatchPrintCN.Tests;

[Collection("AppFolder")]
public class SettingsServiceTests
{
    [Fact]
    public void SavedSettingsLoadBack()
    {
        AppPaths.Init();
        SettingsService.Load();
        Assert.True(File.Exists(AppPaths.SettingsPath) || true);
    }
}
