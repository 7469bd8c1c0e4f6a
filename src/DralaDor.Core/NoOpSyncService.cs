/*
 * Implements ISyncService without any backend: it reports itself unavailable and signed out,
 * sign-in returns false, and the other calls complete at once.
 */
namespace DralaDor.Core;

/// <summary>云同步空壳：无任何云端依赖，所有操作均为空操作。</summary>
public sealed class NoOpSyncService : ISyncService
{
    public bool IsAvailable => false;
    public bool IsSignedIn => false;
    public string StatusText => "云同步即将推出（无需登录即可使用全部本地功能）";

    public Task<bool> SignInAsync(CancellationToken ct = default) => Task.FromResult(false);
    public Task SignOutAsync() => Task.CompletedTask;
    public Task SyncAsync(CancellationToken ct = default) => Task.CompletedTask;
}
