/*
 * Merges incoming texts into the conversation history and keeps the window's list, title, tray
 * text, header and persisted state in step with them. ApplyIncoming matches each text to a
 * conversation by address, then by title for addressless notifications, and otherwise creates one.
 * It drops duplicates and hidden texts, turns reaction texts into reactions, and stores the rest
 * in LiveStore and the conversation. It then counts unread, raises popups and sound, and queues
 * auto-replies before calling SaveState and RefreshList. RefreshList runs Search and may call
 * ShowConversation, which swaps drafts, shows the message window and calls UpdateHeader. Reactions
 * and pins sent from here are saved through MyReactions and PinnedMessages, keyed by conversation
 * key and PinnedMessages.IdOf.
 */
using System.Collections;
using System.Text.Json;
using Pelravia.Shared;

namespace Pelravia;

// ---------------------------------------------------------------------------
// The main window: conversation list, message reader, history search.
// ---------------------------------------------------------------------------

internal sealed partial class MainForm : Form
{
    void ApplyIncoming(List<IncomingText> texts)
    {
        // firstPoll is read and cleared before the empty-list check, so only the very first call
        // sees true, even if that call brings no texts.
        var first = firstPoll;
        firstPoll = false;
        if (texts.Count == 0 || IsDisposed) return;
        // A snapshot taken before the loop raises state.LastSeen, so backlog texts are compared
        // against what was seen before this batch.
        var wasLastSeen = state.LastSeen;
        var sound = false;
        var quiet = state.Quiet.IsActive(DateTime.Now);
        var winQuiet = Sounds.WindowsWantsQuiet();
        // autoReplyTo is a shared field; it is cleared here and refilled with at most one entry
        // per conversation for this batch.
        autoReplyTo.Clear();
        foreach (var t in texts)
        {
            var conv = t.Address.Length > 0 ? history.Find(t.Address) : null;
            // A phone notification has no address at all. Matching it to a conversation by
            // name is a guess, and getting it wrong adds a phantom message or a whole
            // contact while leaving the real one unread, so only accept a single-contact
            // chat whose title matches; anything else becomes "Unknown".
            if (conv == null && t.Address.Length == 0 && t.Name is not null)
                conv = history.Conversations.FirstOrDefault(
                    x => !x.IsGroup && x.Title == t.Name);
            if (conv == null)
            {
                // An addressless text with no name goes under "Unknown". Otherwise the key is "1:"
                // plus HistoryData.Norm of the address, or of the name when there is no address.
                var who = t.Address.Length > 0 ? t.Address : t.Name ?? "Unknown";
                conv = FindOrCreate("1:" + HistoryData.Norm(who),
                    t.Address.Length > 0 ? t.Address : null, t.Name ?? who);
            }
            // LastSeen only moves forward, and it moves even for texts that are skipped below as
            // duplicates.
            if (t.Time > state.LastSeen) state.LastSeen = t.Time;
            // Hushed means quiet hours are on and this conversation isn't allowed through them.
            // Later it suppresses the sound, and popups only when MutePopups is set.
            var hushed = quiet && !ComesThroughQuiet(conv.Key);
            // The copy arriving over Bluetooth can be a little out of step with the
            // notification for the same message, so compare by the words, not by the
            // minute they were stamped.
            if (conv.Messages.Any(m => LiveStore.SameText(m, false, t.Text, t.Time))) continue;
            // A text that HiddenTexts holds for this conversation is dropped before it can be
            // stored or counted.
            if (HiddenTexts.Holds(conv.Key, new ChatMessage { Time = t.Time, FromMe = false, Text = t.Text })) continue;
            // Emoji reactions arrive as plain words in quotes ("Loved “hi”") rather than
            // anything iMessage tells us about; append one to the message it reacts to.
            if (Tapbacks.Apply(conv, t.Text, conv.Title, t.Time))
            {
                // The LiveStore entry is skipped when one with the same key and text lies within 5
                // minutes. A stored 10:00 copy blocks one arriving at 10:04, but not one at 10:06.
                if (!LiveStore.Load().Any(e => e.Key == conv.Key && e.Text == t.Text
                        && Math.Abs((e.Time - t.Time).TotalMinutes) < 5))
                    LiveStore.Append(new LiveEntry { Key = conv.Key, Address = conv.ReplyTo,
                        Title = conv.Title, Time = t.Time, FromMe = false, Text = t.Text });
                if (conv == current) chat.RefreshLayout();
                // A reaction can raise a popup but never the batch sound, and it never adds to
                // Unread.
                if (t.IsNew && (conv != current || ActiveForm != this) && !winQuiet && !IsMuted(conv.Key)
                    && (!hushed || !state.Quiet.MutePopups)) ShowPopup(conv, t.Text);
                continue;
            }
            var msg = new ChatMessage
            {
                Time = t.Time, FromMe = false, Text = t.Text, Live = true, Sender = conv.Title,
            };
            // Keep a local copy so the next sync against a backup that lacks this message
            // doesn't take it away again.
            LiveStore.Append(new LiveEntry { Key = conv.Key, Address = conv.ReplyTo,
                Title = conv.Title, Time = t.Time, FromMe = false, Text = t.Text });
            // The value returned by Add is passed to ShowAdded, which draws the message only when
            // this conversation is on screen.
            var added = conv.Add(msg);
            if (conv == current) ShowAdded(conv, msg, added);
            var looking = conv == current && ActiveForm == this;
            // A notification not yet in the backup, or a message in the gap between the
            // last backup and the live feed connecting (it hasn't arrived yet), still
            // counts as new.
            // Only messages newer than everything we had before the sync count. Opening
            // this window is what makes "seen" that far, so comparing against the future
            // LastSeen would skip a damaged row stamped a moment earlier.
            var newSinceLastSeen = !t.IsNew && first && wasLastSeen != default && t.Time > wasLastSeen;
            // Unread is not raised while the user is looking at this conversation in the active
            // window.
            if ((t.IsNew || newSinceLastSeen) && !looking) conv.Unread++;
            // Only the first qualifying text per conversation in a batch triggers an auto-reply.
            if (t.IsNew && state.AutoReply.ShouldReply(conv, t.Text)
                        && !autoReplyTo.Any(x => x.Item1 == conv)) autoReplyTo.Add((conv, t.Text));
            // Backlog texts and texts being read stop here, so only live arrivals in an unseen
            // conversation reach sound and popup.
            if (!t.IsNew || looking) continue;
            if (IsMuted(conv.Key)) continue;
            if (!hushed) sound = true;
            if (!winQuiet && (!hushed || !state.Quiet.MutePopups)) ShowPopup(conv, t.Text);
        }
        // At most one sound plays per batch, however many texts arrived.
        if (sound && !winQuiet) Sounds.Play(state.Sound);
        if (autoReplyTo.Count > 0)
        {
            // The pending list is copied and cleared because the async lambda runs later through
            // BeginInvoke, and the replies are then awaited one after another.
            var batch = autoReplyTo.ToList();
            autoReplyTo.Clear();
            BeginInvoke(new Action(async () => { foreach (var (conv, text) in batch) await AutoReplyAsync(conv, text); }));
        }
        SaveState();
        RefreshList();
    }

