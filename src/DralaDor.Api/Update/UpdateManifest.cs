/*
 * Turns version-manifest JSON into an UpdateInfo, which then decides whether the running version
 * should update or must update. The parser matches property names after lowercasing them and
 * removing underscores and dashes. It looks for a Windows block in the root or under a platforms
 * object, and reads most fields from that block before falling back to the root. Malformed JSON, a
 * missing version or download URL, or an unusable URL raises UpdateException. Optional fields that
 * are missing or invalid become null or defaults.
 */
using System.Text.Json;

namespace DralaDor.Api.Update;

/// <summary>
/// 版本清单解析结果。
/// 平台键内嵌：platform → os(windows/win/…)，历史 win 命名好几种，键名统一小写去分隔符后匹配。
/// </summary>
public sealed class UpdateInfo
{
    /// <summary>展示版本，如「0.2.9」。没填时由版本码反算。</summary>
    public string LatestVersion { get; init; } = "";
    public string ReleaseNotes { get; init; } = "";
    /// <summary>低于该版本强制更新（显示版本串）。</summary>
    public string? MinSupportedVersion { get; init; }
    /// <summary>版本码，0.2.9 -> 209。</summary>
    public long? VersionCode { get; init; }
    /// <summary>最低版本码，比展示串精确，优先用做强制更新。</summary>
    public long? MinSupportedCode { get; init; }
    /// <summary>
    /// After parsing this is absolute, with an http, https or file scheme.
    /// </summary>
    public Uri? DownloadUrl { get; init; }
    /// <summary>
    /// Lowercase 64-character hex, or null when the value is absent or malformed.
    /// </summary>
    public string? Sha256 { get; init; }
    /// <summary>
    /// A positive byte count, or null.
    /// </summary>
    public long? Size { get; init; }
    /// <summary>更新 + force，该版本是重大更新也强制。</summary>
    public bool ForceFlag { get; init; }

    /// <summary>远端版本是否高于当前。优先比版本码，没有码就回退串比较。</summary>
    public bool IsUpdateFor(string current)
    {
        // Codes are used only when both sides have one. For example, code 209 against "0.2.8"
        // (208) is an update. Otherwise the display strings are compared.
        if (VersionCode is { } code && AppVersion.ToCode(current) is { } cur) return cur < code;
        return AppVersion.IsNewer(LatestVersion, current);
    }

    /// <summary>当前版本是否应强制更新：低于「最低支持」，或合了强制更新的重大版本。</summary>
    public bool IsForcedFor(string current)
    {
        // The minimum code is used when it and the current version's code both exist. Otherwise
        // the minimum display string is compared, and with neither value this check is false.
        var viaMin = MinSupportedCode is { } min && AppVersion.ToCode(current) is { } cur
            ? cur < min
            : MinSupportedVersion is { } m && AppVersion.Compare(current, m) < 0;
        // The force flag forces an update only when this manifest really is newer than the current
        // version.
        return viaMin || (ForceFlag && IsUpdateFor(current));
    }
}

/// <summary>拉取或解析失败，界面只读 Message。</summary>
public sealed class UpdateException : Exception
{
    public UpdateException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// 清单解析器。不强求 notes 等字段全有；字段名接受多种写法。
/// </summary>
public static class UpdateManifestParser
{
    /// <summary>
    /// These spellings are already normalized and listed in priority order. Get normalizes only
    /// property names, so every key passed to it must already be lowercase with no separators.
    /// </summary>
    static readonly string[] PlatformKeys = ["windows", "win", "win64", "winx64", "windowsx64"];

    public static UpdateInfo Parse(string json, Uri? baseUri = null)
    {
        JsonDocument doc;
        // Trailing commas and comments are accepted. Only a syntax error becomes UpdateException.
        try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
        catch (JsonException e) { throw new UpdateException("版本信息格式错误", e); }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new UpdateException("版本信息格式错误", null);
            // Without a Windows block, the root serves as the platform block, so flat manifests
            // work.
            var platform = FindPlatform(root) ?? root;

            // 版本：先读平台区再读根的 version_name/latest_version，无效时由 version_code 反算
            var code = Num(platform, "versioncode");
            var ver = Str(platform, "versionname", "latestversion", "version", "latest")
                      ?? Str(root, "versionname", "latestversion", "version", "latest");
            // For example, if no usable version text is present and version_code is 209, the
            // version becomes "0.2.9".
            if (string.IsNullOrWhiteSpace(ver) || !AppVersion.TryParse(ver, out _))
                if (code is { } c) ver = AppVersion.FromCode(c);
            var url = Str(platform, "downloadurl", "url", "download", "installerurl")
                      ?? Str(root, "downloadurl", "url", "download", "installerurl");
            // This check runs after the fallback, so a manifest with neither a parsable version
            // nor a positive code fails here.
            if (string.IsNullOrWhiteSpace(ver) || !AppVersion.TryParse(ver, out _))
                throw new UpdateException("版本信息缺少有效的 latest_version", null);
            if (string.IsNullOrWhiteSpace(url)) throw new UpdateException("版本信息缺少 download_url", null);
            Uri? parsed = null;
            // A relative URL is resolved against baseUri when one is given, so "setup.exe" against
            // ".../api/v1/app-version.json" gives ".../api/v1/setup.exe".
            if (Uri.TryCreate(url, UriKind.Absolute, out var abs)) parsed = abs;
            else if (baseUri is not null && Uri.TryCreate(baseUri, url, out var rel)) parsed = rel;
            if (parsed is null || (parsed.Scheme != "https" && parsed.Scheme != "http" && parsed.Scheme != "file"))
                throw new UpdateException("download_url 无效", null);

            // sha256 容忍前缀与大写，仅接受 64 位十六进制，无效即当不提供
            var sha = Str(platform, "sha256", "hash", "checksum", "sha256sum")
                      ?? Str(root, "sha256", "hash", "checksum");
            if (sha is not null)
            {
                sha = sha.Trim();
                if (sha.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)) sha = sha[7..];
                sha = sha.ToLowerInvariant();
                if (sha.Length != 64 || !sha.All(Uri.IsHexDigit)) sha = null;
            }

