/*
 * Decides whether an automatic update check is due, using a stored timestamp string and the
 * current time supplied by the caller. It also formats the timestamp to store.
 */
using System.Globalization;

namespace DralaDor.Api.Update;

/// <summary>
/// 自动检查节流：两次检查相隔至少 <see cref="Interval"/>。
/// 纯函数，时间由调用方传入、持久化由调用方负责，核心侧免依赖存储 / 时钟。
/// </summary>
public static class UpdateThrottle
{
    /// <summary>记录上次检查时间的元表键。</summary>
    public const string MetaKey = "update_last_check_utc";

    public static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    /// <summary>是否该自动发起检查。没记过 / 记录畸形 / 是未来时间 / 到期，均放行。</summary>
    public static bool ShouldCheck(string? lastCheckRaw, DateTimeOffset now)
    {
        // Timestamps without an offset are read as UTC. Null or unparseable text allows a check.
        if (!DateTimeOffset.TryParse(lastCheckRaw, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var last))
        {
            return true;
        }
        // A stored time up to five minutes in the future counts as recent and blocks the check.
        if (last > now + TimeSpan.FromMinutes(5))
        {
            return true; // 时钟被拨慢时别永久锁死自动检查
        }
        // For example, with the last check at 10:00 and now at 09:59 the next day, 23h59m have
        // passed, so no check runs.
        return now - last >= Interval;
    }

    /// <summary>记录时戳的写入格式（UTC 往返格式）。</summary>
    public static string Format(DateTimeOffset now)
        => now.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
}
