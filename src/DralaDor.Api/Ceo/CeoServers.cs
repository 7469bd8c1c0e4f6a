/*
 * Identifies the two CEO lines, cn and gl, and provides base URLs, short tags, tag and host
 * parsing, and inference of a line from a URL or an id. ChooseDefault chains these helpers in
 * order: the saved value, then the install hint read as a tag, then the hint read as a host, then
 * the region code. Parsing trims its input and ignores case. Unrecognised input falls back to Cn
 * in TryParse but to null in FromHost and ServerOfId.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using DralaDor.Core.Models;

namespace DralaDor.Api.Ceo;

/// <summary>CEO 服务器线路：cn 中国大陆，gl 海外。</summary>
public enum CeoServer
{
    Cn,
    Gl,
}

/// <summary>CEO 两端点选择。</summary>
public static class CeoServers
{
    public const string CnBase = "https://cn-line.example/api/v1/ceo";
    public const string GlBase = "https://gl-line.example/api/v1/ceo";

    /// <summary>
    /// Every value other than Gl, including an out-of-range cast, maps to "cn"; Other likewise
    /// treats anything but Gl as Cn.
    /// </summary>
    public static string Tag(CeoServer s) => s is CeoServer.Gl ? "gl" : "cn";
    public static CeoServer Other(CeoServer s) => s is CeoServer.Gl ? CeoServer.Cn : CeoServer.Gl;

    public static bool TryParse(string? v, out CeoServer s)
    {
        switch ((v ?? "").Trim().ToLowerInvariant())
        {
            case "cn" or "cn-line.example": s = CeoServer.Cn; return true;
            case "gl" or "gl-line.example": s = CeoServer.Gl; return true;
            // On failure s is still set to Cn, so callers must check the return value rather than
            // s.
            default: s = CeoServer.Cn; return false;
        }
    }

    /// <summary>从宿主或 URL 识别线路（用于安装器写的 BaseUrl 推断）。</summary>
    public static CeoServer? FromHost(string? hostOrUrl)
    {
        if (string.IsNullOrWhiteSpace(hostOrUrl)) return null;
        // Input that does not parse as an absolute URI is treated as a host name itself.
        string host = Uri.TryCreate(hostOrUrl.Trim(), UriKind.Absolute, out var u)
            ? u.Host : hostOrUrl.Trim();
        host = host.ToLowerInvariant();
        // The suffix must include the leading dot, so "api.cn-line.example" matches but
        // "xcn-line.example" does not.
        if (host == "cn-line.example" || host.EndsWith(".cn-line.example")) return CeoServer.Cn;
        if (host == "gl-line.example" || host.EndsWith(".gl-line.example")) return CeoServer.Gl;
        return null;
    }

    /// <summary>
    /// 首次启动落点：① 用户保存过就用保存的；② 否则看安装提示（标签或宿主推断）；
    /// ③ 再否则按系统地区（大陆→cn，其余→gl）。
    /// </summary>
    public static CeoServer ChooseDefault(string? saved, string? installHint, string regionTwoLetter)
    {
        if (TryParse(saved, out var s)) return s;
        if (TryParse(installHint, out s)) return s;
        var byHost = FromHost(installHint);
        if (byHost is { } h) return h;
        return string.Equals(regionTwoLetter, "CN", StringComparison.OrdinalIgnoreCase)
            ? CeoServer.Cn : CeoServer.Gl;
    }

    /// <summary>
    /// 从 id 反推归属线路；带前缀按前缀，裸 hex 归 cn，**无法判定返回 null**。
    /// </summary>
    public static CeoServer? ServerOfId(string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // The prefixed form is two letters, a dash and 32 hex digits, 35 characters in all; "gl-"
        // plus 32 hex gives Gl, while "xx-" plus 32 hex gives null.
        if (id!.Length == 35 && id[2] == '-')
        {
            var rest = id[3..];
            if (CeoClient.IsHex32(rest))
            {
                var p = id[..2];
                return p switch
                {
                    "cn" => CeoServer.Cn,
                    "gl" => CeoServer.Gl,
                    _ => null,
                };
            }
        }
        // When there is no usable prefix, a bare 32-hex id is taken as cn and anything else is
        // null.
        return CeoClient.IsHex32(id) ? CeoServer.Cn : null;
    }
}
