using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Pelravia;

sealed record StoredLicense(string Key, string InstanceId,
    DateTimeOffset ActivatedAt, DateTimeOffset LastValidatedAt,
    string? CustomerName = null, int? ActivationLimit = null);

// The license and the trial start are DPAPI-protected for the current user:
// a plain file could be edited or copied, protected, it's only readable by this user on this PC.
sealed class LicenseStorage
{
    public LicenseStorage(string directory)
    {
        this.directory = directory;
    }

    /// <summary>
    /// These bytes must stay the same across releases. Otherwise every stored license and trial
    /// date fails to decrypt, and Read reports them as missing.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Pelravia license v1");

    const string RegistryKey = @"Software\Pelravia";
    const string TrialValue = "TrialStart";

    string directory;
    string LicensePath => Path.Combine(directory, "license.dat");
    string TrialPath => Path.Combine(directory, "trial.dat");

    public StoredLicense? Load()
    {
        try
        {
            var text = Read(LicensePath);
            return text is null ? null : JsonSerializer.Deserialize<StoredLicense>(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(StoredLicense license) =>
        Write(LicensePath, JsonSerializer.Serialize(license));

    /// <summary>
    /// File.Delete does not throw when the file is already gone.
    /// </summary>
    public void Delete() => File.Delete(LicensePath);

    // The trial lives both in the given folder and in the registry, and deleting
    // either copy gives back the same date. Both copies can also go missing, and
    // that must not read as "first launch" when one is still there: the earliest
    // date recorded anywhere wins and is written back everywhere, so a copy that
    // went missing comes back.
    public DateTimeOffset TrialStart(DateTimeOffset now)
    {
        var file = Parse(Read(TrialPath));
        DateTimeOffset? registry = null;
        // Registry errors are swallowed, so the file copy alone then decides.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
            if (key?.GetValue(TrialValue) is byte[] bytes)
            {
                registry = Parse(Unprotect(bytes));
            }
        }
        catch (Exception)
        {
        }

        var earliest = new[] { file, registry }.Where(d => d.HasValue).Select(d => d!.Value);
        // For example, if the file is unreadable and the registry holds a date, that date wins and
        // the file is rewritten. If neither holds a date, now is written to both.
        var start = earliest.DefaultIfEmpty(now).Min();
        // The round-trip format keeps the offset, and Parse reads it back with RoundtripKind.
        var text = start.ToString("O");
        // A missing copy (null) always differs from start, so it gets rewritten. Equality compares
        // the instant, so the same moment stored under another offset is left alone.
        if (file != start)
        {
            Write(TrialPath, text);
        }
        if (registry != start)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegistryKey);
                key.SetValue(TrialValue, Protect(text), RegistryValueKind.Binary);
            }
            catch (Exception)
            {
            }
        }
        return start;
    }

    static DateTimeOffset? Parse(string? raw) =>
        DateTimeOffset.TryParse(raw, null, DateTimeStyles.RoundtripKind, out var date) ? date : null;

    static string? Read(string path)
    {
        try
        {
            return File.Exists(path) ? Unprotect(File.ReadAllBytes(path)) : null;
        }
        catch (Exception)
        {
            // A file copied to another account, or to another PC, fails to decrypt
            // here: missing, not broken, either way.
            return null;
        }
    }

    static void Write(string path, string text)
    {
        // The folder is created on the first write.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Protect(text));
    }

    static byte[] Protect(string text) =>
        ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.CurrentUser);

    static string Unprotect(byte[] data) =>
        Encoding.UTF8.GetString(
            ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser));
}
