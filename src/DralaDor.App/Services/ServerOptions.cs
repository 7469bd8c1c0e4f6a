/*
 * Option classes for the account and CEO servers, each loaded from its own appsettings.json
 * section, with initializer values as defaults.
 */
namespace DralaDor.App.Services;

public sealed class AccountOptions
{
    public string BaseUrl { get; set; } = "https://accounts.example/api/v1";
    /// <summary>
    /// AccountService raises values below 1 to one minute.
    /// </summary>
    public int SyncIntervalMinutes { get; set; } = 5;

    public static AccountOptions Load() => AppSettings.Section<AccountOptions>("Account");
}

/// <summary>CEO 两条线路的地址（appsettings.json Ceo 节）；未设置时用 CeoClient 内置地址。</summary>
public sealed class CeoOptions
{
    public string? CnBase { get; set; }
    public string? GlBase { get; set; }

    public static CeoOptions Load() => AppSettings.Section<CeoOptions>("Ceo");
}
