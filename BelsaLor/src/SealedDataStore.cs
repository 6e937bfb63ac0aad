using System.Text;
using Google.Apis.Json;
using Google.Apis.Util.Store;

namespace BelsaLor;

/// <summary>
/// The Google sign-in token store, sealed at rest by the same key every other credential uses.
/// </summary>
/// <remarks>
/// Tokens are written sealed whenever the key is available and restricted to the owner.
/// A secret that cannot be read comes back as nothing: the service then presents its interactive
/// prompt, which is recovery rather than authority.
/// </remarks>
public sealed class SealedDataStore : IDataStore
{
    private readonly string _folder;

    public SealedDataStore(string folder)
    {
        _folder = folder;
    }

    private string PathFor<T>(string key)
    {
        // One file per value type and key, so the same key stored under two types never collides;
        // the key is used as given in the file name.
        return Path.Combine(_folder, typeof(T).FullName + "-" + key);
    }

    public Task StoreAsync<T>(string key, T value)
    {
        Directory.CreateDirectory(_folder);
        var plain = Encoding.UTF8.GetBytes(NewtonsoftJsonSerializer.Instance.Serialize(value));
        var path = PathFor<T>(key);
        var incoming = path + ".sealing";
        // Written unsealed only when no key is available; reads accept either form, so such a file
        // stays usable once a key exists.
        File.WriteAllBytes(incoming, CredentialProtection.HasKey ? CredentialProtection.Protect(plain) : plain);
        // A rename: the previous token stays valid until the new one has landed in full.
        File.Move(incoming, path, overwrite: true);
        // Applied after the move, since the rename carries the temporary file's permissions rather
        // than the old target's.
        CredentialProtection.RestrictToOwner(path);
        return Task.CompletedTask;
    }

    public Task<T> GetAsync<T>(string key)
    {
        var path = PathFor<T>(key);
        if (!File.Exists(path)) return Task.FromResult(default(T));
        try
        {
            var onDisk = File.ReadAllBytes(path);
            // Only content recognised as sealed is unsealed; anything else is read as plain JSON.
            var plain = Encoding.UTF8.GetString(CredentialProtection.IsSealed(onDisk) ? CredentialProtection.Unprotect(onDisk) : onDisk);
            return Task.FromResult(NewtonsoftJsonSerializer.Instance.Deserialize<T>(plain));
        }
        catch { return Task.FromResult(default(T)); }
    }

    public Task DeleteAsync<T>(string key)
    {
        var path = PathFor<T>(key);
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    public Task ClearAsync()
    {
        // Only files directly in the folder are removed; subfolders and the folder itself are
        // left.
        if (Directory.Exists(_folder))
            foreach (var f in Directory.GetFiles(_folder)) File.Delete(f);
        return Task.CompletedTask;
    }
}