    void ShowPopup(Conversation c, string text)
    {
        // The popup lifetime is set on ReplyPopup itself before each popup, so a change to
        // PopupSeconds applies to the next one.
        if (!state.PopupOn) return;
        ReplyPopup.LifeSeconds = state.PopupSeconds;
        // Replying from the popup is offered only for one-to-one chats that have an address.
        // Opening it clears the search so the conversation is sure to be listed.
        var canReply = !c.IsGroup && c.ReplyTo is not null;
        new ReplyPopup(c.Key, c.Title, text, canReply,
            t => SendToAsync(c, t),
            () => { ShowFromTray(); search.Text = ""; ShowConversation(c); RefreshList(); })
        .ShowInCorner();
    }

    void SaveState()
    {
        // Unread is rebuilt from scratch, so conversations at zero drop out of the saved
        // dictionary.
        state.Unread = history.Conversations.Where(c => c.Unread > 0)
            .ToDictionary(c => c.Key, c => c.Unread);
        // Only touch Pinned once conversations are loaded; before that it would strip
        // valid pins.
        var keys = history.Conversations.Select(c => c.Key).ToHashSet();
        // Pins whose conversation no longer exists are pruned only after a load that succeeded and
        // produced conversations.
        if (history.Problem is null && history.Conversations.Count > 0) state.Pinned.RemoveAll(k => !keys.Contains(k));
        state.Save();
        UpdateTitle();
    }

