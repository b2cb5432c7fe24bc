using System.Security.Cryptography;
using System.Text.Json;

namespace Pelravia;

/// <summary>
/// The backup's key, made from its password, stored encrypted for the Windows account that saved it
/// and readable nowhere else, so the backup reopens without asking again. The key only comes back
/// for the same backup folder it was saved for, so pointing the app at a different one still asks.
/// </summary>
static class BackupKey
{
    private const string KeyFile = "backup-key.bin";
    private static readonly byte[] Entropy = "SMSBridge backup key"u8.ToArray();

    private sealed record Saved(string Backup, string Key);

    /// <summary>The saved key, or null when nothing is saved or the backup is a different one.</summary>
    public static byte[]? Load(string backup)
    {
        try
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(AppData.Dir, KeyFile)),
                                                Entropy, DataProtectionScope.CurrentUser);
            var s = JsonSerializer.Deserialize<Saved>(bytes);
            return s is not null && s.Backup == Path.GetFileName(backup) ? Convert.FromBase64String(s.Key) : null;
        }
        catch (Exception) { return null; }
    }

    public static void Save(string backup, byte[] key)
    {
        Directory.CreateDirectory(AppData.Dir);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new Saved(Path.GetFileName(backup), Convert.ToBase64String(key)));
        File.WriteAllBytes(Path.Combine(AppData.Dir, KeyFile), ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser));
    }

    public static void Forget()
    {
        try { File.Delete(Path.Combine(AppData.Dir, KeyFile)); }
        catch (Exception) { }
    }
}
