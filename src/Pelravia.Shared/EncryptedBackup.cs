using Microsoft.Data.Sqlite;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Pelravia.Shared;

/// <summary>The password given doesn't open the backup's keybag.</summary>
public sealed class WrongPasswordException() : Exception("That isn't the password for this backup.");

/// <summary>
/// An encrypted iPhone backup (iOS 10.2 and later). Manifest.plist holds the backup keybag, whose class keys are
/// wrapped with a key derived from the password; Manifest.db is encrypted with ManifestKey, and each file's row
/// in it carries the file's own key, wrapped with its protection class key. Files are AES-256-CBC with a zero IV.
/// </summary>
public sealed class EncryptedBackup : IDisposable
{
    private readonly string dir;
    private readonly Dictionary<int, byte[]> classKeys;
    private readonly string manifestCopy;
    private readonly SqliteConnection manifest;
    private readonly List<string> copies = [];

    /// <summary>One file of the backup: where it is stored, its own key (none when empty) and its real length.</summary>
    public sealed record Entry(string FileId, byte[]? Key, long Size)
    {
        public string PathIn(string dir) => Path.Combine(dir, FileId.Substring(0, 2), FileId);
    }

    /// <summary>Opens the backup with the key <see cref="DeriveKey"/> made; a key for another password is refused.</summary>
    public EncryptedBackup(string dir, byte[] key)
    {
        this.dir = dir;
        var plist = Manifest(dir);
        classKeys = ClassKeys((byte[])plist["BackupKeyBag"]!, key);
        var wrapped = (byte[])plist["ManifestKey"]!;
        // ManifestKey starts with 4 bytes naming its protection class (read in machine byte
        // order), then the wrapped key.
        var dbKey = Unwrap(classKeys[BitConverter.ToInt32(wrapped, 0)], wrapped.AsSpan(4).ToArray());
        // The decrypted database has to be a file for SQLite to open. It is deleted in Dispose.
        manifestCopy = Path.GetTempFileName();
        try
        {
            Decrypt(Path.Combine(dir, "Manifest.db"), dbKey, manifestCopy, null);
            manifest = HistoryLoader.Open(manifestCopy);
        }
        catch { File.Delete(manifestCopy); throw; }   // no object to dispose of it later
    }

    public static bool IsEncrypted(string dir) =>
        File.Exists(Path.Combine(dir, "Manifest.plist")) && Manifest(dir).GetValueOrDefault("IsEncrypted") is true;

    /// <summary>
    /// The key that unwraps the keybag: PBKDF2-SHA256 over the password with DPSL/DPIC, then PBKDF2-SHA1 over
    /// that with SALT/ITER. Checked against the keybag, so a wrong password throws <see cref="WrongPasswordException"/>.
    /// </summary>
    public static byte[] DeriveKey(string dir, string password)
    {
        var bag = (byte[])Manifest(dir)["BackupKeyBag"]!;
        var (head, _) = Keybag(bag);
        // DPIC and ITER are big-endian integers. Both rounds give 32 bytes.
        var first = Pbkdf2(new Sha256Digest(), Encoding.UTF8.GetBytes(password), head["DPSL"], Number(head["DPIC"]));
        var key = Pbkdf2(new Sha1Digest(), first, head["SALT"], Number(head["ITER"]));
        // Called only so a wrong password throws here. The unwrapped class keys are discarded.
        ClassKeys(bag, key);
        return key;
    }

    /// <summary>The file's row in Manifest.db, with its key unwrapped; null when the backup doesn't hold it.</summary>
    public Entry? Find(string domain, string relPath)
    {
        using var cmd = manifest.CreateCommand();
        cmd.CommandText = "SELECT fileID, file FROM Files WHERE domain = $domain AND relativePath = $path";
        cmd.Parameters.AddWithValue("$domain", domain);
        cmd.Parameters.AddWithValue("$path", relPath);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;

        // The row's file column is an NSKeyedArchiver archive of MBFile: objects refer to each other by UID.
        var archive = (Dictionary<string, object?>)Plist((byte[])r.GetValue(1))!;
        var objects = (List<object?>)archive["$objects"]!;
        var top = (Dictionary<string, object?>)archive["$top"]!;
        // $top.root is a UID indexing $objects, and the EncryptionKey below is another.
        var file = (Dictionary<string, object?>)objects[((Uid)top["root"]!).Index]!;
        byte[]? key = null;
        if (file.GetValueOrDefault("EncryptionKey") is Uid ek)
        {
            var data = (byte[])((Dictionary<string, object?>)objects[ek.Index]!)["NS.data"]!;
            // As with ManifestKey, the first 4 bytes of the wrapped data are skipped before
            // unwrapping with the file's class key.
            key = Unwrap(classKeys[(int)(long)file["ProtectionClass"]!], data.AsSpan(4).ToArray());
        }
        // Size is the real length. The stored file is padded to a whole AES block.
        return new Entry(r.GetString(0), key, (long)file["Size"]!);
    }

