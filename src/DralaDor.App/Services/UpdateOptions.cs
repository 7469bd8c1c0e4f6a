namespace DralaDor.App.Services;

/// <summary>
/// アップデートの既定設定(appsettings.json の <c>Update</c> セクションから読む)。
/// </summary>
public sealed class UpdateOptions
{
    /// <summary>起動時に自動チェックするか。</summary>
    public bool CheckOnStartup { get; set; } = true;

    /// <summary>
    /// 公開先のマニフェスト URL(未設定なら null)。
    /// </summary>
    public string? ManifestUrl { get; set; }

    /// <summary>
    /// The "Update" key must match the section name used in appsettings.json.
    /// </summary>
    public static UpdateOptions Load() => AppSettings.Section<UpdateOptions>("Update");
}
