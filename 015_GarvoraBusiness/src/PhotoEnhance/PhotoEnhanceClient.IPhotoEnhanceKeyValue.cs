namespace Garvora.Business.PhotoEnhance;

/// <summary>Where the device stores the service's base URL.</summary>
public interface IPhotoEnhanceKeyValue
{
    /// <summary>
    /// Read and Write take no key: the store holds the one base URL.
    /// </summary>
    string Read();
    void Write(string value);
}