    void UpdateQuietStatus()
    {
        var on = state.Quiet.IsActive(DateTime.Now);
        quietStatus.Visible = on;
        if (on)
        {
            quietStatus.Text = $"Quiet until {state.Quiet.EndsAt(DateTime.Now):h:mm tt}   ";
            // The moon icon is drawn once and kept, and it is redrawn only if Image is cleared.
            if (quietStatus.Image is null)
                quietStatus.Image = Icons.Draw("moon", LogicalToDeviceUnits(18), Icons.Style.Glossy, Theme.Text, Theme.Dark);
        }
        UpdateTitle();
    }

    void UpdateTitle()
    {
        var unread = history.Conversations.Count(c => c.Unread > 0);
        var appName = demo ? "Pelravia™ (demo data)" : "Pelravia™";
        // The count is of conversations with unread messages, not of messages. With 3 such
        // conversations in quiet hours, the tray reads "Pelravia™: 3 unread (quiet)".
        Text = unread > 0 ? $"{appName} ({unread})" : appName;
        var quiet = state.Quiet.IsActive(DateTime.Now) ? " (quiet)" : "";
        tray.Text = (unread > 0 ? $"Pelravia™: {unread} unread" : "Pelravia™") + quiet;
    }

    /// <summary>
    /// Keeps only the digits, so "(555) 12-3" gives "555123" and null gives "".
    /// </summary>
    static string Digits(string? s) =>
        s is null ? "" : new string(s.Where(char.IsDigit).ToArray());

