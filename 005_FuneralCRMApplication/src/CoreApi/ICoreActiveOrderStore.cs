namespace FuneralCRM.Application.CoreApi;

/// <summary>The order currently marked active on this device.</summary>
public interface ICoreActiveOrderStore
{
    /// <summary>
    /// Returns the id of the order marked active on this device.
    /// </summary>
    string ActiveId();
    void SetActive(string id);
}
