// Stand-in for Windows' spell checker, the SpellCheckerFactory COM class (spellcheck.h): the same
// interfaces, checking American English against Debian's word list /usr/share/dict/words
// (package wamerican). Words added to the dictionary are kept where Windows keeps them,
// in the user's Spelling\en-US\default.dic; ignored words last as long as the checker.
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;

namespace Pelravia;

partial class Spelling
{
    sealed class SpellCheckerFactoryClass : ISpellCheckerFactory
    {
        const string WordList = "/usr/share/dict/words";
        const string Language = "en-US";

        public IEnumString SupportedLanguages => new StringList(File.Exists(WordList) ? [Language] : []);

        public int IsSupported(string languageTag)
            => string.Equals(languageTag, Language, StringComparison.OrdinalIgnoreCase) && File.Exists(WordList) ? 1 : 0;

        public ISpellChecker CreateSpellChecker(string languageTag)
            => IsSupported(languageTag) != 0 ? new Checker() : throw new ArgumentException("Not a supported language: " + languageTag);

        static HashSet<string>? words;

        static HashSet<string> Words => words ??= new HashSet<string>(File.ReadLines(WordList), StringComparer.Ordinal);

        sealed class Checker : ISpellChecker
        {
            // Words: letters with apostrophes inside ("don't"). Runs holding digits, @ or :// (times,
            // codes, addresses, links) are skipped, as Windows does.
            static readonly Regex Word = new(@"\p{L}+(?:['’]\p{L}+)*");
            static readonly string UserDictionary = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Spelling", Language, "default.dic");

            readonly HashSet<string> added;
            readonly HashSet<string> ignored = new(StringComparer.Ordinal);

            public Checker()
            {
                added = new HashSet<string>(File.Exists(UserDictionary) ? File.ReadAllLines(UserDictionary) : [], StringComparer.Ordinal);
            }

            public string LanguageTag => Language;

            public IEnumSpellingError Check(string text)
            {
                var misses = new List<ISpellingError>();
                foreach (Match run in Regex.Matches(text, @"\S+"))
                {
                    if (run.Value.Any(char.IsDigit) || run.Value.Contains('@') || run.Value.Contains("://")
                        || run.Value.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                        continue;
                    foreach (Match w in Word.Matches(run.Value))
                        if (!Known(w.Value.Replace('’', '\'')))
                            misses.Add(new Miss((uint)(run.Index + w.Index), (uint)w.Length));
                }
                return new MissList(misses);
            }

            /// <summary>Listed as written, or in lower case when written capitalized or in capitals.</summary>
            bool Known(string word)
            {
                bool Listed(string w) => Words.Contains(w) || added.Contains(w) || ignored.Contains(w);
                return Listed(word) || (char.IsUpper(word[0]) && Listed(word.ToLowerInvariant()))
                    || (word.Length > 1 && word.All(char.IsUpper) && Listed(word[0] + word.Substring(1).ToLowerInvariant()));
            }

            /// <summary>Listed words one or two edits away (a letter added, dropped, changed, or two
            /// neighbours swapped), nearest first; capitalized like the word.</summary>
            public IEnumString Suggest(string word)
            {
                var lower = word.Replace('’', '\'').ToLowerInvariant();
                var found = new Dictionary<string, (int Distance, int Common, bool OtherStart, int LengthGap, string Word)>();
                foreach (var candidate in Words.Concat(added))
                {
                    if (Math.Abs(candidate.Length - lower.Length) > 2 || (candidate.Contains('\'') && !lower.Contains('\'')))
                        continue;
                    var c = candidate.ToLowerInvariant();
                    var d = Distance(lower, c, 2);
                    if (d > 2 || (found.ContainsKey(c) && char.IsUpper(candidate[0]))) continue;   // "set" before "Set"
                    var left = c.ToList();
                    var common = lower.Count(ch => left.Remove(ch));        // letters shared, so "mistakes" wins for "misteaks"
                    found[c] = (d, common, c[0] != lower[0], Math.Abs(c.Length - lower.Length), candidate);
                }
                var best = found.Values.OrderBy(f => f.Distance).ThenByDescending(f => f.Common).ThenBy(f => f.OtherStart)
                    .ThenBy(f => f.LengthGap).ThenBy(f => f.Word, StringComparer.Ordinal)
                    .Take(8)
                    .Select(f => char.IsUpper(word[0]) ? char.ToUpperInvariant(f.Word[0]) + f.Word.Substring(1) : f.Word);
                return new StringList(best.ToList());
            }

            public void Add(string word)
            {
                if (!added.Add(word)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(UserDictionary)!);
                File.AppendAllLines(UserDictionary, [word]);
            }

            public void Ignore(string word) => ignored.Add(word);

            /// <summary>Edit distance with swaps of neighbours, giving up past max.</summary>
            static int Distance(string a, string b, int max)
            {
                var rows = new int[a.Length + 1, b.Length + 1];
                for (var i = 0; i <= a.Length; i++) rows[i, 0] = i;
                for (var j = 0; j <= b.Length; j++) rows[0, j] = j;
                for (var i = 1; i <= a.Length; i++)
                {
                    var rowBest = int.MaxValue;
                    for (var j = 1; j <= b.Length; j++)
                    {
                        var d = Math.Min(Math.Min(rows[i - 1, j] + 1, rows[i, j - 1] + 1),
                            rows[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                        if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                            d = Math.Min(d, rows[i - 2, j - 2] + 1);
                        rows[i, j] = d;
                        rowBest = Math.Min(rowBest, d);
                    }
                    if (rowBest > max) return max + 1;
                }
                return rows[a.Length, b.Length];
            }
        }

        sealed class Miss(uint start, uint length) : ISpellingError
        {
            public uint StartIndex => start;
            public uint Length => length;
            /// <summary>
            /// Every miss here asks for suggestions with no Replacement. Windows' checker can also
            /// report CORRECTIVE_ACTION_REPLACE with a replacement, or CORRECTIVE_ACTION_DELETE for
            /// a repeated word, and this stub never does.
            /// </summary>
            public int CorrectiveAction => 1;    // CORRECTIVE_ACTION_GET_SUGGESTIONS
            public string? Replacement => null;
        }

        sealed class MissList(List<ISpellingError> misses) : IEnumSpellingError
        {
            int next;

            public int Next(out ISpellingError? value)
            {
                value = next < misses.Count ? misses[next++] : null;
                return value is null ? 1 : 0;
            }
        }

        sealed class StringList(IReadOnlyList<string> items) : IEnumString
        {
            int next;

            public int Next(int celt, string[] rgelt, IntPtr pceltFetched)
            {
                var n = 0;
                for (; n < celt && next < items.Count; n++) rgelt[n] = items[next++];
                if (pceltFetched != IntPtr.Zero) Marshal.WriteInt32(pceltFetched, n);
                return n == celt ? 0 : 1;
            }

            public int Skip(int celt)
            {
                next = Math.Min(items.Count, next + celt);
                return next < items.Count ? 0 : 1;
            }

            public void Reset() => next = 0;

            public void Clone(out IEnumString ppenum) => ppenum = new StringList(items) { next = next };
        }
    }
}