    /// <summary>A decrypted temporary copy of the file, trimmed to its real length; removed on Dispose.</summary>
    public string? Extract(string domain, string relPath)
    {
        var f = Find(domain, relPath);
        // Null when the file has no key (it is empty) or its blob is absent from the directory.
        if (f?.Key == null || !File.Exists(f.PathIn(dir))) return null;
        var copy = Path.GetTempFileName();
        // Registered before decrypting, so a half-written copy is still deleted on Dispose.
        copies.Add(copy);
        Decrypt(f.PathIn(dir), f.Key, copy, f.Size);
        return copy;
    }

    public void Dispose()
    {
        manifest.Dispose();
        // The connection is closed first so its file can be deleted. A file that still can't be
        // deleted is left behind.
        foreach (var f in copies.Append(manifestCopy))
        {
            try { File.Delete(f); }
            catch (IOException) { }
        }
    }

    private static Dictionary<string, object?> Manifest(string dir) =>
        (Dictionary<string, object?>)Plist(File.ReadAllBytes(Path.Combine(dir, "Manifest.plist")))!;

    /// <summary>
    /// The keybag is tag (4 ASCII bytes), length (big-endian) and value, over and over. The first UUID names the
    /// bag and the fields after it (SALT, ITER, DPSL, DPIC…) are the bag's; each later UUID starts a class key
    /// (CLAS, WRAP, KTYP, WPKY).
    /// </summary>
    private static (Dictionary<string, byte[]> Head, List<Dictionary<string, byte[]>> Keys) Keybag(byte[] bag)
    {
        var head = new Dictionary<string, byte[]>();
        var keys = new List<Dictionary<string, byte[]>>();
        Dictionary<string, byte[]>? current = null;
        // Every record has an 8-byte header. Parsing stops once fewer than 8 bytes remain.
        for (var i = 0; i + 8 <= bag.Length;)
        {
            var tag = Encoding.ASCII.GetString(bag, i, 4);
            var len = (int)BigEndian(bag, i + 4, 4);
            // The first UUID belongs to the bag's own fields. Each later UUID starts a new class
            // key that collects the fields after it.
            if (tag == "UUID" && head.ContainsKey("UUID")) keys.Add(current = new());
            (current ?? head)[tag] = bag.AsSpan(i + 8, len).ToArray();
            i += 8 + len;
        }
        return (head, keys);
    }

    /// <summary>Each protection class's key, unwrapped with the password key; a wrong key fails the unwrap's check.</summary>
    private static Dictionary<int, byte[]> ClassKeys(byte[] bag, byte[] key)
    {
        var keys = new Dictionary<int, byte[]>();
        // An RFC 3394 unwrap fails its integrity check under a wrong key, and that failure is
        // reported as a wrong password.
        try
        {
            foreach (var k in Keybag(bag).Keys.Where(k => k.ContainsKey("WPKY")))
                keys[Number(k["CLAS"])] = Unwrap(key, k["WPKY"]);
        }
        catch (InvalidCipherTextException) { throw new WrongPasswordException(); }
        return keys;
    }

    /// <summary>AES key unwrap (RFC 3394).</summary>
    private static byte[] Unwrap(byte[] kek, byte[] wrapped)
    {
        var engine = new AesWrapEngine();
        engine.Init(false, new KeyParameter(kek));
        return engine.Unwrap(wrapped, 0, wrapped.Length);
    }

    private static byte[] Pbkdf2(IDigest digest, byte[] password, byte[] salt, int iterations)
    {
        var gen = new Pkcs5S2ParametersGenerator(digest);
        gen.Init(password, salt, iterations);
        // 256 bits gives the 32-byte AES-256 key.
        return ((KeyParameter)gen.GenerateDerivedMacParameters(256)).GetKey();
    }

