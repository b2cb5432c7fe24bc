using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pelravia.Shared;

namespace Pelravia;

/// <summary>Copies the conversations up to a folder, encrypted.
/// Folder based on purpose: Google Drive, Dropbox, iCloud and any other synced folder work the same way, and
/// there is no account to sign in to.
/// The password is the whole of the security. It is stretched into a key and the key seals the copy, so
/// without it the file reads as noise and with it every message comes back exactly.</summary>
internal static class CloudBackup
{
    /// <summary>
    /// Kept in cloud-backup.json. A LastBackup left at its default value means no backup has been
    /// made yet.
    /// </summary>
    public sealed class Settings
    {
        public string? Folder { get; set; }
        public bool Daily { get; set; } = true;
        public DateTime LastBackup { get; set; }
        public string? LastProblem { get; set; }
    }

    /// <summary>
    /// Pruning also matches files by this extension, so files that end otherwise are never counted
    /// or removed.
    /// </summary>
    public const string Extension = ".pelraviabackup";
    /// <summary>
    /// Written at the head of every file and also passed to AES-GCM as associated data. Changing it
    /// makes every existing backup fail the header check.
    /// </summary>
    const string Magic = "SMSBRIDGE-BACKUP-1";
    /// <summary>
    /// The count is not stored in the file. Changing it derives a different key for old backups,
    /// and they then report a wrong password.
    /// </summary>
    const int Iterations = 600_000;
    public const int KeepPerPc = 7;      // older ones are taken away once there are more than this

    public static Settings LoadSettings() => AppData.Read<Settings>("cloud-backup.json");
    public static void SaveSettings(Settings s) => AppData.Write("cloud-backup.json", s);

    public static string BackupDir(string folder) => Path.Combine(folder, "Pelravia Backup");

    /// <summary>The key is kept on this PC so backups can run unattended. It is sealed by Windows to this
    /// account, so on another PC or under another account it reads as noise.</summary>
    const string KeyFile = "cloud-backup-key.bin";
    /// <summary>
    /// Protect and Unprotect must get the same entropy. Otherwise the kept key no longer opens and
    /// LoadKey returns null.
    /// </summary>
    static readonly byte[] Entropy = "SMSBridge cloud backup"u8.ToArray();

    /// <summary>
    /// Only checks that the file exists. A key sealed under another account still counts here but
    /// fails in LoadKey.
    /// </summary>
    public static bool HasKey => File.Exists(Path.Combine(AppData.Dir, KeyFile));

    /// <summary>
    /// A fresh 16-byte salt goes with each password, and the 32-byte result serves as an AES-256
    /// key. The salt travels inside every backup, so opening one needs only the password.
    /// </summary>
    public static (byte[] Salt, byte[] Key) NewKey(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return (salt, Derive(password, salt));
    }

    static byte[] Derive(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations,
            HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// Replaces any kept key. Backups made earlier still hold their own salt and open with the
    /// password they were made with.
    /// </summary>
    public static void SaveKey(byte[] salt, byte[] key)
    {
        Directory.CreateDirectory(AppData.Dir);
        var json = JsonSerializer.SerializeToUtf8Bytes(new SavedKey(
            Convert.ToBase64String(salt), Convert.ToBase64String(key)));
        File.WriteAllBytes(Path.Combine(AppData.Dir, KeyFile),
            ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser));
    }

    sealed record SavedKey(string Salt, string Key);

