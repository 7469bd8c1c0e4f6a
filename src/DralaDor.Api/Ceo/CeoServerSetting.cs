/*
 * Persists the last chosen server as a single tag string in ceo_server.txt under the data
 * directory. Reading trims the text and treats a missing or unreadable file as null. Saving
 * creates the directory and overwrites the file.
 */
namespace DralaDor.Api.Ceo;

/// <summary>
/// 上次选用的服务器，存于 ceo_server.txt；读坏了当没存过。
/// </summary>
public sealed class CeoServerSetting
{
    private readonly string _path;

    public CeoServerSetting(string dataDir) => _path = Path.Combine(dataDir, "ceo_server.txt");

    /// <summary>上次用的服务器；从未保存或读坏返回 null。</summary>
    public string? Saved
    {
        get
        {
            try { return File.Exists(_path) ? File.ReadAllText(_path).Trim() : null; }
            catch { return null; }
        }
    }

    public void Save(CeoServer s)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, CeoServers.Tag(s));
    }

    public void Reset()
    {
        try { File.Delete(_path); } catch { }
    }
}
