/*
 * Keeps the account TokenSet as JSON in a Windows PasswordVault credential, with an in-memory
 * copy. The vault is read at most once per instance. Save and Clear update the cache before
 * touching the vault, so a vault failure still leaves the in-memory state correct until restart.
 */
using System.Text.Json;
using Windows.Security.Credentials;
using DralaDor.Api.Account;

namespace DralaDor.App.Services;

/// <summary>token 存储：Windows 密码保险库（按用户隔离，凭据由系统加密保护）。</summary>
public sealed class PasswordVaultTokenStore : ITokenStore
{
    private const string Resource = "NorviRio.Account";
    private const string UserName = "session";

    private readonly PasswordVault _vault = new();
    private TokenSet? _cache;
    private bool _loaded;

    public TokenSet? Load()
    {
        if (_loaded) return _cache;      // 只读一次保险库，之后用内存缓存
        _loaded = true;
        try
        {
            var credential = _vault.Retrieve(Resource, UserName);
            credential.RetrievePassword();     // 取回密码，否则 Password 为空
            _cache = JsonSerializer.Deserialize<TokenSet>(credential.Password);
        }
        catch
        {
            // Any retrieval or JSON failure leaves the store empty, and because _loaded is already
            // set it is not retried.
            _cache = null;       // 没存过 / 系统不支持 / 保险库关闭
        }
        return _cache;
    }

    public void Save(TokenSet tokens)
    {
        _cache = tokens;
        _loaded = true;
        try
        {
            _vault.Add(new PasswordCredential(Resource, UserName, JsonSerializer.Serialize(tokens)));
        }
        catch
        {
            // 保险库关闭/不可用 → 本次会话内存里的 token 继续工作，只是重启后要重新登录
        }
    }

    public void Clear()
    {
        _cache = null;
        _loaded = true;     // 保持“清过”态：否则下次 Load 会把已删的凭据读回来
        try
        {
            // Removes every credential under this resource, not only the one with the session user
            // name.
            foreach (var c in _vault.FindAllByResource(Resource))
                _vault.Remove(c);
        }
        catch { /* 没有记录等情况，退出本来就该成功 */ }
    }
}