    internal static (byte[] Salt, byte[] Key)? LoadKey()
    {
        try
        {
            var json = ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(AppData.Dir, KeyFile)),
                Entropy, DataProtectionScope.CurrentUser);
            var k = JsonSerializer.Deserialize<SavedKey>(json);
            // A file holding the JSON literal null deserializes to null. The dereference then
            // throws, and the catch turns that into null.
            return (Convert.FromBase64String(k!.Salt), Convert.FromBase64String(k.Key));
        }
        catch (Exception) { return null; }             // no key kept, or no longer readable here
    }

    public static void ForgetKey()
    {
        try { File.Delete(Path.Combine(AppData.Dir, KeyFile)); } catch (Exception) { }
    }

    /// <summary>The saved copy: the conversations themselves, decoded, and the bookkeeping files.</summary>
    public sealed class Contents
    {
        public int Version { get; set; } = 1;
        public DateTime Created { get; set; }
        public string Pc { get; set; } = "";
        public List<SavedConversation> Conversations { get; set; } = new();
        /// <summary>The bookkeeping files, kept under their own names.</summary>
        public Dictionary<string, string> Data { get; set; } = new();
    }

    public sealed class SavedConversation
    {
        public string Key { get; set; } = "";
        public string Title { get; set; } = "";
        public bool IsGroup { get; set; }
        public string? ReplyTo { get; set; }
        public List<string> Members { get; set; } = new();
        public List<SavedMessage> Messages { get; set; } = new();
    }

    public sealed class SavedMessage
    {
        public DateTime Time { get; set; }
        public bool FromMe { get; set; }
        public string? Sender { get; set; }
        public string Text { get; set; } = "";
        public List<string>? Files { get; set; }
        public List<string>? Reactions { get; set; }
        public DateTime? ReadAt { get; set; }
        public bool Live { get; set; }
        public string? Guid { get; set; }
    }

    /// <summary>
    /// The one list of file names that is both saved and restored. A name missing here is neither
    /// backed up nor put back.
    /// </summary>
    static readonly string[] DataFiles =
    { "names.json", "live.json", "state.json", "templates.json", "scheduled.json", "pinned-messages.json",
      "my-reactions.json", "drafts.json", "phone-contacts.json" };

    /// <summary>
    /// Attachments are kept only as "Kind: Name" text and reactions as "Emoji Who". RestoredHistory
    /// splits reactions at the first space.
    /// </summary>
    public static Contents Collect(HistoryData h)
    {
        return new Contents
        {
            Created = DateTime.Now,
            Pc = Environment.MachineName,
            Conversations = h.Conversations.Select(c => new SavedConversation
            {
                Key = c.Key, Title = c.Title, IsGroup = c.IsGroup, ReplyTo = c.ReplyTo, Members = c.Members,
                Messages = c.Messages.Select(m => new SavedMessage
                {
                    Time = m.Time, FromMe = m.FromMe, Sender = m.Sender, Text = m.Text, Live = m.Live,
                    Guid = m.Guid, ReadAt = m.ReadAt,
                    Files = m.Attachments.Count == 0 ? null
                        : m.Attachments.Select(a => $"{a.Kind}: {a.Name}").ToList(),
                    Reactions = m.Reactions.Count == 0 ? null
                        : m.Reactions.Select(r => $"{r.Emoji} {r.Who}").ToList(),
                }).ToList(),
            }).ToList(),
            Data = DataFiles
                .Select(f => (f, path: Path.Combine(AppData.Dir, f)))
                .Where(x => File.Exists(x.path))
                .ToDictionary(x => x.f, x => File.ReadAllText(x.path)),
        };
    }

    /// <summary>
    /// File layout: magic, 16-byte salt, 12-byte nonce, 16-byte tag, ciphertext. The JSON is
    /// compressed before encrypting, because ciphertext does not compress.
    /// </summary>
    static byte[] Encrypt(Contents contents, byte[] salt, byte[] key)
    {
        byte[] json;
        using (var raw = new MemoryStream())
        {
            // The gzip stream is disposed before ToArray so its last block is flushed. leaveOpen
            // keeps raw readable afterwards.
            using (var gz = new GZipStream(raw, CompressionLevel.SmallestSize, leaveOpen: true))
                JsonSerializer.Serialize(gz, contents);
            json = raw.ToArray();
        }
        // A nonce must not repeat under one key, and a new random one is drawn for each backup.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[json.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(key, 16))
            aes.Encrypt(nonce, json, cipher, tag, Encoding.ASCII.GetBytes(Magic));
        var outBytes = new List<byte>();
        outBytes.AddRange(Encoding.ASCII.GetBytes(Magic));
        outBytes.AddRange(salt);
        outBytes.AddRange(nonce);
        outBytes.AddRange(tag);
        outBytes.AddRange(cipher);
        return outBytes.ToArray();
    }

    /// <summary>Throws <see cref="InvalidDataException"/> when it is not a backup made here, and
    /// <see cref="WrongPasswordException"/> when the password is not the right one.</summary>
    public static Contents Decrypt(string path, string password)
    {
        byte[] raw = File.ReadAllBytes(path);
        byte[] magic = Encoding.ASCII.GetBytes(Magic);
        // The header is the 18-byte magic plus salt, nonce and tag: 18 + 16 + 12 + 16 = 62 bytes.
        // Anything shorter cannot be a backup.
        if (raw.Length < magic.Length + 16 + 12 + 16 || !raw.AsSpan(0, magic.Length).SequenceEqual(magic))
            throw new InvalidDataException("This isn't an Pelravia backup file.");
        int p = magic.Length;
        // With p = 18, the salt is bytes 18–33, the nonce 34–45 and the tag 46–61. The ciphertext
        // starts at byte 62.
        var salt = raw[p..(p + 16)];
        var nonce = raw[(p + 16)..(p + 28)];
        var tag = raw[(p + 28)..(p + 44)];
        var cipher = raw[(p + 44)..];
        var key = Derive(password, salt);
        var plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(key, 16);
            // A tag mismatch also comes from a damaged or altered file, and that too surfaces as
            // WrongPasswordException.
            aes.Decrypt(nonce, cipher, tag, plain, magic);
        }
        catch (AuthenticationTagMismatchException) { throw new WrongPasswordException(); }
        using var gz = new GZipStream(new MemoryStream(plain), CompressionMode.Decompress);
        return JsonSerializer.Deserialize<Contents>(gz) ?? throw new InvalidDataException("The backup is empty.");
    }

    public sealed class WrongPasswordException() : Exception("That isn't the password for this backup.");

    /// <summary>Writes this copy into the folder: the sync app carries it to the other PCs the way it carries
    /// any file, so there is nothing here that talks to any of them.
    /// Keeps the last few and removes the rest.</summary>
    public static (string Path, int Messages) BackUp(Contents contents, string folder)
    {
        // Backups run without asking for the password, so they need the key kept on this PC.
        if (LoadKey() is not { } saved)
            throw new InvalidOperationException("Set a backup password first.");
        var (salt, key) = saved;
        string dir = BackupDir(folder);
        Directory.CreateDirectory(dir);
        // Removes characters a file name cannot hold, so the machine name can prefix the file.
        string who = string.Concat(Environment.MachineName.Split(Path.GetInvalidFileNameChars()));
        // The name has minute precision, so two backups within one minute share a name and the
        // later replaces the earlier. With a fixed prefix, yyyy-MM-dd HHmm sorts in time order.
        string path = Path.Combine(dir, $"{who} {DateTime.Now:yyyy-MM-dd HHmm}{Extension}");
        // The data is written to .tmp and then moved, so a failed write leaves only the .tmp and
        // never a cut-short backup under the real name.
        File.WriteAllBytes(path + ".tmp", Encrypt(contents, salt, key));
        File.Move(path + ".tmp", path, overwrite: true);
        // Newest first by name, keeping 7. With 9 files from this PC, the 2 oldest are deleted.
        // Files from other PCs have a different prefix and are left alone.
        foreach (var old in Directory.GetFiles(dir, who + " *" + Extension).OrderByDescending(f => f).Skip(KeepPerPc))
        {
            try { File.Delete(old); } catch (Exception) { }
        }
        return (path, contents.Conversations.Sum(c => c.Messages.Count));
    }

    /// <summary>Puts a backup's bookkeeping files back, and writes its conversations to a file of their own
    /// rather than into the live history.</summary>
    public static void Restore(Contents c)
    {
        Directory.CreateDirectory(AppData.Dir);
        foreach (var (name, text) in c.Data)
            if (DataFiles.Contains(name)) File.WriteAllText(Path.Combine(AppData.Dir, name), text);
        // The conversations go to a file of their own. The live history is never written here.
        AppData.Write("restored-history.json", c.Conversations);
        AppData.Write("restored-from.json", new Dictionary<string, string>
        {
            ["Created"] = c.Created.ToString("o"), ["Pc"] = c.Pc,
        });
    }

    /// <summary>What a restore left behind, in the shape the live history is held.</summary>
    public static HistoryData? RestoredHistory()
    {
        var convs = AppData.Read<List<SavedConversation>>("restored-history.json");
        // Having no conversations gives null rather than an empty history.
        if (convs.Count == 0) return null;
        var meta = AppData.Read<Dictionary<string, string>>("restored-from.json");
        var h = new HistoryData
        {
            BackupTime = meta.TryGetValue("Created", out var created) && DateTime.TryParse(created, out var t) ? t : null,
        };
        foreach (var sc in convs)
        {
            var c = new Conversation { Key = sc.Key, Title = sc.Title, IsGroup = sc.IsGroup, ReplyTo = sc.ReplyTo, Members = sc.Members };
            if (!sc.IsGroup && sc.ReplyTo != null && sc.Title != sc.ReplyTo) h.Contacts[HistoryData.Norm(sc.ReplyTo)] = sc.Title;   // the names the loader applies
            foreach (var sm in sc.Messages)
            {
                var m = new ChatMessage
                {
                    Time = sm.Time, FromMe = sm.FromMe, Sender = sm.Sender, Live = sm.Live, Guid = sm.Guid,
                    ReadAt = sm.ReadAt,
                    Text = sm.Text.Length > 0 || sm.Files == null ? sm.Text : "[" + string.Join(", ", sm.Files) + "]",
                };
                foreach (var r in sm.Reactions ?? new())
                {
                    int sp = r.IndexOf(' ');
                    // "👍 Sam" becomes emoji "👍" and who "Sam". An entry with no space, or one that
                    // starts with a space, is dropped.
                    if (sp > 0) m.Reactions.Add(new Reaction(r[..sp], r[(sp + 1)..]));
                }
                c.Messages.Add(m);
            }
            // Conversations left with no messages are not shown.
            if (c.Messages.Count > 0) h.Conversations.Add(c);
        }
        // Newest conversation first.
        h.Conversations.Sort((a, b) => b.LastTime.CompareTo(a.LastTime));
        return h;
    }

    /// <summary>Drives and folders that look like synced folders — found rather than asked for.</summary>
    public static List<(string App, string Path)> SuggestedFolders()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var found = new List<(string, string)>();
        // Drives that are not ready are skipped. The same app can appear twice, once from a drive
        // root and once from the home folder.
        foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady))
        {
            if (Directory.Exists(Path.Combine(d.RootDirectory.FullName, "My Drive")))
                found.Add(("Google Drive", Path.Combine(d.RootDirectory.FullName, "My Drive")));
        }
        foreach (var (app, sub) in new[]
        {
            ("Google Drive", "Google Drive"), ("Dropbox", "Dropbox"),
            ("iCloud Drive", @"iCloudDrive"), ("Box", "Box"),
        })
            if (Directory.Exists(Path.Combine(home, sub))) found.Add((app, Path.Combine(home, sub)));
        return found;
    }
}
