/*
 * Encrypts and decrypts stored credentials by choosing a key from process-wide state. Protect
 * prefers the pilot key, then the KEK, then Windows per-user data protection. Unprotect routes on
 * the "CCSSEAL1" prefix and then on the version byte after it. The pilot key is kept on disk
 * wrapped with the KEK, so SetKey must run before LoadPilotKey or UsePilot, and UsePilot's
 * disposable puts back whatever pilot key was active before the scope.
 */
using System.Security.Cryptography;

namespace BelsaLor;

/// <summary>
/// Seals stored credentials. With a pilot key loaded they are sealed with it (version 2); with only the host's
/// key (KEK) loaded, with that (version 1); with neither, with the user's Windows data protection.
/// A pilot key is kept on disk wrapped by the KEK.
/// </summary>
public static class CredentialProtection
{
    /// <summary>
    /// The host key (KEK). It seals version 1 blobs and wraps the pilot key file, so no pilot key
    /// can be loaded or created while it is null.
    /// </summary>
    private static byte[]? _kek;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    public const byte KeyVersion = 1;
    /// <summary>
    /// The pilot key. Protect uses it ahead of the KEK whenever it is set.
    /// </summary>
    private static byte[]? _dek;
    public const byte PilotKeyVersion = 2;
    public const byte WrapVersion = 1;
    public const string PilotKeyFile = "pilot.key";

    private static readonly byte[] Magic = "CCSSEAL1"u8.ToArray();
    private static readonly byte[] WrapMagic = "CCSWRAP1"u8.ToArray();

    public static bool HasKey => _kek is not null;

    public static bool HasPilotKey => _dek is not null;

    /// <summary>
    /// The key is cloned, so later changes to the caller's array do not alter the key in use.
    /// </summary>
    public static void SetPilotKey(byte[] dek)
    {
        if (dek is null || dek.Length != 32)
            throw new ArgumentException("A pilot key must be exactly 32 bytes (AES-256).");
        _dek = (byte[])dek.Clone();
    }

    public static void ClearPilotKey() => _dek = null;

    /// <summary>Loads the pilot key from <paramref name="home"/>, or makes and saves a new one when <paramref name="create"/> is set.</summary>
    public static bool LoadPilotKey(string home, bool create)
    {
        if (_kek is null)
            throw new InvalidOperationException("A pilot key needs the KEK loaded first (BELSALOR_KEK).");

        var path = Path.Combine(home, PilotKeyFile);
        // An existing file always wins over create. Unwrap throws on a wrong size, a wrong prefix
        // or version, or a failed GCM tag check, so a corrupt file is never silently replaced.
        if (File.Exists(path))
        {
            SetPilotKey(Unwrap(File.ReadAllBytes(path)));
            return true;
        }
        if (!create) return false;

        // A fresh 32-byte key is written wrapped, never in plain form, before it becomes the
        // active key.
        var dek = new byte[32];
        RandomNumberGenerator.Fill(dek);
        AtomicFile.Write(path, Wrap(dek));
        RestrictToOwner(path);
        SetPilotKey(dek);
        return true;
    }

    /// <summary>Overwrites the pilot key file with random bytes before deleting it.</summary>
    public static bool DestroyPilotKey(string home)
    {
        var path = Path.Combine(home, PilotKeyFile);
        if (!File.Exists(path)) return false;

        // 8 + 1 + 12 + 32 + 16 = 69 bytes, the same size as a wrapped key, so the overwrite covers
        // the whole old content.
        var noise = new byte[WrapMagic.Length + 1 + NonceSize + 32 + TagSize];
        RandomNumberGenerator.Fill(noise);
        File.WriteAllBytes(path, noise);
        File.Delete(path);
        // The in-memory key is cleared only when a file existed. A false return leaves any loaded
        // key in place.
        ClearPilotKey();
        return true;
    }

    /// <summary>Loads (or creates) the pilot key for the scope; disposing puts the previous one back.</summary>
    public static IDisposable UsePilot(string home)
    {
        // The previous key is captured first so that nested scopes unwind in order, each Dispose
        // restoring the key that was active before it.
        var previous = _dek;
        LoadPilotKey(home, true);
        return new RestoreKey(previous);
    }

    /// <summary>
    /// The result is true for DPAPI bytes and for version 1 seals, and false only for a version 2
    /// seal. Protect writes version 2 only while a pilot key is loaded.
    /// </summary>
    public static bool NeedsReseal(byte[] raw) =>
        !IsSealed(raw) || raw[Magic.Length] != PilotKeyVersion;

    private static byte[] Wrap(byte[] dek)
    {
        var nonce = new byte[NonceSize];
        RandomNumberGenerator.Fill(nonce);
        var cipher = new byte[dek.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(_kek!, TagSize))
            aes.Encrypt(nonce, dek, cipher, tag, null);

        // The layout is prefix, version, nonce, ciphertext, tag, the same shape SealGcm produces
        // but with its own prefix.
        var result = new byte[WrapMagic.Length + 1 + NonceSize + cipher.Length + TagSize];
        WrapMagic.CopyTo(result, 0);
        result[WrapMagic.Length] = WrapVersion;
        nonce.CopyTo(result, WrapMagic.Length + 1);
        cipher.CopyTo(result, WrapMagic.Length + 1 + NonceSize);
        tag.CopyTo(result, WrapMagic.Length + 1 + NonceSize + cipher.Length);
        return result;
    }