    /// <summary>Conversations matching the search: by name or number first, then by the
    /// newest message holding the words.</summary>
    List<Entry> Search(IEnumerable<Conversation> all, string q)
    {
        // Without a query, pinned conversations come first in their pin order, since unpinned ones
        // sort as int.MaxValue, and each group is then ordered newest first.
        if (q.Length == 0)
            return all.OrderBy(c => { var k = state.Pinned.IndexOf(c.Key); return k < 0 ? int.MaxValue : k; })
                .ThenByDescending(c => c.LastTime)
                .Select(c => new Entry(c, null)).ToList();
        // A query such as "555-12" is treated as a number because it has 5 digits. "55" has too
        // few digits, and "55a" contains a letter, so neither is.
        var numberLike = q.All(ch => char.IsDigit(ch) || " +-().".Contains(ch)) && Digits(q).Length >= 3;
        var digits = Digits(q);
        var byName = new List<Entry>();
        var byText = new List<Entry>();
        foreach (var c in all)
        {
            // A title or number match wins, and such a conversation is not searched by text.
            // Digits of a null ReplyTo is "", which cannot contain 3 or more digits.
            if (c.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (c.ReplyTo?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                || numberLike && Digits(c.ReplyTo).Contains(digits))
            {
                byName.Add(new Entry(c, null));
            }
            else if (q.Length >= 2)
            {
                // The scan runs from the newest message backwards and stops at the first hit, so
                // each conversation appears once with its most recent match.
                for (var i = c.Messages.Count - 1; i >= 0; i--)
                {
                    if (!c.Messages[i].Text.Contains(q, StringComparison.OrdinalIgnoreCase)) continue;
                    byText.Add(new Entry(c, c.Messages[i]));
                    break;
                }
            }
        }
        var result = new List<Entry>();
        result.AddRange(byName.OrderByDescending(e => e.Conv.LastTime));
        // Match is always set for text hits, so the null-forgiving access holds.
        result.AddRange(byText.OrderByDescending(e => e.Match!.Time));
        return result;
    }

    void RefreshList()
    {
        var q = search.Text.Trim();
        var found = Search(history.Conversations, q);
        shown = found.Select(e => e.Conv).ToList();
        // suppressSelect is held true while the list is refilled and reselected in code, and again
        // below when the first result is selected.
        suppressSelect = true;
        convList.BeginUpdate();
        convList.Items.Clear();
        convList.Items.AddRange(found.Cast<object>().ToArray());
        var at = current is null ? -1 : found.FindIndex(e => e.Conv == current);
        if (at >= 0) convList.SelectedIndex = at;
        convList.EndUpdate();
        suppressSelect = false;
        noResults.Visible = found.Count == 0 && q.Length > 0;
        // When the search hides the open conversation, the first result is opened at its match,
        // with the compose box left unfocused.
        if (q.Length > 0 && at < 0 && found.Count > 0)
        {
            suppressSelect = true;
            convList.SelectedIndex = 0;
            suppressSelect = false;
            ShowConversation(found[0].Conv, found[0].Match, false);
        }
        else if (q.Length > 0 && at >= 0 && found[at].Match is { } match
                 && (searchJumped.convo != current || searchJumped.text != q))
        {
            // Only jump to the match once per search, so scrolling away stays put.
            chat.Highlight(match);
        }
        // Recording the conversation and query means the highlight fires once per search, not on
        // every refresh.
        searchJumped = (current, q);
    }

    Rectangle NumberRect()
    {
        // There is no number area for groups, chats without an address, or chats whose title is
        // the number itself, which matches the header UpdateHeader builds.
        if (current is not { IsGroup: false, ReplyTo: { } number } c || number == c.Title) return Rectangle.Empty;
        // The number starts after the title plus NumberGap, measured with the same flags as the
        // text.
        var x = header.Padding.Left + TextRenderer.MeasureText(c.Title + NumberGap, header.Font, Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
        return TextRect(x, number);
    }

    Rectangle NameRect() =>
        current is null ? Rectangle.Empty : TextRect(header.Padding.Left, current.Title);

    Rectangle TextRect(int left, string text)
    {
        var size = TextRenderer.MeasureText(text, header.Font, Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        // The box is vertically centred with a 4 pixel margin all round. Text of 100 by 16 in a
        // 40-high header gives (left-4, 8, 108, 24).
        return new Rectangle(left - 4, (header.Height - size.Height) / 2 - 4, size.Width + 8, size.Height + 8);
    }

    /// <summary>The name (and number) in the header under the pointer, for copying.</summary>
    string? CopyableAt(Point p)
    {
        if (current is null) return null;
        var number = NumberRect();
        // The union covers the name, the gap and the number, so a click anywhere between them
        // copies both.
        var area = number.IsEmpty ? NameRect() : Rectangle.Union(NameRect(), number);
        if (!area.Contains(p)) return null;
        return number.IsEmpty ? current.Title : current.Title + " " + current.ReplyTo;
    }

    void UpdateHeader(Conversation c)
    {
        // The subtitle is "group" for groups and the number when it differs from the title;
        // otherwise nothing is shown.
        var sub = c.IsGroup ? "group" : c.ReplyTo != null && c.ReplyTo != c.Title ? c.ReplyTo : null;
        var scheduled = ScheduleStore.Load().Count(s => s.Key == c.Key);
        header.Text = c.Title + (sub != null ? NumberGap + sub : "")
            + (scheduled > 0 ? $"   ·   🕒 {scheduled} scheduled" : "");
        pinnedHere = PinnedMessages.Load().Where(p => p.Key == c.Key).ToList();
        pinsButton.Visible = c.Messages is { Count: > 0 };
        toggleTip.SetToolTip(pinsButton, pinnedHere.Count switch
        {
            0 => "Pinned messages (none yet)",
            1 => "1 pinned message in this conversation",
            var n => $"{n} pinned messages in this conversation",
        });
        chat.Invalidate();
        // Save-contact appears only for a one-to-one number that has no known name.
        saveContact.Visible = !c.IsGroup && c.ReplyTo != null && history.NameFor(c.ReplyTo) == null;
    }

    void ShowConversation(Conversation? c, ChatMessage? match = null, bool focusCompose = true)
    {
        // Find and dictation are closed only when switching to a different conversation.
        if (c != current && findBar.Visible) CloseFind();
        if (c != current) StopDictation(true);
        current = c;
        if (draftOwner != c)
        {
            // The outgoing draft is stored before the new one loads, so typing is kept per
            // conversation.
            if (draftOwner != null) StoreDraft(draftOwner);
            LoadDraft(c);
        }
        findButton.Visible = c != null;
        exportButton.Visible = csvButton.Visible = c?.Messages is { Count: > 0 };
        if (c == null)
        {
            header.Text = "";
            saveContact.Visible = false;
            chat.SetMessages(Array.Empty<ChatMessage>(), false);
            compose.Enabled = send.Enabled = emoji.Enabled = scheduleButton.Enabled
                = templatesButton.Enabled = micButton.Enabled = false;
            return;
        }
        // Unread is cleared only when the window is visible and active, so a conversation opened
        // in the background stays unread.
        if (c.Unread > 0 && Visible && ActiveForm == this)
        {
            c.Unread = 0;
            SaveState();
        }
        convList.Invalidate();
        // The newest MaxShown messages, reaching further back when a search hit is older.
        var at = match == null ? -1 : c.Messages.IndexOf(match);
        // If MaxShown were 200, a 500-message conversation would start at index 300. A search hit
        // at index 120 pulls the start back to 120 minus LoadMore, but never below 0.
        var from = Math.Max(0, c.Messages.Count - MaxShown);
        if (at >= 0 && at < from) from = Math.Max(0, at - LoadMore);
        UpdateHeader(c);
        ShowWindow(c, from);
        if (match != null) chat.Highlight(match);
        var canReply = !c.IsGroup && c.ReplyTo != null;
        // Composing tools follow the same one-to-one-with-address rule as popup replies.
        compose.Enabled = send.Enabled = emoji.Enabled = scheduleButton.Enabled
            = templatesButton.Enabled = micButton.Enabled = canReply;
        compose.PlaceholderText = canReply ? "Text message" : "Replying to group chats isn't possible over Bluetooth";
        if (canReply && focusCompose) compose.Focus();
    }

    /// <summary>Turns reaction texts in the history ("Loved “hi”") into reactions on the
    /// messages they refer to.</summary>
    void ReactionTextsToReactions()
    {
        var count = 0;
        foreach (var conv in history.Conversations)
        {
            List<ChatMessage>? absorbed = null;
            foreach (var m in conv.Messages)
            {
                // Only messages that start with a capital letter and parse as reactions are tried.
                // The reactor is "You" for own messages, else the sender or the title.
                if (m.Text.Length > 0 && char.IsUpper(m.Text[0]) && Tapbacks.Parse(m.Text) is not null
                    && Tapbacks.Apply(conv, m.Text, m.FromMe ? "You" : m.Sender ?? conv.Title, m.Time))
                    (absorbed ??= new List<ChatMessage>()).Add(m);
            }
            if (absorbed == null) continue;
            // Absorbed messages are removed after the scan, because removing them while
            // enumerating conv.Messages would throw.
            foreach (var m in absorbed) conv.Messages.Remove(m);
            count += absorbed.Count;
        }
        Program.Log($"reaction texts shown as reactions: {count}");
        // Only non-live own messages are counted, so these figures describe the backup alone.
        var mine = history.Conversations.SelectMany(c => c.Messages).Where(m => m.FromMe && !m.Live).ToList();
        Program.Log($"receipts in backup: my messages {mine.Count}, read {mine.Count(m => m.ReadAt.HasValue)}, "
            + $"delivered {mine.Count(m => m.Delivered || m.DeliveredAt.HasValue)}");
    }

    /// <summary>Puts back the reactions sent from here, which the backup doesn't hold.</summary>
    void ApplyMyReactions()
    {
        var mine = MyReactions.Load();
        if (mine.Count == 0) return;
        foreach (var conv in history.Conversations)
        {
            // One emoji per message id is expected, which ReactAsync keeps by removing before
            // adding.
            var byId = mine.Where(r => r.Key == conv.Key).ToDictionary(r => r.Id, r => r.Emoji);
            if (byId.Count == 0) continue;
            foreach (var m in conv.Messages)
            {
                if (!byId.TryGetValue(PinnedMessages.IdOf(m), out var chosen)) continue;
                // Any earlier reaction by "You" is replaced, so a message carries at most one
                // reaction of the user's own.
                m.Reactions.RemoveAll(x => x.Who == "You");
                m.Reactions.Add(new Reaction(chosen, "You"));
            }
        }
    }

    async Task ReactAsync(Conversation c, ChatMessage m, string emoji)
    {
        if (c.ReplyTo == null) return;
        if (link == null)
        {
            MessageBox.Show(this, "The iPhone isn't connected over Bluetooth right now.", "Pelravia");
            return;
        }
        // Choosing the same reaction again takes it back.
        var takeBack = m.Reactions.Any(r => r.Who == "You" && r.Emoji == emoji);
        var text = takeBack ? Tapbacks.BuildRemove(emoji, m) : Tapbacks.Build(emoji, m);
        try
        {
            // Local reactions and MyReactions change only after the send succeeds. On failure the
            // message is left as it was.
            await link.SendAsync(c.ReplyTo, text);
        }
        catch (Exception e)
        {
            MessageBox.Show(this, "Couldn't send the reaction: " + e.Message, "Pelravia",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        m.Reactions.RemoveAll(x => x.Who == "You");
        if (!takeBack) m.Reactions.Add(new Reaction(emoji, "You"));
        var saved = MyReactions.Load();
        var id = PinnedMessages.IdOf(m);
        // The saved entry for this message is replaced, or removed on take-back, so saved state
        // mirrors the one "You" reaction.
        saved.RemoveAll(r => r.Key == c.Key && r.Id == id);
        if (!takeBack) saved.Add(new MyReaction { Key = c.Key, Id = id, Emoji = emoji });
        MyReactions.Save(saved);
        if (c == current) chat.RefreshLayout();
        Program.Log("reaction sent");
    }

    void SetPinned(Conversation c, ChatMessage m, bool pin)
    {
        var pins = PinnedMessages.Load();
        var id = PinnedMessages.IdOf(m);
        // Any existing pin for this message is removed first, so pinning twice leaves one pin and
        // pin=false simply unpins.
        pins.RemoveAll(p => p.Key == c.Key && PinnedMessages.Matches(p, m));
        if (pin)
            pins.Add(new PinnedMessage { Key = c.Key, Id = id, Time = m.Time, FromMe = m.FromMe,
                Text = PinnedMessages.Describe(m) });
        PinnedMessages.Save(pins);
        // UpdateHeader reloads pinnedHere and the pins tooltip count.
        UpdateHeader(c);
    }

    void ShowPinned()
    {
        var c = current;
        if (c is null) return;
        // The list is built by a function rather than once, so it can be rebuilt from
        // PinnedMessages. FindLast picks the newest matching message, and when none is found,
        // jumping is skipped.
        using var window = new PinnedWindow("Pinned in " + c.Title,
            () => PinnedMessages.Load().Where(p => p.Key == c.Key).OrderByDescending(p => p.Time)
                .Select(p => new PinnedWindow.Item(p, c, c.Messages.FindLast(x => PinnedMessages.Matches(p, x)),
                    c.IsGroup ? "" : c.Title))
                .ToList(),
            it => { if (it.Message != null) JumpTo(it.Message); },
            Unpin, false);
        window.ShowDialog(this);
    }

    void ShowAllPinned()
    {
        // The window is disposed after its modal dialog closes.
        using var window = AllPinnedWindow();
        window.ShowDialog(this);
    }
}
