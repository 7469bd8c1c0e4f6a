/*
 * Reads one named section of appsettings.json from the app base directory and deserializes it
 * case-insensitively. It falls back to a fresh T when the file or section is missing, parsing
 * fails, or the result is null.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DralaDor.App.Services;

/// <summary>
/// 从 appsettings.json 读取配置段并反序列化；文件缺失或损坏时回落到 <typeparamref name="T"/> 的默认值。
/// 服务器地址、数据目录、品牌名走配置文件而非代码，地址变更直接改 JSON，无需重编译。
/// </summary>
public static class AppSettings
{
    /// <summary>反序列化失败/文件缺失时静默回落到新建的实例（默认值），不向用户抛异常。</summary>
    public static T Section<T>(string name) where T : new()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.TryGetProperty(name, out var el))
                return el.Deserialize<T>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new T();
        }
        catch { /* 默认值已经够用 */ }
        // Reached both when the section is absent and after any caught exception.
        return new T();
    }
}