    private static byte[] Unwrap(byte[] raw)
    {
        // Only the exact 69-byte length is accepted, so Unwrap can use fixed offsets below.
        if (raw.Length != WrapMagic.Length + 1 + NonceSize + 32 + TagSize ||
            !raw.AsSpan(0, WrapMagic.Length).SequenceEqual(WrapMagic))
            throw new InvalidOperationException("pilot.key is not a wrapped pilot key.");
        if (raw[WrapMagic.Length] != WrapVersion)
            throw new InvalidOperationException($"pilot.key wrapped with version {raw[WrapMagic.Length]}; this build knows {WrapVersion}.");

        var nonce = raw.AsSpan(WrapMagic.Length + 1, NonceSize).ToArray();
        var cipher = raw.AsSpan(WrapMagic.Length + 1 + NonceSize, 32).ToArray();
        var tag = raw.AsSpan(WrapMagic.Length + 1 + NonceSize + 32, TagSize).ToArray();
        var dek = new byte[32];
        using (var aes = new AesGcm(_kek!, TagSize))
            aes.Decrypt(nonce, cipher, tag, dek, null);
        return dek;
    }

    public static void SetKey(byte[] kek)
    {
        if (kek is null || kek.Length != 32)
            throw new ArgumentException("The KEK must be exactly 32 bytes (AES-256).");
        _kek = (byte[])kek.Clone();
    }

    public static void ClearKey() => _kek = null;

    /// <summary>
    /// Anything longer than 8 + 1 + 12 + 16 = 37 bytes that starts with the prefix counts as
    /// sealed.
    /// </summary>
    public static bool IsSealed(byte[] raw) =>
        raw.Length > Magic.Length + 1 + NonceSize + TagSize &&
        raw.AsSpan(0, Magic.Length).SequenceEqual(Magic);

    /// <summary>
    /// The choice of key fixes the version byte: 2 for the pilot key, 1 for the KEK, and no prefix
    /// at all for DPAPI.
    /// </summary>
    public static byte[] Protect(byte[] plain)
    {
        if (_dek is not null) return SealGcm(plain, _dek, PilotKeyVersion);
        if (_kek is not null) return SealGcm(plain, _kek, KeyVersion);
        return ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
    }

    public static byte[] Unprotect(byte[] stored)
    {
        // Bytes without the sealed prefix are treated as DPAPI output for the current Windows
        // user.
        if (IsSealed(stored)) return OpenGcm(stored);
        return ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser);
    }

    private static byte[] SealGcm(byte[] plain, byte[] key, byte version)
    {
        var nonce = new byte[NonceSize];
        RandomNumberGenerator.Fill(nonce);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(key, TagSize))
            aes.Encrypt(nonce, plain, cipher, tag, null);

        var result = new byte[Magic.Length + 1 + NonceSize + plain.Length + TagSize];
        Magic.CopyTo(result, 0);
        result[Magic.Length] = version;
        nonce.CopyTo(result, Magic.Length + 1);
        cipher.CopyTo(result, Magic.Length + 1 + NonceSize);
        tag.CopyTo(result, Magic.Length + 1 + NonceSize + cipher.Length);
        return result;
    }

    private static byte[] OpenGcm(byte[] raw)
    {
        var version = raw[Magic.Length];
        byte[] key;
        // The version byte, not whichever key happens to be loaded, decides the key. Opening a
        // version 2 blob therefore needs the pilot key even when the KEK is present.
        if (version == KeyVersion)
            key = _kek ?? throw new InvalidOperationException("This file is sealed (CCSSEAL1) but no KEK was provided - is KEYVAULT_URI / BELSALOR_KEK missing from this host?");
        else if (version == PilotKeyVersion)
            key = _dek ?? throw new InvalidOperationException("This file is sealed with a pilot key (version 2) but none is loaded - is pilot.key missing from this pilot's directory?");
        else
            throw new InvalidOperationException($"Sealed with key version {version}; this build knows versions {KeyVersion} and {PilotKeyVersion}.");

        var nonce = raw.AsSpan(Magic.Length + 1, NonceSize).ToArray();
        // For a 42-byte blob, the nonce is bytes 9–20, the ciphertext bytes 21–25 and the tag the
        // last 16 bytes. Decrypt throws if the tag does not match.
        var rest = raw.AsSpan(Magic.Length + 1 + NonceSize);
        var cipher = rest.Slice(0, rest.Length - TagSize).ToArray();
        var tag = rest.Slice(rest.Length - TagSize).ToArray();
        var plain = new byte[cipher.Length];
        using (var aes = new AesGcm(key, TagSize))
            aes.Decrypt(nonce, cipher, tag, plain, null);
        return plain;
    }

    public static void RestrictToOwner(string path)
    {
    }

    private sealed class RestoreKey : IDisposable
    {
        private readonly byte[]? _previous;

        public RestoreKey(byte[]? previous) => _previous = previous;

        /// <summary>
        /// This restores the captured pilot key, including null, and leaves the KEK alone.
        /// </summary>
        public void Dispose() => _dek = _previous;
    }
}
