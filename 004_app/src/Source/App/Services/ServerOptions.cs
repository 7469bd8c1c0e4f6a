namespace DralaDor.App.Services;

public sealed class AccountOptions
{
    public string BaseUrl { get; set; } = "https://accounts.example/api/v1";
    public int SyncIntervalMinutes { get; set; } = 5;

    public static AccountOptions Load() => AppSettings.Section<AccountOptions>("Account");
}
