using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Persistence.CoreApi;

/// <summary>The order marked active on this device, kept as its server id in one small file.</summary>
public sealed class CoreActiveOrderFileStore(string path) : ICoreActiveOrderStore
{
    public string ActiveId() => File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id ? id : null!;

    public void SetActive(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            File.Delete(path);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, id);
    }
}
