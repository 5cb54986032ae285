/*
 * Fetches a single update manifest with one GET and decides whether a newer, downloadable version
 * exists. CheckAsync reads the body through FetchOverride when a test sets it, and through the
 * shared HttpClient otherwise. It maps request errors to Failed and treats a structurally
 * unreadable body as up to date with the Unrecognized flag set. Otherwise it asks NewestUsable,
 * which keeps the Parse entries that are active, have a parseable version and an allowed download
 * host, and are newer than the current version. OpenDownload checks the host again before handing
 * the URL to the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace BatchPrintCN;

/// <summary>
/// 检查更新：只读一个静态清单（只做 GET，不发任何向上报文）。清单里的 url
/// 是下载落点，进程内只做域名校验，正文永不进日志。
///
/// 判定口径：
///   清单能解析 → Found / UpToDate
///   请求失败（超时/网络/4xx/5xx） → Failed
///   清单不能解析（空体/HTML/没有 versions） → UpToDate（Unrecognized）
///   有版本但 URL 非法       → 该条目不参与比较
/// 语言不进请求：清单只有一份。
/// </summary>
public static class UpdateChecker
{
    public const string ApiBase = "https://update-site.example";
    public const string LegacyApiBase = "https://update-api.example";
    public const string ManifestPath = "/updates/manifest.json";
    public const int TimeoutSeconds = 8;

    /// <summary>
    /// 实际读取的站点：默认即 ApiBase；环境变量 BATCHPRINTCN_UPDATE_SITE 可指向别的站点（如 stubs/update-site 的替身站）。
    /// </summary>
    public static string SiteBase =>
        Environment.GetEnvironmentVariable("BATCHPRINTCN_UPDATE_SITE") is { Length: > 0 } site ? site : ApiBase;

    /// <summary>仅供测试替换的拉取钩子（生产路径保持 null）。</summary>
    internal static Func<string, Task<string>>? FetchOverride;

    private static HttpClient? _http;

    /// <summary>
    /// The client is created on first use and reused by every later check. The eight-second timeout
    /// applies to each request.
    /// </summary>
    private static HttpClient Http => _http ??= new HttpClient
    {
        Timeout = TimeoutSpan,
    };

    private static readonly TimeSpan TimeoutSpan = TimeSpan.FromSeconds(TimeoutSeconds);

    /// <summary>
    /// TrimEnd prevents a double slash when the site base ends with a slash, because ManifestPath
    /// already starts with one.
    /// </summary>
    public static string ManifestUrl() => SiteBase.TrimEnd('/') + ManifestPath;

    public sealed class Entry
    {
        public string? Version;
        public string? Date;
        public string? Url;
        public string? Notes;
        public bool Active;
    }

    public enum Outcome { UpToDate, Found, Failed }

    public sealed class Result
    {
        public Outcome Outcome;
        public Entry? Latest;
        public string? Error;
        public FailKind Fail;
        /// <summary>
        /// true = UpToDate 但体结构不可识别（进程内临时标识）。
        /// 对用户仍是「已是最新版」——用户只需知道能不能用；
        /// 清单需要修复的信号仅进日志，正文永不进日志。
        /// </summary>
        public bool Unrecognized;

        /// <summary>
        /// The constructor is private, so results come only from the four factories, which keep
        /// Outcome, Latest, Error and Fail consistent with each other.
        /// </summary>
        private Result(Outcome o, Entry? e, string? err, FailKind k, bool unrec)
        { Outcome = o; Latest = e; Error = err; Fail = k; Unrecognized = unrec; }

        public static Result UpToDate() => new(Outcome.UpToDate, null, null, FailKind.None, false);
        public static Result UpToDateUnrecognized(string detail) =>
            new(Outcome.UpToDate, null, detail, FailKind.None, true);
        public static Result Found(Entry e) => new(Outcome.Found, e, null, FailKind.None, false);
        public static Result Failed(FailKind kind, string err) => new(Outcome.Failed, null, err, kind, false);
    }

    public enum FailKind { None, Timeout, Network }

    /// <summary>
    /// 解析清单。只认 versions 数组里的对象条目；字段缺失/类型不对
    /// 就留空，active 不为真就 Active=false，绝不抛。
    /// </summary>
    public static List<Entry> Parse(string? json)
    {
        var list = new List<Entry>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("versions", out var versions) ||
                versions.ValueKind != JsonValueKind.Array)
                return list;

            foreach (var o in versions.EnumerateArray())
            {
                // Non-object array items are skipped. An object with none of the fields still
                // yields an Entry with null strings and Active false.
                if (o.ValueKind != JsonValueKind.Object) continue;
                var e = new Entry
                {
                    Version = Str(o, "version"),
                    Date = Str(o, "date"),
                    Url = Str(o, "url"),
                    Notes = Str(o, "notes"),
                };
                // Only JSON true or a nonzero integer sets Active. The string "true", false and 0
                // leave it false. A fractional number such as 1.5 makes GetInt32 throw, which ends
                // the loop in the catch below.
                if (o.TryGetProperty("active", out var a))
                    e.Active = a.ValueKind == JsonValueKind.True
                               || (a.ValueKind == JsonValueKind.Number && a.GetInt32() != 0);
                list.Add(e);
            }
        }
        catch (Exception ex)
        {
            // 解析异常绝不带正文进日志（正文可能是网关返回的任意内容）
            FileLogger.Write("UpdateChecker.Parse 失败：" + ex.Message);
        }
        // After an exception, the entries collected before it are still returned.
        return list;
    }

    private static string? Str(JsonElement o, string name)
    {
        // A field that is present but not a string, such as a numeric version 2, reads as null and
        // is later rejected by TryVersion.
        if (!o.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.String) return null;
        return e.GetString();
    }

    /// <summary>
    /// 下载 url 必须是 http/https，且指向本站（含旧站，或其子域）或某个发布服务器（gitee.com 及其
    /// 子域）。
    /// 非本站/非发布域的链接一律拒绝。
    /// </summary>
    public static bool IsAllowedUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        // Only http and https are accepted. Schemes such as file or ftp are rejected.
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return false;
        var host = u.Host.ToLowerInvariant();
        // The suffix match includes a leading dot, so a host that merely ends in the same letters
        // without a dot boundary does not match.
        if (host == "gitee.com" || host.EndsWith(".gitee.com", StringComparison.Ordinal)) return true;
        // SiteBase follows the environment override, so hosts under an overridden site are
        // accepted too.
        return InDomain(host, SiteBase) || InDomain(host, LegacyApiBase);
    }

    private static bool InDomain(string host, string baseUrl)
    {
        // A base URL that does not parse matches no host.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var b)) return false;
        var baseHost = b.Host.ToLowerInvariant();
        return host == baseHost || host.EndsWith("." + baseHost, StringComparison.Ordinal);
    }

    /// <summary>
    /// 清单正文是否"不可识别"：空体、非法 JSON、或没有 versions 数组。
    /// **仅看结构，与字段内容无关**：versions 里哪怕一条都没解出来，也属于
    /// "识别过了但内容无法用"，不算结构损坏。
    /// 只有真的连不成 JSON / 根对象都没有 versions 才是清单本身坏了。
    /// </summary>
    internal static bool MalformedManifest(string? json)
    {
        // The rules follow Parse's early returns, so a body that passes here but has an empty or
        // unusable versions array produces a plain UpToDate, not the Unrecognized one.
        if (string.IsNullOrWhiteSpace(json)) return true;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("versions", out var versions)
                || versions.ValueKind != JsonValueKind.Array;
        }
        catch (JsonException)
        {
            // Only a JsonException counts as malformed. Any other exception propagates to the
            // caller.
            return true;
        }
    }

    internal static FailKind Classify(Exception ex)
    {
        // HttpClient reports its own timeout as a TaskCanceledException, so timeouts land here.
        // Every other exception, including HTTP status errors raised by GetStringAsync, counts as
        // Network.
        if (ex is TaskCanceledException or OperationCanceledException) return FailKind.Timeout;
        return FailKind.Network;
    }

    public static bool TryVersion(string? s, out Version v)
    {
        v = null!;
        if (string.IsNullOrWhiteSpace(s)) return false;
        // " v1.2.3 " becomes "1.2.3" before parsing. Version.TryParse needs two to four numeric
        // parts, so a bare "1" is rejected.
        s = s.Trim().TrimStart('v', 'V');
        return Version.TryParse(s, out v!);
    }

    /// <summary>清单里 Active、能比较且下载地址合法的最高版本；没有则 null。</summary>
    public static Entry? NewestUsable(string? json, Version? current)
    {
        Entry? best = null;
        Version? bestVersion = null;
        foreach (var e in Parse(json))
        {
            if (!e.Active || !TryVersion(e.Version, out var v) || !IsAllowedUrl(e.Url)) continue;
            // When current is null, this filter is skipped and the highest usable entry is
            // returned whatever the installed version is.
            if (current != null && v <= current) continue; // 旧清单不回滚
            // Only a strictly greater version replaces the best, so among equal versions the first
            // entry wins. With current 1.2 and entries 1.1, 1.5 and 1.3, the result is 1.5.
            if (bestVersion == null || v > bestVersion) { best = e; bestVersion = v; }
        }
        return best;
    }

    /// <summary>
    /// 检查更新。current=null 表示版本未知（不做比较）。
    /// 永不抛——请求或解析失败落在 Result.Failed，日志只记异常消息。
    /// </summary>
    public static async Task<Result> CheckAsync(Version? current)
    {
        var url = ManifestUrl();
        string? body;
        try
        {
            // ConfigureAwait(false) means the rest of the method may run on a thread-pool thread,
            // so callers must return to the UI thread before touching controls.
            body = FetchOverride != null
                ? await FetchOverride(url).ConfigureAwait(false)
                : await Http.GetStringAsync(url).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            FileLogger.Write("检查更新请求失败：" + ex.Message);
            return Result.Failed(Classify(ex), ex.Message);
        }

        // 结构不可识别（空体/非法 JSON/没有 versions）：**开发者侧修复信号**，对用户只是"已是最新版"。
        // 判定级别是"解析不出来"，不是"解析出了但字段非法"——后者等同于清单未发布对应版本。
        // 信号只落日志：开发者能看见，用户看不见，内容永不进日志。
        if (MalformedManifest(body))
        {
            FileLogger.Write("检查更新：清单结构无法识别（正文长度 "
                + (body == null ? -1 : body.Length) + "），已按\"已是最新版\"口径处理");
            // The log gets only the body length, while Error carries at most the first 200
            // characters of the body, or a fixed marker when the body is null.
            return Result.UpToDateUnrecognized(
                body == null ? "(空响应)" : body.Substring(0, Math.Min(body.Length, 200)));
        }

        try
        {
            // A well-formed manifest with no usable newer entry gives a plain UpToDate.
            var latest = NewestUsable(body, current);
            return latest == null ? Result.UpToDate() : Result.Found(latest);
        }
        catch (Exception ex)
        {
            FileLogger.Write("检查更新解析失败：" + ex.Message);
            return Result.Failed(Classify(ex), ex.Message);
        }
    }

    /// <summary>
    /// 用系统默认浏览器打开下载页。url 必须过 IsAllowedUrl；无默认浏览器直接失败。
    /// </summary>
    public static bool OpenDownload(Entry e)
    {
        // The URL is checked again here because Entry's fields are public and may have changed
        // since NewestUsable accepted them.
        if (e == null || !IsAllowedUrl(e.Url)) return false;
        try
        {
            // UseShellExecute hands the URL to the operating system, which opens it in the default
            // browser instead of trying to run it as a program.
            Process.Start(new ProcessStartInfo(e.Url!) { UseShellExecute = true });
            FileLogger.Write("检查更新：已打开下载页 " + e.Url);
            return true;
        }
        catch (Exception ex)
        {
            FileLogger.Write("检查更新：打开下载页失败：" + ex.Message);
            return false;
        }
    }
}
