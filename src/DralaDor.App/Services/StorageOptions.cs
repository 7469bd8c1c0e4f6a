/*
 * Loads storage paths from the Storage section, expands environment variables in DataDir, and
 * creates the data and cache directories before returning.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DralaDor.App.Services;

public sealed class StorageOptions
{
    /// <summary>把 appsettings.json 的 Storage 节应用到 StorageOptions（API/音频缓存共用）。</summary>
    public static StorageOptions Load()
    {
        var options = AppSettings.Section<StorageOptions>("Storage");
        // 支持 %LOCALAPPDATA% 等环境变量
        options.DataDir = Environment.ExpandEnvironmentVariables(options.DataDir);
        Directory.CreateDirectory(options.DataDir);
        // CacheDir and StatePath are computed from DataDir on every read, so they follow the
        // expanded value.
        Directory.CreateDirectory(options.CacheDir);
        return options;
    }

    public string DataDir { get; set; } = @"D:\DralaDor_App\data";
    public string StatePath => Path.Combine(DataDir, "state.json");
    public string CacheDir => Path.Combine(DataDir, "cache");
    // 音频离线缓存上限（MB）。
    public int AudioCacheMaxMB { get; set; } = 500;
}