            // min_supported_version written as a JSON number becomes the code; written as a string
            // it becomes the display version, and otherwise the other minimum aliases are tried.
            // Size accepts only positive values, notes default to an empty string, and force is
            // read only from the platform block.
            return new UpdateInfo
            {
                LatestVersion = ver.Trim(),
                VersionCode = code,
                MinSupportedCode = Get(platform, "minsupportedversion") is { } mv && mv.ValueKind == JsonValueKind.Number && mv.TryGetInt64(out var mc) ? mc : null,
                MinSupportedVersion = NullIfBlank((Get(platform, "minsupportedversion") is { } mv2 && mv2.ValueKind == JsonValueKind.String ? mv2.GetString() : null)
                    ?? Str(platform, "minsupportedversionname", "minversion", "minimumversion", "minimumsupportedversion")
                    ?? Str(root, "minsupportedversion", "minversion", "minimumversion")),
                DownloadUrl = parsed,
                Sha256 = sha,
                Size = Num(platform, "size", "sizebytes", "filesize", "length") ?? Num(root, "size", "sizebytes", "filesize"),
                ReleaseNotes = Notes(platform) ?? Notes(root) ?? "",
                // 可选 force：置 true 后旧版必须升级
                ForceFlag = Bool(platform, "force", "mandatory", "forceupdate") ?? false,
            };
        }
    }

    /// <summary>key 归一，接受大小写与 _-，统一成小写无分隔符，不依赖各站的命名约定。</summary>
    private static string Norm(string k) => k.Replace("_", "").Replace("-", "").ToLowerInvariant();

    /// <summary>键名无关的读取：接受任意站的 snake_case / camelCase / 大小写变体，按归一键匹配。</summary>
    private static JsonElement? Get(JsonElement o, params string[] keys)
    {
        // A non-object, including a missing block, gives null.
        if (o.ValueKind != JsonValueKind.Object) return null;
        // Keys are tried in the order given, so an earlier alias wins regardless of property
        // order. Properties holding JSON null are skipped, so the search falls through to the next
        // alias.
        foreach (var k in keys)
            foreach (var p in o.EnumerateObject())
                if (Norm(p.Name) == k && p.Value.ValueKind != JsonValueKind.Null) return p.Value;
        return null;
    }

    /// <summary>定位平台区：平台键在根区各站写法不一，再套一层 platforms 桶亦可。只认当前平台（Windows），Mac/Linux/Android 写在各自平台键里，本端忽略。</summary>
    private static JsonElement? FindPlatform(JsonElement root)
    {
        // A block counts only if it is an object; a string or array under a Windows key is
        // ignored.
        if (Get(root, PlatformKeys) is { ValueKind: JsonValueKind.Object } direct) return direct;
        if (Get(root, "platforms") is { ValueKind: JsonValueKind.Object } bucket
            && Get(bucket, PlatformKeys) is { ValueKind: JsonValueKind.Object } nested) return nested;
        return null;
    }

    /// <summary>
    /// Numbers are returned as raw text, so a version written as 1.2 reads as "1.2".
    /// </summary>
    private static string? Str(JsonElement o, params string[] keys)
        => Get(o, keys) is { } v ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            _ => null,
        } : null;

    /// <summary>
    /// Zero, negative values and unparseable strings become null, the same as a missing key.
    /// </summary>
    private static long? Num(JsonElement o, params string[] keys)
        => Get(o, keys) is { } v ? v.ValueKind switch
        {
            JsonValueKind.String when long.TryParse(v.GetString(), out var s) && s > 0 => s,
            JsonValueKind.Number when v.TryGetInt64(out var n) && n > 0 => n,
            _ => (long?)null,
        } : null;

    /// <summary>
    /// Strings such as "true" or "False" are accepted; any other value gives null.
    /// </summary>
    private static bool? Bool(JsonElement o, params string[] keys)
        => Get(o, keys) is { } v ? v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(v.GetString(), out var b) ? b : (bool?)null,
            _ => (bool?)null,
        } : null;

    /// <summary>字符串 / 字符串数组 / i18n 对象（zh/en）。</summary>
    private static string? Notes(JsonElement o)
    {
        if (Get(o, "notes", "releasenotes", "changelog", "description") is not { } v) return null;
        switch (v.ValueKind)
        {
            case JsonValueKind.String: return v.GetString();
            // Each string item becomes a bullet line, so ["a","b"] gives "• a\n• b". Non-string
            // items are dropped.
            case JsonValueKind.Array:
                return string.Join("\n", v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => "• " + x.GetString()));
            case JsonValueKind.Object:
                // Chinese keys are tried first, then English, then default. If none match, the
                // first string value in the object is used.
                foreach (var key in new[] { "zh", "zhcn", "zhhans", "cn", "en", "default" })
                    if (Get(v, key) is { ValueKind: JsonValueKind.String } s) return s.GetString();
                if (v.EnumerateObject().Select(p => p.Value).FirstOrDefault(x => x.ValueKind == JsonValueKind.String) is { ValueKind: JsonValueKind.String } f) return f.GetString();
                return null;
            default: return null;
        }
    }

    /// <summary>空白最低版本当作「没写」。</summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
