/*
 * Drives UpdateChecker through its fetch hook with canned responses, using 5.0.0 as the current
 * version. The tests check which manifest entry wins and how unparsable bodies and fetch errors
 * are classified.
 */
using System.Net.Http;
using Xunit;

namespace BatchPrintCN.Tests;

[Collection("AppFolder")]
public class UpdateCheckerTests
{
    private static UpdateChecker.Result Check(Func<string, Task<string>> fetch)
    {
        // The hook is static, so it is cleared in finally to keep it from leaking into later
        // checks.
        UpdateChecker.FetchOverride = fetch;
        try { return UpdateChecker.CheckAsync(new Version(5, 0, 0)).GetAwaiter().GetResult(); }
        finally { UpdateChecker.FetchOverride = null; }
    }

    private static UpdateChecker.Result Body(string json) => Check(_ => Task.FromResult(json));

    [Fact]
    public void ManifestOutcomes()
    {
        // Newest usable = active, newer and on an allowed host: 9.0 on a foreign host and inactive 6.0 are passed over.
        var found = Body("""
            {"versions":[
              {"version":"5.1.0","url":"https://update-site.example/dl/5.1.0.zip","active":true},
              {"version":"6.0","url":"https://update-site.example/dl/6.0.zip","active":false},
              {"version":"9.0","url":"https://update-site.example.evil.test/dl.zip","active":true}]}
            """);
        Assert.Equal(UpdateChecker.Outcome.Found, found.Outcome);
        Assert.Equal("5.1.0", found.Latest.Version);

        // 4.9 is older than 5.0.0, so there is no update; the body still parsed, so Unrecognized
        // stays false.
        var none = Body("""{"versions":[{"version":"4.9","url":"https://gitee.com/x","active":true}]}""");
        Assert.Equal(UpdateChecker.Outcome.UpToDate, none.Outcome);
        Assert.False(none.Unrecognized);

        var html = Body("<html>gateway error</html>");
        Assert.Equal(UpdateChecker.Outcome.UpToDate, html.Outcome);
        Assert.True(html.Unrecognized);
    }

    [Fact]
    public void FetchErrorsFail()
    {
        // One delegate throws directly and the other returns a faulted task; each must map to
        // Failed with its own kind.
        var timeout = Check(_ => throw new TaskCanceledException());
        Assert.Equal((UpdateChecker.Outcome.Failed, UpdateChecker.FailKind.Timeout), (timeout.Outcome, timeout.Fail));

        var network = Check(_ => Task.FromException<string>(new HttpRequestException("refused")));
        Assert.Equal((UpdateChecker.Outcome.Failed, UpdateChecker.FailKind.Network), (network.Outcome, network.Fail));
    }
}
