using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace DralaDor.Api.Ceo;

/// <summary>令牌落盘前的加解密。</summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] plain);
    byte[] Unprotect(byte[] cipher);
}

/// <summary>
/// Windows 用的令牌加密：DPAPI
/// ——绑定当前 Windows 用户，不需要用户设置或记住密钥口令。
///
/// 密钥绑定用户账户，换电脑或重装后需要重新填写。
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiProtector : ISecretProtector
{
    /// <summary>
    /// The entropy takes part in the protection. Changing this string makes every saved token
    /// unreadable, and Get then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NorviRio.CeoAdminToken.v1");

    public byte[] Protect(byte[] plain) =>
        ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] cipher) =>
        ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
}

/// <summary>
/// 管理员令牌的加密落盘。
///
/// 令牌只以密文落盘于 ceo_admin_token.bin。文件读不出时当作没有令牌。
/// </summary>
public sealed class AdminTokenStore
{
    private readonly string _path;
    private readonly ISecretProtector _protector;

    public AdminTokenStore(string dataDir, ISecretProtector protector)
    {
        _path = Path.Combine(dataDir, "ceo_admin_token.bin");
        _protector = protector;
    }

    public string FilePath => _path;

    public bool HasToken => Get() != null;

    /// <summary>没有存过、令牌为空或读不出时返回 null。</summary>
    public string? Get()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            // Any failure to read or decrypt counts as no token; whitespace-only content also
            // counts as none.
            var v = Encoding.UTF8.GetString(_protector.Unprotect(File.ReadAllBytes(_path))).Trim();
            return v.Length == 0 ? null : v;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>写入（空或 null 表示清除）。原子写：临时文件成功写完再替换原文件。</summary>
    public void Set(string? token)
    {
        token = (token ?? "").Trim();
        if (token.Length == 0)
        {
            Clear();
            return;
        }
        // Checked after trimming. Inner whitespace or more than 512 characters is rejected, and
        // the old file is left unchanged.
        if (token.Any(char.IsWhiteSpace) || token.Length > 512)
            throw new ArgumentException("令牌格式不正确");

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        File.WriteAllBytes(tmp, _protector.Protect(Encoding.UTF8.GetBytes(token)));
        // The old file is replaced only after the new ciphertext is fully written. A failure
        // before the move leaves at most a stale .tmp.
        File.Move(tmp, _path, overwrite: true);
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }

    /// <summary>打码显示。</summary>
    public static string Mask(string t)
    {
        if (string.IsNullOrEmpty(t)) return "";
        // Up to 8 characters are fully masked. Longer tokens keep the first 4 and last 2 around 6
        // fixed dots, so a 40-character token shows as 12 characters.
        return t.Length <= 8
            ? new string('•', t.Length)
            : $"{t[..4]}{new string('•', 6)}{t[^2..]}";
    }
}