    private static void Decrypt(string from, byte[] key, string to, long? size)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = new byte[16];
        aes.Mode = CipherMode.CBC;
        // No padding: the ciphertext is whole 16-byte blocks, and the excess is trimmed with the
        // real size.
        aes.Padding = PaddingMode.None;
        using var input = File.OpenRead(from);
        using var output = File.Create(to);
        using (var plain = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read)) plain.CopyTo(output);
        // Trims only when a size is given and smaller. The manifest passes null and is kept whole.
        if (size is { } n && n < output.Length) output.SetLength(n);
    }

    private static int Number(byte[] value) => (int)BigEndian(value, 0, value.Length);

    private static long BigEndian(byte[] b, int at, int count)
    {
        long v = 0;
        // Bytes 00 01 00 00 give 65536. A count above 8 would shift bytes out of the long.
        for (var i = 0; i < count; i++) v = (v << 8) | b[at + i];
        return v;
    }

    private readonly record struct Uid(int Index);

    /// <summary>
    /// A property list, binary (bplist00) or XML, as dictionaries, lists, byte arrays, strings, longs, bools and
    /// UIDs; dates and reals, which nothing here reads, come back as null.
    /// </summary>
    private static object? Plist(byte[] b)
    {
        // Anything not starting "bplist00", or shorter than the 8-byte header plus 32-byte
        // trailer, is read as XML.
        if (b.Length < 40 || Encoding.ASCII.GetString(b, 0, 8) != "bplist00")
            return FromXml(XDocument.Parse(Encoding.UTF8.GetString(b)).Root!.Elements().First());

        var trailer = b.Length - 32;
        // Trailer bytes: 6 is the offset width, 7 the reference width, 16-23 the top object, 24-31
        // where the offset table starts.
        int offsetSize = b[trailer + 6], refSize = b[trailer + 7];
        var top = BigEndian(b, trailer + 16, 8);
        var table = (int)BigEndian(b, trailer + 24, 8);

        object? Read(long n)
        {
            var at = (int)BigEndian(b, table + (int)n * offsetSize, offsetSize);
            // Marker byte: the high nibble is the type, the low nibble a count, or for integers
            // the log2 of the byte width.
            int kind = b[at] >> 4, count = b[at] & 15, start = at + 1;
            // A count of 15 means the real count follows as an integer object. Types below 4 and
            // UIDs use the nibble differently.
            if (kind >= 4 && kind != 8 && count == 15)
            {
                var width = 1 << (b[start] & 15);
                count = (int)BigEndian(b, start + 1, width);
                start += 1 + width;
            }
            long Ref(int i) => BigEndian(b, start + i * refSize, refSize);
            // Integers are 1 << count bytes, so marker 0x12 reads 4. UTF-16 strings count
            // characters, 2 bytes each. UIDs are count + 1 bytes. Dicts list count key references,
            // then count value references.
            return kind switch
            {
                0 => count == 9 ? true : count == 8 ? false : null,
                1 => BigEndian(b, start, 1 << count),
                4 => b.AsSpan(start, count).ToArray(),
                5 => Encoding.ASCII.GetString(b, start, count),
                6 => Encoding.BigEndianUnicode.GetString(b, start, count * 2),
                8 => new Uid((int)BigEndian(b, start, count + 1)),
                0xA => Enumerable.Range(0, count).Select(i => Read(Ref(i))).ToList(),
                0xD => Enumerable.Range(0, count).ToDictionary(i => (string)Read(Ref(i))!, i => Read(Ref(count + i))),
                _ => null,
            };
        }
        return Read(top);
    }

    /// <summary>
    /// A dict's value is the element right after each key.
    /// </summary>
    private static object? FromXml(XElement e) => e.Name.LocalName switch
    {
        "dict" => e.Elements("key").ToDictionary(k => k.Value, k => FromXml(k.ElementsAfterSelf().First())),
        "array" => e.Elements().Select(FromXml).ToList(),
        "data" => Convert.FromBase64String(e.Value),
        "string" => e.Value,
        "integer" => long.Parse(e.Value),
        "true" => true,
        "false" => false,
        _ => null,
    };
}
