/*
 * Builds an encrypted iOS-style backup folder from scratch and checks how HistoryLoader and
 * EncryptedBackup read it. The right password gives the key, a wrong one is refused, and a key
 * that does not fit leaves the history asking again. MakeEncryptedBackup derives the password key
 * and wraps the class key in a keybag. It then wraps the manifest and file keys with that class
 * key and writes Manifest.plist, Manifest.db and the hashed file copies. Db, Bplist, Wrap and
 * Encrypt make the SQLite, binary plist and AES pieces. A further test runs idevicebackup2.exe
 * against a JSON store and loads the folder it writes.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Pelravia.Shared;

namespace Pelravia.Tests;

public sealed class BackupTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own GUID-named temp folder, so tests never share backup files,
    /// and Dispose deletes it.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelravia-backup-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void Encrypted_backup_loads_with_its_password()
    {
        MakeEncryptedBackup("correct horse");
        // Without a key, the loader only reports that a password is needed.
        Assert.True(HistoryLoader.Load(dir).NeedsPassword);

        var h = HistoryLoader.Load(dir, EncryptedBackup.DeriveKey(dir, "correct horse"));
        var conv = Assert.Single(h.Conversations);
        // The second message has NULL text in sms.db, comes back as an empty string and carries
        // the attachment.
        Assert.Equal(["Lunch?", ""], conv.Messages.Select(m => m.Text));
        var photo = Assert.Single(conv.Messages[1].Attachments);
        Assert.True(File.Exists(photo.Path));
        // 32 is the per-file key length used by MakeEncryptedBackup, and 5 is the length of
        // "hello".
        Assert.Equal((32, 5L), (photo.Key!.Length, photo.Size));
    }

    [Fact]
    public void A_wrong_password_is_refused()
    {
        MakeEncryptedBackup("correct horse");
        Assert.Throws<WrongPasswordException>(() => EncryptedBackup.DeriveKey(dir, "battery staple"));
    }

    [Fact]
    public void A_key_of_another_password_asks_again()
    {
        MakeEncryptedBackup("correct horse");
        // A 32-byte key that is not the one derived from the password gives no conversations and
        // asks for the password again, rather than throwing.
        var h = HistoryLoader.Load(dir, new byte[32]);
        Assert.True(h.NeedsPassword);
        Assert.Empty(h.Conversations);
    }

    [Fact]
    public void Back_up_now_with_the_stand_in_loads_as_history()
    {
        var store = Path.Combine(dir, "store.json");
        File.WriteAllText(store, """
            {"Udid":"00008030-001A2B3C4D5E6F70","Name":"iPhone","Battery":80,"Charging":false,
             "Inbox":[{"Handle":"0400000000000001","From":"+15550101","Name":"Maya Chen","Time":"2026-01-08T21:58:33","Text":"Lunch?","Read":false}],
             "Outbox":[{"To":"+15550101","Text":"Sure","Time":"2026-01-08T22:00:00"}],
             "Contacts":[{"Name":"Maya Chen","Phones":["+15550101"],"Emails":[]}]}
            """);
        // The backup tool runs from the test output folder. PELRAVIA_IPHONE_STORE points it at the
        // JSON above, whose inbox and outbox hold the two texts.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "libimobiledevice", "idevicebackup2.exe"),
            $"-u 00008030-001A2B3C4D5E6F70 backup \"{dir}\"") { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["PELRAVIA_IPHONE_STORE"] = store;
        using (var p = Process.Start(start)!) Assert.Contains("Backup Successful", p.StandardOutput.ReadToEnd());

        // The tool writes into a subfolder named after the UDID passed with -u.
        var conv = Assert.Single(HistoryLoader.Load(Path.Combine(dir, "00008030-001A2B3C4D5E6F70")).Conversations);
        Assert.Equal("Maya Chen", conv.Title);
        // The incoming and outgoing texts end up in one conversation, titled with the contact's
        // name.
        Assert.Equal(["Lunch?", "Sure"], conv.Messages.Select(m => m.Text));
    }

    /// <summary>
    /// Schema and rows for a minimal sms.db. It has one chat with one handle, an incoming text, and
    /// an outgoing message with no text. That message carries one JPEG attachment whose path
    /// matches the MediaDomain file written below.
    /// </summary>
    private const string Sms = """
        CREATE TABLE chat (ROWID INTEGER PRIMARY KEY, chat_identifier TEXT, display_name TEXT, style INTEGER);
        CREATE TABLE handle (ROWID INTEGER PRIMARY KEY, id TEXT);
        CREATE TABLE chat_handle_join (chat_id INTEGER, handle_id INTEGER);
        CREATE TABLE chat_message_join (chat_id INTEGER, message_id INTEGER);
        CREATE TABLE message (ROWID INTEGER PRIMARY KEY, date INTEGER, is_from_me INTEGER, text TEXT, handle_id INTEGER);
        CREATE TABLE attachment (ROWID INTEGER PRIMARY KEY, filename TEXT, mime_type TEXT, transfer_name TEXT);
        CREATE TABLE message_attachment_join (message_id INTEGER, attachment_id INTEGER);
        INSERT INTO chat VALUES (1, '+15550101', NULL, 45);
        INSERT INTO handle VALUES (1, '+15550101');
        INSERT INTO chat_handle_join VALUES (1, 1);
        INSERT INTO chat_message_join VALUES (1, 1), (1, 2);
        INSERT INTO message VALUES (1, 789602313, 0, 'Lunch?', 1), (2, 789602400, 1, NULL, 0);
        INSERT INTO attachment VALUES (1, '~/Library/SMS/Attachments/ab/01/IMG_1.jpg', 'image/jpeg', 'IMG_1.jpg');
        INSERT INTO message_attachment_join VALUES (2, 1);
        """;

    /// <summary>
    /// An iOS 10.2+ encrypted backup: a keybag whose class key 3 is wrapped with the password key, Manifest.db
    /// under ManifestKey, sms.db and one attachment each under its own key, wrapped in its MBFile archive.
    /// </summary>
    private void MakeEncryptedBackup(string password)
    {
        // Salts are 20 bytes and keys 32, all random on each call.
        byte[] salt = Random(20), dpsl = Random(20), classKey = Random(32), manifestKey = Random(32);
        // Two PBKDF2 rounds in the order the keybag records them. The first is SHA-256 over the
        // password with DPSL and 1000 iterations, as in DPIC. The second is SHA-1 over that result
        // with SALT and 10 iterations, as in ITER.
        var passKey = Pbkdf2(Pbkdf2(Encoding.UTF8.GetBytes(password), dpsl, 1000, HashAlgorithmName.SHA256), salt, 10, HashAlgorithmName.SHA1);
        // Each entry becomes a four-letter ASCII tag, a four-byte big-endian length and the value.
        // The entries after the second UUID describe class 3, whose key sits in WPKY wrapped under
        // the password key.
        var bag = new (string Tag, byte[] Value)[]
            {
                ("VERS", Int(4)), ("TYPE", Int(1)), ("UUID", Random(16)), ("WRAP", Int(0)), ("SALT", salt), ("ITER", Int(10)),
                ("DPWT", Int(1)), ("DPIC", Int(1000)), ("DPSL", dpsl),
                ("UUID", Random(16)), ("CLAS", Int(3)), ("WRAP", Int(2)), ("KTYP", Int(0)), ("WPKY", Wrap(passKey, classKey)),
            }
            .SelectMany(f => Encoding.ASCII.GetBytes(f.Tag).Concat(Int(f.Value.Length)).Concat(f.Value)).ToArray();
        // ManifestKey holds the four bytes {3,0,0,0} followed by the manifest key wrapped with the
        // class key. A reader has to unwrap the class key before it can reach the manifest key.
        File.WriteAllBytes(Path.Combine(dir, "Manifest.plist"), Bplist(new Dictionary<string, object>
        {
            ["BackupKeyBag"] = bag, ["IsEncrypted"] = true, ["ManifestKey"] = new byte[] { 3, 0, 0, 0 }.Concat(Wrap(classKey, manifestKey)).ToArray(),
        }));

        var rows = new StringBuilder("CREATE TABLE Files (fileID TEXT PRIMARY KEY, domain TEXT, relativePath TEXT, flags INTEGER, file BLOB);");
        foreach (var (domain, rel, plain) in new[] { ("HomeDomain", "Library/SMS/sms.db", Db(Sms)), ("MediaDomain", "Library/SMS/Attachments/ab/01/IMG_1.jpg", Encoding.ASCII.GetBytes("hello")) })
        {
            // The file ID is the SHA-1 hex of the domain, "-" and the relative path. The file is
            // stored in a folder named by the ID's first two hex characters.
            var id = Hex(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(domain + "-" + rel)));
            var key = Random(32);
            Directory.CreateDirectory(Path.Combine(dir, id.Substring(0, 2)));
            // Each file has its own random key and is AES-encrypted with PKCS7 padding.
            File.WriteAllBytes(Path.Combine(dir, id.Substring(0, 2), id), Encrypt(key, plain, PaddingMode.PKCS7));
            // An NSKeyedArchiver plist in which $top.root points at object 1. Object 1's
            // EncryptionKey points at object 2, whose NS.data holds the file key wrapped with the
            // class key. Size records the plain length.
            var file = Bplist(new Dictionary<string, object>
            {
                ["$archiver"] = "NSKeyedArchiver",
                ["$top"] = new Dictionary<string, object> { ["root"] = new Uid(1) },
                ["$objects"] = new object[]
                {
                    "$null",
                    new Dictionary<string, object> { ["EncryptionKey"] = new Uid(2), ["ProtectionClass"] = 3L, ["Size"] = (long)plain.Length },
                    new Dictionary<string, object> { ["NS.data"] = new byte[] { 3, 0, 0, 0 }.Concat(Wrap(classKey, key)).ToArray() },
                },
            });
            // The archive goes in as a hex blob literal. IDs, domains and paths here are fixed
            // strings with no quotes, so they drop straight into the SQL.
            rows.Append($"INSERT INTO Files VALUES ('{id}', '{domain}', '{rel}', 1, X'{Hex(file)}');");
        }
        // PaddingMode.None needs whole 16-byte blocks, which a SQLite file made of whole pages
        // provides.
        File.WriteAllBytes(Path.Combine(dir, "Manifest.db"), Encrypt(manifestKey, Db(rows.ToString()), PaddingMode.None));
    }

    /// <summary>
    /// Builds a database by running SQL against a scratch file and returns the file's bytes.
    /// </summary>
    private byte[] Db(string sql)
    {
        var path = Path.Combine(dir, "plain.db");
        // Pooling=False releases the file when the connection is disposed, so it can be read and
        // deleted right after. Deleting it lets the next call start plain.db from empty.
        using (var db = new SqliteConnection("Data Source=" + path + ";Pooling=False"))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
        var bytes = File.ReadAllBytes(path);
        File.Delete(path);
        return bytes;
    }

    private static byte[] Random(int n)
    {
        var b = new byte[n];
        RandomNumberGenerator.Create().GetBytes(b);
        return b;
    }

    /// <summary>
    /// Returns the low size bytes of v in big-endian order on a little-endian machine. For example,
    /// Int(1000) gives 00 00 03 E8 and Int(5, 2) gives 00 05.
    /// </summary>
    private static byte[] Int(long v, int size = 4) => BitConverter.GetBytes(v).Take(size).Reverse().ToArray();

    private static string Hex(byte[] b) => string.Concat(b.Select(x => x.ToString("x2")));

    private static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hash) =>
        new Rfc2898DeriveBytes(password, salt, iterations, hash).GetBytes(32);

    /// <summary>
    /// AES key wrap of key under kek, which adds eight bytes, so a 32-byte key comes back as 40.
    /// </summary>
    private static byte[] Wrap(byte[] kek, byte[] key)
    {
        var engine = new AesWrapEngine();
        engine.Init(true, new KeyParameter(kek));
        return engine.Wrap(key, 0, key.Length);
    }

    /// <summary>
    /// AES in its default CBC mode with an all-zero IV, using the padding the caller picks.
    /// </summary>
    private static byte[] Encrypt(byte[] key, byte[] plain, PaddingMode padding)
    {
        using var aes = Aes.Create();
        aes.Padding = padding;
        return aes.CreateEncryptor(key, new byte[16]).TransformFinalBlock(plain, 0, plain.Length);
    }

    /// <summary>
    /// A plist UID reference, written by Bplist as 0x80 followed by one index byte.
    /// </summary>
    private sealed class Uid(int index)
    {
        public readonly int Index = index;
    }

    /// <summary>A binary plist: objects numbered as they are written, one-byte references, four-byte offsets.</summary>
    private static byte[] Bplist(object root)
    {
        // Encoded objects, indexed by the number their references use.
        var objects = new List<byte[]>();
        int Add(object o)
        {
            // The slot is taken before any children are added, so a container numbers below what
            // it holds and the root is object 0.
            var n = objects.Count;
            objects.Add([]);
            // The marker has the kind in its high nibble and the count in its low one. From 15 up,
            // the low nibble is 15 and a two-byte integer follows. So "$archiver" gives 0x59, and
            // the 15-letter "NSKeyedArchiver" gives 5F 11 00 0F.
            static byte[] Head(int kind, int count) => count < 15 ? [(byte)(kind << 4 | count)] : [(byte)(kind << 4 | 15), 0x11, .. Int(count, 2)];
            // References are cast to one byte, so a plist must stay under 256 objects. A
            // dictionary lists all its key references first, then its value references in the same
            // order.
            objects[n] = o switch
            {
                true => [0x09],
                string s => [.. Head(5, s.Length), .. Encoding.ASCII.GetBytes(s)],
                long v => [0x13, .. Int(v, 8)],
                byte[] d => [.. Head(4, d.Length), .. d],
                Uid u => [0x80, (byte)u.Index],
                object[] a => [.. Head(0xA, a.Length), .. a.Select(x => (byte)Add(x)).ToList()],
                Dictionary<string, object> d => [.. Head(0xD, d.Count), .. d.Keys.Select(k => (byte)Add(k)).ToList(), .. d.Values.Select(x => (byte)Add(x)).ToList()],
                _ => throw new ArgumentException(o.ToString()),
            };
            return n;
        }
        Add(root);
        var body = new List<byte>(Encoding.ASCII.GetBytes("bplist00"));
        var offsets = new List<byte>();
        foreach (var o in objects)
        {
            // Each object's offset takes four bytes, and the first is 8, just past the "bplist00"
            // header.
            offsets.AddRange(Int(body.Count));
            body.AddRange(o);
        }
        var table = body.Count;
        // The trailer is six zero bytes, offset size 4 and reference size 1. Then come the object
        // count, top object 0 and the offset table's position, eight bytes each.
        return [.. body, .. offsets, 0, 0, 0, 0, 0, 0, 4, 1, .. Int(objects.Count, 8), .. Int(0, 8), .. Int(table, 8)];
    }
}
