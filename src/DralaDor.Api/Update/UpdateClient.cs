/*
 * Fetches an update manifest and downloads the installer it names. The constructor fixes the list
 * of manifest sources, either a single override or the region-ordered mirrors. GetManifestAsync
 * tries these sources in turn and returns the first one that reads and parses. DownloadAsync takes
 * the resulting UpdateInfo and streams the file into a .part file while hashing it. It renames the
 * file to its final name only once both size and SHA256 match. HashFileAsync produces the same
 * lowercase hex form that is used for the comparison.
 */
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using DralaDor.Core.Models;

namespace DralaDor.Api.Update;

/// <summary>
/// 更新客户端：按线路排好的镜像顺序拉取 manifest，
/// 下载安装包后做大小与 SHA256 校验。
/// </summary>
public sealed class UpdateClient
{
    private readonly HttpClient _http;
    private readonly IReadOnlyList<Uri> _manifestUris;

    /// <param name="manifestOverride">
    /// 调试注入：给了就只读这一个地址（本机 file:// 或 http 都行），
    /// 不走镜像——便于离线验证端到端流程，也方便自部署的人指路。
    /// </param>
    public UpdateClient(HttpClient http, Region preferred, Uri? manifestOverride = null)
    {
        _http = http;
        // An override replaces the mirrors entirely, so there is no fallback when it fails.
        _manifestUris = manifestOverride is not null
            ? [manifestOverride]
            : UpdateEndpoints.Ordered(preferred);
    }

    /// <summary>按线路排好的地址（UI 展示「从哪条线下的」用）。</summary>
    public IReadOnlyList<Uri> ManifestUris => _manifestUris;

    /// <summary>拉取并校验 manifest；按镜像顺序尝试，全挂才报错。</summary>
    public async Task<UpdateInfo> GetManifestAsync(CancellationToken ct = default)
    {
        Exception? last = null;
        foreach (var uri in _manifestUris)
        {
            try
            {
                string json;
                if (uri.IsFile)
                {
                    json = await File.ReadAllTextAsync(uri.LocalPath, ct).ConfigureAwait(false);
                }
                else
                {
                    // 单源 10s 超时：源长时间不通就别让用户干等。
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    cts.CancelAfter(TimeSpan.FromSeconds(10));
                    using var req = new HttpRequestMessage(HttpMethod.Get, uri);
                    req.Headers.CacheControl =
                        new System.Net.Http.Headers.CacheControlHeaderValue
                        { NoCache = true }; // 避免边缘缓存返回旧 manifest
                    using var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                        throw new UpdateException($"服务器返回 {(int)resp.StatusCode}");
                    json = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                }
                return UpdateManifestParser.Parse(json, uri);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                last = ex;
            }
        }
        // A last UpdateException is rethrown as is, keeping its message. Any other failure, or an
        // empty source list, becomes a generic error that wraps it, which may be null.
        throw last as UpdateException ?? new UpdateException("无法连接更新服务器", last);
    }

    /// <summary>
    /// 下载安装包到 <paramref name="dir"/>（边下边算哈希，写到 .part 校验通过再改名）。
    /// 返回最终文件路径。没有 sha256 一律拒绝。
    /// </summary>
    public async Task<string> DownloadAsync(
        UpdateInfo info, string dir, IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // This is checked before any disk work, so a manifest without a hash leaves nothing
        // behind.
        if (info.Sha256 is null)
            throw new UpdateException("版本信息缺少 sha256，已拒绝安装");

        Directory.CreateDirectory(dir);
        var name = Path.GetFileName(info.DownloadUrl.LocalPath);
        // Falls back to a name built from LatestVersion when the URL path ends in a directory or a
        // non-exe file, such as a .zip.
        if (string.IsNullOrWhiteSpace(name) ||
            !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = $"OpenDoremi-Setup-{info.LatestVersion}-x64.exe";

        var final = Path.Combine(dir, name);

        // 本地已有同名且哈希对 → 直接复用
        if (File.Exists(final) && await HashFileAsync(final, ct).ConfigureAwait(false) == info.Sha256)
        {
            progress?.Report(1.0);
            return final;
        }

        // Bytes go to the .part file first, so a partial or rejected download never sits under the
        // final name.
        var part = final + ".part";
        HttpResponseMessage? resp = null;
        try
        {
            // The manifest size takes priority for progress. Otherwise the local file length or
            // Content-Length is used, and the total may stay null.
            long? total = info.Size;
            Stream src;
            if (info.DownloadUrl.IsFile)
            {
                src = File.OpenRead(info.DownloadUrl.LocalPath);
                total ??= src.Length;
            }
            else
            {
                // ResponseHeadersRead lets the body be streamed instead of buffered whole in
                // memory.
                resp = await _http.GetAsync(info.DownloadUrl,
                    HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new UpdateException($"下载失败：服务器返回 {(int)resp.StatusCode}");
                total ??= resp.Content.Headers.ContentLength;
                src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            }

            // resp is null for file sources, and a using block on null is allowed.
            using (resp)
            await using (src)
            await using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write,
                                                  FileShare.None, 64 * 1024, useAsync: true))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buf = new byte[64 * 1024];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    sha.AppendData(buf, 0, n);
                    done += n;
                    // Progress is reported only when the total is known and positive, and it is
                    // capped at 1.0; for example, 70000 bytes against a total of 65536 reports
                    // 1.0.
                    if (total is > 0) progress?.Report(Math.Min(1.0, (double)done / total.Value));
                }

                var actual = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
                // Size is checked before the hash, so a truncated download reports the size
                // mismatch rather than a hash failure.
                if (info.Size is { } expect && expect != done)
                    throw new UpdateException(
                        $"文件大小不符（应为 {expect} 字节，实际 {done} 字节），已拒绝安装");
                // The comparison is exact and case-sensitive against the lowercase digest.
                if (actual != info.Sha256)
                    throw new UpdateException(
                        "SHA256 校验失败，已拒绝安装\n期望：" + info.Sha256 + "\n实际：" + actual);
            }

            // Runs only after both checks pass, and overwrites any stale file that failed the
            // reuse check above.
            File.Move(part, final, overwrite: true);
            progress?.Report(1.0);
            return final;
        }
        catch (Exception ex) when (ex is not UpdateException && !ct.IsCancellationRequested)
        {
            throw new UpdateException("下载失败：" + ex.Message, ex);
        }
        finally
        {
            resp?.Dispose();
            // Runs on every exit. After a successful Move the .part file no longer exists, so in
            // practice this only cleans up failed or cancelled downloads.
            try { if (File.Exists(part)) File.Delete(part); } catch { /* part 清理失败无所谓 */ }
        }
    }

    /// <summary>文件 SHA256（小写 hex）。</summary>
    public static async Task<string> HashFileAsync(string path, CancellationToken ct = default)
    {
        // Used by DownloadAsync to decide whether an existing final file can be reused; its output
        // matches the format of the in-loop digest.
        await using var fs = File.OpenRead(path);
        var bytes = await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
