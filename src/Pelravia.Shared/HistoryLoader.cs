/*
 * Reads message history, contacts and contact photos from an iPhone backup under the per-user
 * MobileSync folders into a HistoryData. Load uses the backup it is given, or asks FindBackup for
 * one. For an encrypted backup it has EncryptedBackup extract each database; otherwise it opens
 * files directly by their hashed domain path. Contacts load first so LoadMessages can title chats
 * and name senders through HistoryData.NameFor. LoadMessages then builds conversations, attaches
 * files found through a Locate callback and applies tapbacks by guid. Every database is opened
 * with Open and read row by row through Query.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;

namespace Pelravia.Shared;

/// <summary>
/// Reads the most recent iPhone backup on this PC: messages come from Library/SMS/sms.db,
/// names and photos from the address book, matched to senders by normalized phone number.
/// </summary>
public static class HistoryLoader
{
    /// <summary>
    /// Two candidate backup roots, built anew on each access; each direct subfolder of a root that
    /// exists is treated as one backup.
    /// </summary>
    private static string[] Roots => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Apple", "MobileSync", "Backup"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Apple Computer", "MobileSync", "Backup"),
    };

    /// <summary>
    /// Returns the most recently written backup folder that contains Manifest.db, or null when no
    /// root exists or no folder qualifies.
    /// </summary>
    public static string? FindBackup()
    {
        return Roots.Where(Directory.Exists)
            .SelectMany(Directory.GetDirectories)
            .Where(d => File.Exists(Path.Combine(d, "Manifest.db")))
            .OrderByDescending(Directory.GetLastWriteTime)
            .FirstOrDefault();
    }

    /// <summary>A backup stores each file under the SHA-1 of "Domain-relative/path".</summary>
    private static string InBackup(string backup, string domainPath)
    {
        // Lowercase hex SHA-1 of the UTF-8 domain path; the file sits in a folder named by the
        // hash's first two characters, so a hash starting "3d" resolves to backup/3d/<hash>.
        var hash = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(domainPath)));
        return Path.Combine(backup, hash.Substring(0, 2), hash);
    }

    /// <summary>
    /// Finds the newest usable backup, whether it can be read as plain files,
    /// and whether the device is still finishing one. Read-only throughout: the backup is the
    /// user's file and nothing here writes to it.
    /// </summary>
    public static BackupStatus CheckBackup()
    {
        // Unlike FindBackup, this lists every backup folder, including those without Manifest.db,
        // so a newest folder that is still being written is seen too.
        var found = Roots.Where(Directory.Exists).SelectMany(Directory.GetDirectories)
            .OrderByDescending(Directory.GetLastWriteTime).ToList();
        // No backup folders at all: no path, no time, not encrypted, not in progress.
        if (found.Count == 0) return new BackupStatus(null, null, false, false);
        var newest = found[0];
        // A newest folder written within the last two minutes is taken to be a backup still under
        // way.
        var inFlight = (DateTime.Now - Directory.GetLastWriteTime(newest)).TotalMinutes < 2;
        // The list is already newest first, so this picks the newest folder that has Manifest.db.
        var chosen = found.FirstOrDefault(d => File.Exists(Path.Combine(d, "Manifest.db")));
        if (chosen == null) return new BackupStatus(null, null, false, inFlight);

        // InProgress is only reported when the chosen backup is not the newest folder, meaning a
        // newer one is still unfinished.
        if (EncryptedBackup.IsEncrypted(chosen))
            return new BackupStatus(chosen, BackupDate(chosen), true, inFlight && chosen != newest);

        bool encrypted;
        try
        {
            // Counting rows in both databases proves they open as plain SQLite; a SqliteException
            // from either is taken to mean encrypted content.
            using (var m = Open(Path.Combine(chosen, "Manifest.db"))) Query(m, "SELECT COUNT(*) FROM Files", _ => { });
            var sms = InBackup(chosen, "HomeDomain-Library/SMS/sms.db");
            // A missing sms.db under its hashed name is also treated as encrypted.
            encrypted = !File.Exists(sms);
            if (!encrypted) using (var s = Open(sms)) Query(s, "SELECT COUNT(*) FROM message", _ => { });
        }
        catch (SqliteException) { encrypted = true; }

        return new BackupStatus(chosen, BackupDate(chosen), encrypted, inFlight && chosen != newest);
    }

    /// <summary>The result of looking at the machine's backups for a phone.</summary>
    public sealed record BackupStatus(string? Path, DateTime? Time, bool Encrypted, bool InProgress);

    /// <summary>
    /// Failures covered here come back as Problem text, with NeedsPassword for password cases,
    /// instead of an exception; the HistoryData is returned in every such case.
    /// </summary>
    public static HistoryData Load(string? backup = null, byte[]? backupKey = null)
    {
        var h = new HistoryData();
        backup ??= FindBackup();
        if (backup == null) { h.Problem = "No iPhone backup on this PC yet (Apple Devices app > Back Up Now)."; return h; }
        h.BackupPath = backup;
        h.BackupTime = BackupDate(backup);

        if (EncryptedBackup.IsEncrypted(backup))
        {
            h.Encrypted = true;
            // Without a key nothing is extracted; the caller is told a password is needed.
            if (backupKey == null) { h.NeedsPassword = true; h.Problem = "Your iPhone backup is encrypted: enter its password to see your history."; return h; }
            EncryptedBackup enc;
            // WrongPasswordException from the constructor means the supplied key no longer opens
            // the backup, so the password is asked for again.
            try { enc = new EncryptedBackup(backup, backupKey); }
            catch (WrongPasswordException) { h.NeedsPassword = true; h.Problem = "The backup password changed: enter it again to see your history."; return h; }
            // The locate callback below uses enc, which works only because LoadMessages calls it
            // synchronously before this block disposes enc.
            using (enc)
            {
                // Contacts load before messages so titles and sender names can resolve; LoadPhotos
                // needs the record-to-numbers map that LoadContacts returns.
                var ab = enc.Extract("HomeDomain", "Library/AddressBook/AddressBook.sqlitedb");
                if (ab != null)
                {
                    var people = LoadContacts(h, ab);
                    var ph = enc.Extract("HomeDomain", "Library/AddressBook/AddressBookImages.sqlitedb");
                    if (ph != null) LoadPhotos(h, ph, people);
                }

                var smsPlain = enc.Extract("HomeDomain", "Library/SMS/sms.db");
                if (smsPlain == null) { h.Problem = "Messages aren't in the backup."; return h; }

                // Attachments are looked up in MediaDomain by relative path; the callback yields
                // the encrypted file's path, key and size, or null when either the entry or the
                // file on disk is missing.
                LoadMessages(h, smsPlain, rel =>
                {
                    var f = enc.Find("MediaDomain", rel);   // null when never synced this backup
                    return f == null || !File.Exists(f.PathIn(backup)) ? null : (f.PathIn(backup), f.Key, f.Size);
                });
            }
            return h;
        }

        // Plain backup: LoadContacts and LoadPhotos both return quietly when their file is absent.
        var people2 = LoadContacts(h, InBackup(backup, "HomeDomain-Library/AddressBook/AddressBook.sqlitedb"));
        LoadPhotos(h, InBackup(backup, "HomeDomain-Library/AddressBook/AddressBookImages.sqlitedb"), people2);

        var sms = InBackup(backup, "HomeDomain-Library/SMS/sms.db");
        if (!File.Exists(sms)) { h.Problem = "Messages aren't in the backup."; return h; }

        // Plain attachment files need no key, so Key is null and Size is 0.
        LoadMessages(h, sms, rel =>
        {
            var p = InBackup(backup, "MediaDomain-" + rel);
            return File.Exists(p) ? (p, null, 0) : null;
        });
        return h;
    }

    /// <summary>
    /// Maps an attachment path relative to the device home to a file on disk with an optional key
    /// and size; null means it is not in the backup.
    /// </summary>
    private delegate (string Path, byte[]? Key, long Size)? Locate(string relativePath);

    /// <summary>Reads the decrypted sms.db: chats, members, attachments and messages.</summary>
    private static void LoadMessages(HistoryData h, string smsPath, Locate locate)
    {
        using var db = Open(smsPath);

        // Chats by ROWID; a null identifier becomes an empty string, and a style of 43 is what
        // marks a chat as a group here.
        var chats = new Dictionary<long, (string Id, string? Name, bool Group)>();
        Query(db, "SELECT ROWID, chat_identifier, display_name, style FROM chat",
            r => chats[r.GetInt64(0)] = (r.IsDBNull(1) ? "" : r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), !r.IsDBNull(3) && r.GetInt64(3) == 43));

        // Handle ids per chat; the chat gets a list even when a handle id is null.
        var members = new Dictionary<long, List<string>>();
        Query(db, "SELECT chj.chat_id, h.id FROM chat_handle_join chj JOIN handle h ON h.ROWID = chj.handle_id",
            r => { if (!members.TryGetValue(r.GetInt64(0), out var m)) members[r.GetInt64(0)] = m = []; if (!r.IsDBNull(1)) m.Add(r.GetString(1)); });

        var byChat = new Dictionary<long, Conversation>();
        var byKey = new Dictionary<string, Conversation>();
        foreach (var (id, c) in chats)
        {
            // One-to-one chats with the same normalized identifier share one "1:" key and so merge
            // into one conversation; groups stay separate by chat ROWID.
            var key = c.Group ? "g:" + id : "1:" + HistoryData.Norm(c.Id);
            if (!byKey.TryGetValue(key, out var conv))
            {
                // One-to-one: contact name, else the raw identifier. Group: display name when not
                // blank, else a title built from the members.
                var title = !c.Group ? h.NameFor(c.Id) ?? c.Id : !string.IsNullOrWhiteSpace(c.Name) ? c.Name : GroupTitle(h, members.GetValueOrDefault(id));
                byKey[key] = conv = new Conversation { Key = key, Title = title, IsGroup = c.Group, ReplyTo = c.Group ? null : c.Id,
                    Members = c.Group ? members.GetValueOrDefault(id)?.Distinct().ToList() ?? [] : [] };
                h.Conversations.Add(conv);
            }
            // Every chat ROWID maps to its conversation, so merged chats feed one message list.
            byChat[id] = conv;
        }

        // Filters and selected columns follow the columns this database's message table actually
        // has, using NULL or 0 for any that are absent.
        var cols = Columns(db, "message");
        var where = new List<string>();
        var hasTapbacks = cols.Contains("associated_message_type") && cols.Contains("associated_message_guid");
        // Only rows with no nonzero associated_message_type and, where the column exists,
        // item_type 0 are kept, so reaction rows are excluded here.
        if (cols.Contains("associated_message_type")) where.Add("(m.associated_message_type IS NULL OR m.associated_message_type = 0)");
        if (cols.Contains("item_type")) where.Add("m.item_type = 0");
        var attach = cols.Contains("cache_has_attachments") ? "m.cache_has_attachments" : "0";
        var body = cols.Contains("attributedBody") ? "m.attributedBody" : "NULL";
        var guidCol = cols.Contains("guid") ? "m.guid" : "NULL";

        // Attachments load before messages, keyed by message ROWID.
        var attachments = LoadAttachments(db, h, locate);
        var byGuid = new Dictionary<string, ChatMessage>();
        string Maybe(string c) => cols.Contains(c) ? "m." + c : "NULL";          // columns absent on older iOS
        // Ordering by m.date makes each conversation's list chronological; the ordinals 0 to 12
        // read below follow this select list.
        Query(db, $"SELECT cmj.chat_id, m.date, m.is_from_me, m.text, {body}, h.id, {attach}, m.ROWID, {guidCol}, {Maybe("date_delivered")}, {Maybe("date_read")}, {Maybe("is_delivered")}, {Maybe("service")} FROM message m " +
                  "JOIN chat_message_join cmj ON cmj.message_id = m.ROWID LEFT JOIN handle h ON h.ROWID = m.handle_id" +
                  (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + " ORDER BY m.date",
            r =>
            {
                // A null or zero timestamp means the time was not recorded.
                DateTime? Stamp(int i) => !r.IsDBNull(i) && r.GetInt64(i) != 0 ? AppleTime(r.GetInt64(i)) : null;

                // Messages joined to a chat that was not loaded are dropped.
                if (!byChat.TryGetValue(r.GetInt64(0), out var conv)) return;
                // The text column wins; attributedBody is decoded only when text is empty after
                // Clean, and the two counters record which source supplied the words.
                var text = Clean(r.IsDBNull(3) ? null : r.GetString(3));
                if (!string.IsNullOrEmpty(text)) h.FromTextColumn++;
                else if (!r.IsDBNull(4) && Clean(DecodeAttributedBody((byte[])r.GetValue(4))) is { Length: > 0 } fromBlob)
                { text = fromBlob; h.FromAttributedBody++; }

                // A message with no attachment rows gets an empty list.
                var atts = attachments.GetValueOrDefault(r.GetInt64(7)) ?? new List<Attachment>();
                if (string.IsNullOrEmpty(text))
                {
                    // No words: keep it when it carries attachments, otherwise count it and skip it.
                    if (atts.Count > 0) { text = ""; h.AttachmentOnly++; }
                    else if (!r.IsDBNull(6) && r.GetInt64(6) != 0) { text = "[Attachment]"; h.AttachmentOnly++; }
                    else
                    {
                        // Skipped rows are tallied; for those with a blob, up to six bytes after
                        // the NSString marker are counted by their hex value, or under "no
                        // NSString" when the marker is absent.
                        h.Empty++;
                        if (!r.IsDBNull(4))
                        {
                            h.EmptyWithBlob++;
                            var blob = (byte[])r.GetValue(4);
                            var at = blob.AsSpan().IndexOf("NSString"u8);
                            var shape = at < 0 ? "no NSString" : Convert.ToHexString(blob.AsSpan(at + 8, Math.Min(6, blob.Length - at - 8)).ToArray());
                            h.EmptyBlobShapes[shape] = h.EmptyBlobShapes.GetValueOrDefault(shape) + 1;
                        }
                        return;
                    }
                }

                // Sender stays null for own messages and when the handle is missing; otherwise it
                // is the contact name or the raw handle id.
                var fromMe = !r.IsDBNull(2) && r.GetInt64(2) != 0;
                var who = fromMe || r.IsDBNull(5) ? null : r.GetString(5);
                var guid = r.IsDBNull(8) ? null : r.GetString(8);
                // Delivery and read details are kept only for messages from this device.
                var msg = new ChatMessage
                {
                    Time = AppleTime(r.GetInt64(1)),
                    FromMe = fromMe,
                    Text = text,
                    Sender = who != null ? h.NameFor(who) ?? who : null,
                    Attachments = atts,
                    Guid = guid,
                    DeliveredAt = fromMe ? Stamp(9) : null,
                    ReadAt = fromMe ? Stamp(10) : null,
                    Delivered = fromMe && !r.IsDBNull(11) && r.GetInt64(11) != 0,
                    Service = r.IsDBNull(12) ? null : r.GetString(12),
                };
                conv.Messages.Add(msg);
                // A later row with the same guid replaces the earlier one in the lookup that
                // tapbacks use.
                if (guid != null) byGuid[guid] = msg;
            });

        // Reactions attach only after every kept message is indexed by guid.
        if (hasTapbacks) LoadTapbacks(db, h, byGuid, cols.Contains("associated_message_emoji"));

        // Conversations left with no kept messages are dropped, and the rest are ordered newest
        // first by LastTime.
        h.Conversations.RemoveAll(c => c.Messages.Count == 0);
        h.Conversations.Sort((a, b) => b.LastTime.CompareTo(a.LastTime));
    }

    /// <summary>Reactions live in their own rows (new iOS), and each names its target by guid.</summary>
    private static void LoadTapbacks(SqliteConnection db, HistoryData h, Dictionary<string, ChatMessage> byGuid, bool hasEmoji)
    {
        var emojiCol = hasEmoji ? "m.associated_message_emoji" : "NULL";
        // Reaction rows come in date order, so a person's later change or removal is applied after
        // their earlier one.
        Query(db, "SELECT m.associated_message_guid, m.associated_message_type, m.is_from_me, h.id, " + emojiCol + " FROM message m LEFT JOIN handle h ON h.ROWID = m.handle_id " +
                  "WHERE m.associated_message_type BETWEEN 2000 AND 3006 ORDER BY m.date", r =>
        {
            if (r.IsDBNull(0)) return;
            var target = r.GetString(0);
            var slash = target.IndexOf('/');
            // The target guid is whatever follows the first slash, or follows a "bp:" prefix;
            // "p:0/ABC" gives "ABC". Reactions to messages that were not loaded are ignored.
            target = slash >= 0 ? target[(slash + 1)..] : target.StartsWith("bp:") ? target[3..] : target;
            if (!byGuid.TryGetValue(target, out var msg)) return;

            var kind = r.GetInt64(1);
            var who = !r.IsDBNull(2) && r.GetInt64(2) != 0 ? "You" : r.IsDBNull(3) ? "Someone" : h.NameFor(r.GetString(3)) ?? r.GetString(3);
            // A 3000-range kind maps to its 2000-range counterpart, so 3001 finds the same emoji
            // as 2001; kind 2006 takes its emoji from the row instead of the table.
            var baseKind = kind >= 3000 ? kind - 1000 : kind;                    // 3000s are removals
            var emoji = baseKind == 2006 ? (r.IsDBNull(4) ? null : r.GetString(4)) : TapbackEmoji.GetValueOrDefault(baseKind);
            // Kinds missing from the table, and 2006 rows with no emoji, are skipped.
            if (emoji == null) return;
            // A message never holds two of the same person's reactions, so the latest replaces: that
            // matches Messages showing one updated reaction rather than stacking every change.
            msg.Reactions.RemoveAll(x => x.Who == who);
            // Removal rows only clear that person's reaction; adds and removals both increment
            // Tapbacks.
            if (kind < 3000) msg.Reactions.Add(new Reaction(emoji, who));
            h.Tapbacks++;
        });
    }

    /// <summary>sms.db attachment rows join to files under Library/SMS/Attachments.</summary>
    private static Dictionary<long, List<Attachment>> LoadAttachments(SqliteConnection db, HistoryData h, Locate locate)
    {
        var map = new Dictionary<long, List<Attachment>>();
        // Without a hide_attachment column no attachment counts as hidden.
        var hasHide = Columns(db, "attachment").Contains("hide_attachment");
        Query(db, "SELECT j.message_id, a.filename, a.mime_type, a.transfer_name, " +
                  (hasHide ? "COALESCE(a.hide_attachment, 0)" : "0") + " FROM message_attachment_join j JOIN attachment a ON a.ROWID = j.attachment_id ORDER BY j.message_id, a.ROWID",
            r =>
            {
                var raw = r.IsDBNull(1) ? "" : r.GetString(1);
                var name = r.IsDBNull(3) ? Path.GetFileName(raw) : r.GetString(3);
                // Hidden attachments and .pluginPayloadAttachment files are skipped before any
                // counting.
                if (r.GetInt64(4) != 0 || name.EndsWith(".pluginPayloadAttachment", StringComparison.OrdinalIgnoreCase)) return;
                // Without a stored mime type the extension table is used, then
                // application/octet-stream; "IMG.HEIC" gives image/heic because the table ignores
                // case.
                var mime = !r.IsDBNull(2) ? r.GetString(2)
                    : MimeByExtension.GetValueOrDefault(Path.GetExtension(name)) ?? "application/octet-stream";

                // filename is stored as "~/Library/SMS/Attachments/xx/yy/GUID/file" or as an absolute path.
                var rel = raw.StartsWith("~/") ? raw[2..] : raw.StartsWith("/var/mobile/") ? raw["/var/mobile/".Length..] : raw;
                // "~/Library/SMS/..." and "/var/mobile/Library/SMS/..." both become
                // "Library/SMS/..." before lookup; an empty filename is never looked up.
                var located = rel.Length > 0 ? locate(rel) : null;
                var found = located?.Path;
                // An attachment missing from the backup is still listed with a null path, so the
                // totals compare listed against found.
                var att = new Attachment(found, mime, name, located?.Key, located?.Size ?? 0);
                h.AttachmentsTotal++;
                if (found != null) h.AttachmentsInBackup++;
                if (att.IsImage) { h.ImagesTotal++; if (found != null) h.ImagesInBackup++; }

                if (!map.TryGetValue(r.GetInt64(0), out var list)) map[r.GetInt64(0)] = list = new();
                list.Add(att);
            });
        return map;
    }

    /// <summary>
    /// Fills h.Contacts and h.Raw keyed by normalized number, and returns each person's normalized
    /// numbers by record id for LoadPhotos; a missing or unreadable database gives an empty map.
    /// </summary>
    private static Dictionary<long, List<string>> LoadContacts(HistoryData h, string path)
    {
        var people = new Dictionary<long, List<string>>();
        if (!File.Exists(path)) return people;
        try
        {
            using var db = Open(path);
            Query(db, "SELECT p.First, p.Last, p.Organization, v.value, p.ROWID FROM ABPerson p " +
                      "JOIN ABMultiValue v ON v.record_id = p.ROWID WHERE v.property IN (3, 4) AND v.value IS NOT NULL",
                r =>
                {
                    // Name is first and last name joined by a space, else the organization; First
                    // "Ana" with a null Last gives "Ana".
                    var name = string.Join(" ", new[] { r.IsDBNull(0) ? null : r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1) }
                        .Where(s => !string.IsNullOrWhiteSpace(s))).Trim();
                    if (name.Length == 0 && !r.IsDBNull(2)) name = r.GetString(2).Trim();
                    var key = HistoryData.Norm(r.GetString(3));
                    // TryAdd keeps the first name seen for a number; people with no name still
                    // have their numbers recorded for photos.
                    if (name.Length > 0 && key.Length > 0) { h.Contacts.TryAdd(key, name); h.Raw.TryAdd(key, r.GetString(3)); }
                    if (key.Length > 0)
                    {
                        if (!people.TryGetValue(r.GetInt64(4), out var nums)) people[r.GetInt64(4)] = nums = [];
                        nums.Add(key);
                    }
                });
        }
        catch (SqliteException) { /* contacts are a nice-to-have */ }
        return people;
    }

    /// <summary>
    /// Matches thumbnails to people by address book record and stores each under every
    /// normalized number that person has.
    /// </summary>
    private static void LoadPhotos(HistoryData h, string path, Dictionary<long, List<string>> people)
    {
        if (!File.Exists(path) || people.Count == 0) return;
        try
        {
            using var db = Open(path);
            // Rows come ordered by format and TryAdd keeps the first image per number, so the
            // lowest format value wins.
            Query(db, "SELECT record_id, data FROM ABThumbnailImage WHERE data IS NOT NULL ORDER BY format",
                r =>
                {
                    if (!people.TryGetValue(r.GetInt64(0), out var nums)) return;
                    var file = (byte[])r.GetValue(1);
                    // Blobs under 64 bytes are ignored.
                    if (file.Length < 64) return;
                    foreach (var n in nums) h.Photos.TryAdd(n, file);
                });
        }
        catch (Exception) { /* photos are a nice-to-have */ }
    }

    /// <summary>
    /// Up to four names, then a count of the rest: six members give "A, B, C, D +2"; null or empty
    /// gives "Group".
    /// </summary>
    private static string GroupTitle(HistoryData h, List<string>? members)
    {
        if (members is not { Count: > 0 }) return "Group";
        var names = members.Take(4).Select(m => h.NameFor(m) ?? m);
        return string.Join(", ", names) + (members.Count > 4 ? $" +{members.Count - 4}" : "");
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it.
    /// </summary>
    public static SqliteConnection Open(string path)
    {
        // Read-only and unpooled, so the file is released as soon as the connection closes.
        var conn = new SqliteConnection("Data Source=" + new Uri(path).AbsoluteUri + "?immutable=1;Mode=ReadOnly;Pooling=False");
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Reads Last Backup Date from Info.plist as UTC and converts it to local time; when the file
    /// raises IOException, lacks the key or the date won't parse, the folder's last write time is
    /// used.
    /// </summary>
    public static DateTime BackupDate(string backup)
    {
        try
        {
            var info = File.ReadAllText(Path.Combine(backup, "Info.plist"));
            var m = System.Text.RegularExpressions.Regex.Match(info,
                @"<key>Last Backup Date</key>\s*<date>([^<]+)</date>");
            if (m.Success && DateTime.TryParse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var dt))
                return dt.ToLocalTime();
        }
        catch (IOException) { }
        return Directory.GetLastWriteTime(backup);
    }

    /// <summary>
    /// Runs sql and calls row once per result row; the reader is valid only inside the callback.
    /// </summary>
    private static void Query(SqliteConnection db, string sql, Action<SqliteDataReader> row)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        while (r.Read()) row(r);
    }

    private static HashSet<string> Columns(SqliteConnection db, string table)
    {
        var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Query(db, "PRAGMA table_info(" + table + ")", r => cols.Add(r.GetString(1)));
        return cols;
    }

    /// <summary>
    /// Strips U+FFFC and U+FFFD and trims; null stays null.
    /// </summary>
    private static string? Clean(string? s) => s?.Replace("\uFFFC", "").Replace("\uFFFD", "").Trim();

    /// <summary>
    /// Texts Messages wrote as rich text (bold, mentions) keep plain message.text empty.
    /// The words sit after the NSString class marker inside the typedstream blob.
    /// </summary>
    public static string? DecodeAttributedBody(byte[]? b)
    {
        if (b == null) return null;
        var at = b.AsSpan().IndexOf("NSString"u8);
        if (at < 0) return null;
        // The length byte sits five bytes past the end of the marker.
        var i = at + "NSString".Length + 5;
        if (i >= b.Length) return null;
        int len = b[i++];
        // 0x81 means a two-byte little-endian length follows and 0x82 a four-byte one; any other
        // byte is the length itself. Bytes 81 2C 01 give 300.
        if (len == 0x81) { if (i + 2 > b.Length) return null; len = b[i] | (b[i + 1] << 8); i += 2; }
        else if (len == 0x82) { if (i + 4 > b.Length) return null; len = b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24); i += 4; }
        // A four-byte length with the top bit set turns negative, and any length that overruns the
        // blob gives null.
        if (len < 0 || i + len > b.Length) return null;
        return Encoding.UTF8.GetString(b, i, len);
    }

    /// <summary>Apple stores seconds since 2001-01-01 (or nanoseconds on newer databases).</summary>
    private static DateTime AppleTime(long v)
    {
        // Values above 100 billion are taken as nanoseconds, so 700,000,000,000,000,000 becomes
        // 700,000,000 seconds; smaller values are already seconds.
        var seconds = v > 100_000_000_000 ? v / 1e9 : v;
        return new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime();
    }

    /// <summary>Tapback kinds recorded beside a message, 2000-2005 added and 2006 being an emoji.</summary>
    private static readonly Dictionary<long, string> TapbackEmoji = new()
    {
        [2000] = "❤\uFE0F", [2001] = "👍", [2002] = "👎", [2003] = "😂", [2004] = "‼\uFE0F", [2005] = "❓",
    };

    /// <summary>
    /// Used only when an attachment row has no mime type; keys match regardless of case.
    /// </summary>
    private static readonly Dictionary<string, string> MimeByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".heic"] = "image/heic", [".heif"] = "image/heif", [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg", [".png"] = "image/png", [".gif"] = "image/gif", [".webp"] = "image/webp",
        [".mov"] = "video/quicktime", [".mp4"] = "video/mp4", [".m4v"] = "video/mp4",
        [".caf"] = "audio/x-caf", [".m4a"] = "audio/mp4", [".amr"] = "audio/amr",
        [".vcf"] = "text/vcard", [".pdf"] = "application/pdf",
    };
}
