using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;
using static CalmDark.Dossier.View;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace CalmDark {
    public partial class Squad : MonoBehaviour {
        static System.DateTime? Date(string s) {
            if (string.IsNullOrEmpty(s)) return null;
            var code = GameDateRx.Match(s);
            if (code.Success && long.TryParse(code.Groups[1].Value, out long v)) {
                // The packed value holds the year from bit 17 up and the day of the year in the
                // nine bits above the low byte. For example, (2024 << 17) | (60 << 8) gives year
                // 2024, day 60, which is 29 February 2024.
                var year = (int)(v >> 17);
                var day = (int)((v >> 8) & 511);
                // A packed value that decodes to an out-of-range year or day gives null rather
                // than falling through to the text parsers, so a game code is never read as a
                // written date.
                if (year > 1900 && year < 2200 && day >= 1 && day <= 366)
                    return new System.DateTime(year, 1, 1).AddDays(day - 1);
                return null;
            }
            // On no match, m.Value is empty, so ParseDate sees an empty string and the general
            // TryParse below gets the last say.
            var m = Regex.Match(s, @"\d{1,2}[./-]\d{1,2}[./-]\d{4}");
            var parsed = Dossier.View.ParseDate(m.Value);
            if (parsed.HasValue) return parsed;
            return System.DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d : (System.DateTime?)null;
        }

        static string MemFile(string club) {
            // Only letters, digits, space, underscore and hyphen survive, so a club name cannot
            // add path separators. A name that strips to nothing shares the file "club.txt".
            var safe = Regex.Replace(club, @"[^\p{L}\p{N} _-]", "").Trim();
            return Path.Combine(Paths.ConfigPath, "CalmDark.squad", (safe.Length == 0 ? "club" : safe) + ".txt");
        }

        static string Club() {
            if (_frame == null) return null;
            var t = Faces.Plain(PitchStore.Find(_frame, e => e.ClassListContains("thematic-md") && e.TryCast<SIText>() != null,
                    10)?.TryCast<SIText>()?.text);
            return t.Length == 0 ? null : t;
        }

        static void LoadMemory() {
            var club = Club();
            if (club == null || club == _club) return;
            // The club changes inside this frame too; what was seen under one club is not the other club.
            if (_club != null) SaveMemory();
            _club = club;
            _mem = Read(MemFile(club), out _baseDate);
            // The base is a deep copy, so later writes into _mem do not also change what "last
            // visit" holds.
            _base = Copy(_mem);
        }

        /// "id\tcol=val\tcol=val…", one player a line; a #date line if present.
        static Dictionary<string, Dictionary<string, string>> Read(string file, out string date) {
            date = null;
            var m = new Dictionary<string, Dictionary<string, string>>();
            try {
                if (!File.Exists(file)) return m;
                foreach (var ln in File.ReadAllLines(file)) {
                    // A #date line may sit anywhere in the file; if several appear, the last one
                    // wins.
                    if (ln.StartsWith("#date\t")) { date = ln.Substring(6); continue; }
                    var p = ln.Split('\t');
                    // Lines with no column part, including blank ones, are dropped. A later line
                    // with the same id replaces an earlier one.
                    if (p.Length < 2) continue;
                    var d = new Dictionary<string, string>();
                    for (int i = 1; i < p.Length; i++) {
                        int j = p[i].IndexOf('=');
                        // The split is at the first '=' only, so a value may contain '='. A pair
                        // with an empty key or no '=' is ignored.
                        if (j > 0) d[p[i].Substring(0, j)] = p[i].Substring(j + 1);
                    }
                    m[p[0]] = d;
                }
            } catch (System.Exception e) { Plugin.L.LogWarning($"squad memory not read: {e.Message}"); }
            return m;
        }

        static void SaveMemory() {
            if (_club == null || _mem == null || !_memDirty) return;
            // The flag is cleared before writing, so a failed write is not retried until something
            // marks the memory dirty again.
            _memDirty = false;
            try {
                var file = MemFile(_club);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // An unknown game date is still written as an empty #date line.
                var sb = new StringBuilder("#date\t" + (_today ?? "") + "\n");
                foreach (var kv in _mem) {
                    // Tabs and line breaks in ids and values become spaces, because Read splits on
                    // them. Keys are written as they are.
                    sb.Append(Clean(kv.Key));
                    foreach (var c in kv.Value) sb.Append('\t').Append(c.Key).Append('=').Append(Clean(c.Value));
                    sb.Append('\n');
                }
                File.WriteAllText(file, sb.ToString());
            } catch (System.Exception e) { Plugin.L.LogWarning($"squad memory not saved: {e.Message}"); }
        }

        static string Clean(string s) => (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

        static string Today() {
            var d = _frame?.panel == null ? null : Dossier.View.GameDate(_frame);
            // _today keeps the last date read, so a frame without a panel returns the previous day
            // instead of null.
            if (d.HasValue) _today = d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return _today;
        }

        static void Left() {
            if (_mem == null) return;
            // Reading the squad is what un-reads it: the next return baselines from what was seen.
            // The date stays until the next seeing — it is what "LAST VISIT" refers to.
            SaveMemory();
            // Leaving makes everything seen this visit the base for the next return, so a change
            // is reported once only.
            _base = Copy(_mem);
            // If no date was ever read, the old base date is kept.
            _baseDate = _today ?? _baseDate;
        }

        static Dictionary<string, Dictionary<string, string>> Copy(Dictionary<string, Dictionary<string, string>> m) {
            var c = new Dictionary<string, Dictionary<string, string>>();
            foreach (var kv in m) c[kv.Key] = new Dictionary<string, string>(kv.Value);
            return c;
        }

        static void Remember(Data d) {
            LoadMemory();
            if (_mem == null) return;
            Today();
            // Without the name column there is no key to remember rows by, so nothing is stored.
            int name = d.Cols.FindIndex(c => c.Id == "portrait-name");
            if (name < 0) return;
            // Links are rebuilt from this table only, so Open can reach players shown in the
            // current table alone.
            _links.Clear();
            Fetch(d);
            CopyFetched(d, name);
            foreach (var r in d.Rows) {
                var who = First(r.Cells[name]);
                if (who == null) continue;
                if (r.Cells[name].Link != null) _links[who] = r.Cells[name].Link;
                // A newly seen player marks the memory dirty even before any of their columns is
                // stored.
                if (!_mem.TryGetValue(who, out var cols)) { _mem[who] = cols = new Dictionary<string, string>(); _memDirty = true; }
                for (int i = 0; i < d.Cols.Count && i < r.Cells.Count; i++) {
                    var col = d.Cols[i].Id;
                    if (col == "portrait-name") continue;
                    // The team chips are a sorted set; every other column is a plain fact. Unsorted,
                    // every visit would read as "different from last visit".
                    var v = col == "inf-team" ? string.Join(" ",
                        r.Cells[i].Bits.Where(b => b.K == Kind.Chip).Select(b => b.Text).OrderBy(x => x, System.StringComparer.Ordinal))
                        : First(r.Cells[i]);
                    // An empty cell keeps the last remembered value instead of erasing it.
                    if (v == null) continue;
                    // The memory is only dirtied by an actual difference, so an unchanged visit
                    // writes nothing; the list, drawn from it, is drawn again on the next read.
                    if (!cols.TryGetValue(col, out var prev) || prev != v) { cols[col] = v; _memDirty = true; _sig = null; }
                }
            }
        }

        static string Mem(string who, string id) => _mem != null && _mem.TryGetValue(who, out var c) && c.TryGetValue(id, out var v) ? v : null;

        /// The last word of the shown name, which is what the notes and the strip call a player.
        static string Surname(string who) => string.IsNullOrEmpty(who) ? "" : who.Trim().Split(' ')[^1];

        /// Press the player's own name link — that's the only honest navigation we have.
        static void Open(string who) {
            // A link whose element has left the panel is ignored rather than invoked.
            if (_links.TryGetValue(who, out var t) && t.panel != null) t.InvokeLink(0);
        }

        /// What changed among YOUR squad since the last time it was looked at; empty until there is a base.
        static List<Change> Changes(List<string> squad) {
            var all = new List<Change>();
            // Nothing is reported on a first visit, while the base is empty, because every player
            // would read as new.
            if (_base == null || _mem == null || _base.Count == 0) return all;
            foreach (var id in squad) {
                if (!_mem.TryGetValue(id, out var now)) continue;
                if (!_base.TryGetValue(id, out var was)) {
                    // A player the last visit didn't show: recruited if we can place the date.
                    var joined = Joined(id);
                    var seen = LastLook();
                    // A player missing from the base is only called new when both dates are known
                    // and the join date is after the last look. Otherwise they are silent.
                    if (joined.HasValue && seen.HasValue && joined.Value > seen.Value)
                        all.Add(new Change { Who = id, Mark = "+", What = "new in the squad", Tone = "info" });
                    continue;
                }
                // Injuries live in the team chips, so watch those instead of a status column.
                if (now.TryGetValue("inf-team", out var nt) && was.TryGetValue("inf-team", out var wt) && nt != wt) {
                    // Both chip strings were stored space-joined and sorted, so set differences
                    // give exactly the chips that came and went.
                    var a = new HashSet<string>(nt.Split(' ', System.StringSplitOptions.RemoveEmptyEntries));
                    var b = new HashSet<string>(wt.Split(' ', System.StringSplitOptions.RemoveEmptyEntries));
                    foreach (var c in a.Except(b)) all.Add(new Change { Who = id, Mark = "+", What = "now " + c, Tone = c == "Inj" ? "bad" : "warn" });
                    foreach (var c in b.Except(a)) all.Add(new Change { Who = id, Mark = "−", What = "no longer " + c, Tone = "good" });
                }
                foreach (var key in Watched) {
                    // A key missing on either side is not a change; only two known values that
                    // differ are reported.
                    if (!now.TryGetValue(key, out var v) || !was.TryGetValue(key, out var old)) continue;
                    if (v == old) continue;
                    all.Add(new Change { Who = id, Mark = "▸", What = old + " → " + v, Tone = "info" });
                }
            }
            // List.Sort is not stable, so changes of equal rank may swap places between calls.
            all.Sort((x, y) => ToneRank(x).CompareTo(ToneRank(y)));
            return all;
        }

        /// The strip above the list: what changed since the last visit, a few at a time.
        static void DrawSince(List<string> squad) {
            if (_frame == null || _bar == null) return;
            // The strip is recreated when the frame was rebuilt under it. Clearing the signature
            // forces a full redraw.
            if (_since == null || _since.hierarchy.parent != _frame) {
                _since?.RemoveFromHierarchy();
                _since = Box(null, "calmdark-squad__since");
                _since.style.alignSelf = Align.Stretch;
                int at = _frame.hierarchy.IndexOf(_list);
                // If _list is not in the frame, IndexOf gives -1 and the strip goes first.
                _frame.hierarchy.Insert(System.Math.Max(0, at), _since);
                _sinceSig = null;
            }
            var changes = Changes(squad);
            // The signature covers the changes and both display toggles, so the strip is only
            // rebuilt when one of them differs.
            var sig = string.Join("|", changes.Select(c => c.Who + c.What)) + _sinceOpen + _showFM;
            if (sig == _sinceSig) return;
            _sinceSig = sig;
            _since.Clear();
            // The strip is hidden when there is nothing to show or while _showFM is on, but the
            // signature is still updated.
            _since.style.display = changes.Count == 0 || _showFM ? DisplayStyle.None : DisplayStyle.Flex;
            if (changes.Count == 0) return;
            if (_sinceOpen) _since.AddToClassList("calmdark-squad__since--open");
            else _since.RemoveFromClassList("calmdark-squad__since--open");

            var since = Dossier.View.ParseDate(ToDmy(_baseDate));
            L(_since, "calmdark-squad__since-title calmdark-dossier--display",
                since.HasValue ? "SINCE " + since.Value.ToString("d/M", CultureInfo.InvariantCulture) : "SINCE YOUR LAST VISIT");
            var items = Box(_since, "calmdark-squad__since-items");
            // Collapsed, at most five changes show; the toggle below only appears when there are
            // more.
            int shown = _sinceOpen ? changes.Count : System.Math.Min(changes.Count, 5);
            for (int i = 0; i < shown; i++) {
                var ch = changes[i];
                var row = Box(items, "calmdark-squad__since-item");
                L(row, "calmdark-squad__since-mark calmdark-squad__since-mark--" + ch.Tone, ch.Mark);
                var who = ch.Who;
                Click(L(row, "calmdark-squad__since-who", Surname(who)), () => Open(who));
                L(row, "calmdark-squad__since-what", ch.What);
            }
            Box(_since, "calmdark-squad__grow");
            if (changes.Count > 5)
                Chip(_since, _sinceOpen ? "less ▴" : $"+{changes.Count - 5} more ▾", () => {
                    _sinceOpen = !_sinceOpen;
                    _sinceSig = null;
                    DrawSince(squad);
                });
            // Seen: what is on screen now becomes the base.
            Chip(_since, "Seen", () => {
                _base = Copy(_mem);
                // Dirtying first forces the save even if nothing changed, so the file's #date
                // moves to today with the new base.
                _memDirty = true;
                SaveMemory();
                _baseDate = Today();
                _sinceSig = null;
                DrawSince(squad);
            });
            if (Dossier.View.Fonts.NeedsSweep) Dossier.View.Fonts.Apply(_since);
        }

        static System.DateTime? Joined(string who) => Date(Val(who, "joined", null));

        static System.DateTime? LastLook() =>
            System.DateTime.TryParseExact(_baseDate ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d : (System.DateTime?)null;

        static string ToDmy(string iso) {
            if (iso == null || !System.DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return null;
            return d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        /// Players short of the time they expect: the game's own word or signed figure for it
        /// first, then starts measured against what their status promises.
        static List<string> BelowTime(List<string> squad) {
            var flagged = new List<string>();
            var typed = new HashSet<string>();   // players whose time is TOLD — the count can't add to that
            foreach (var id in squad) {
                var ht = Val(id, "pt-happy", null);
                if (ht == null) continue;
                if (int.TryParse(ht, out int h)) {
                    // -100 or below is taken as "no reading". Such a player is neither flagged nor
                    // counted as told.
                    if (h > -100) {
                        typed.Add(id);
                        // A signed figure flags at -15 or lower, for example -15 or -40, but not
                        // -14.
                        if (h <= -15)
                            flagged.Add($"{Surname(id)} ({Val(id, "pt", "playing-time") ?? "?"})");
                    }
                } else {
                    // Any non-numeric word counts as told, whether or not it matches the unhappy
                    // words.
                    typed.Add(id);
                    if (Regex.IsMatch(ht, @"unhappy|concern|frustrat|annoy|angry|disappoint", RegexOptions.IgnoreCase))
                        flagged.Add($"{Surname(id)} ({Val(id, "pt", "playing-time") ?? ht})");
                }
            }

            // Starts by the player's own readout — except where the mood above was TOLD,
            // and then the count can't add anything.
            var apps = new Dictionary<string, int>();
            int maxApps = 0;
            foreach (var id in squad) {
                var t = AppsText(id);
                var m = t == null ? null : Apps.Match(t);
                if (m == null || !m.Success) continue;
                // The pattern's first group is assumed to be digits; int.Parse would throw on
                // anything else.
                int n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                apps[id] = n;
                maxApps = System.Math.Max(maxApps, n);
            }
            if (apps.Count == 0) {
                // NeedApps asks for the appearances column only when no mood was told and some
                // player has a status to measure against.
                NeedApps = typed.Count == 0 && squad.Exists(w => Val(w, "pt", "playing-time") != null);
                return flagged;
            }
            NeedApps = false;
            // The count asks for consistency first: three matches in is three rounds of anything.
            if (maxApps < 5) return flagged;
            foreach (var kv in apps) {
                if (typed.Contains(kv.Key)) continue;
                var rank = Val(kv.Key, "pt", "playing-time");
                // A player is flagged below 60% of their status's share of the top count. With
                // want 0.5 and maxApps 20, the bar is 6 starts, so 5 flags.
                if (rank != null && Expect.TryGetValue(rank, out float want) && kv.Value < want * maxApps * 0.6f)
                    flagged.Add($"{Surname(kv.Key)} ({kv.Value} of {maxApps} starts)");
            }
            return flagged;
        }

        static bool InXI(string picked) => !string.IsNullOrEmpty(picked)
            && picked != "-" && picked != "–" && !Regex.IsMatch(picked, @"^S\d+$");

        /// A bench pick: the picker's "S1", "S2"…
        static bool Sub(string picked) => !string.IsNullOrEmpty(picked) && Regex.IsMatch(picked, @"^S\d+$");

        /// The thin spots and the cliff, by TYPED positions and ages — annotations, not boards.
        static List<(string, string, string)> Planning(List<string> squad, VisualElement anyAttached) {
            var notes = new List<(string, string, string)>();

            var prime = new Dictionary<string, List<string>>();     // best position → whoever it stands for
            var picked = new Dictionary<string, int>();              // position actually started in
            foreach (var id in squad) {
                var bp = Val(id, "bestpos", "assistant-opinion-best-position");
                // This groups players by the best position their assistant rating gives.
                if (bp != null) (prime.TryGetValue(bp, out var who) ? who : prime[bp] = new List<string>()).Add(id);
                var pos = Mem(id, "position-dropdown");
                if (InXI(pos)) picked[pos] = picked.GetValueOrDefault(pos) + 1;
            }
            if (prime.Count > 0 && picked.Count > 0) {
                // Ordered by position code, so the report reads the same every time it's opened.
                foreach (var kv in picked.OrderBy(k => k.Key, System.StringComparer.Ordinal)) {
                    if (!prime.TryGetValue(kv.Key, out var who)) continue;
                    // Every natural player at this position is already starting, so no one is left
                    // to cover it.
                    if (who.Count(w => !InXI(Mem(w, "position-dropdown"))) == 0)
                        notes.Add(("Thin spot", kv.Key + ": " + string.Join(", ", who.Select(Surname)) + ", no natural backup", "warn"));
                    // An unknown age counts as -1, which keeps the age cliff from firing.
                    var ages = who.Select(w => Int(Val(w, "age", "age")) ?? -1).ToList();
                    if (who.Count >= 2 && ages.All(a => a >= 30))
                        notes.Add(("Age cliff", kv.Key + ": " + string.Join(", ", who.Select((w, i) => $"{Surname(w)} {ages[i]}")), "warn"));
                }
            }

            // Contracts ending within 18 months of the game date.
            var gameDate = Dossier.View.GameDate(anyAttached);
            if (gameDate.HasValue) {
                var chasing = new List<(string who, System.DateTime when)>();
                foreach (var id in squad) {
                    if (!_mem.TryGetValue(id, out var cols)) continue;
                    var end = Date(Val(id, "contract-end", null));
                    if (!end.HasValue) foreach (var kv in cols)
                        if (kv.Key.Contains("contract") || kv.Key.Contains("expir")) { end = Date(kv.Value); if (end.HasValue) break; }
                    // "Within 18 months" is measured from the game date, so a contract already
                    // past counts too.
                    if (end.HasValue && end.Value < gameDate.Value.AddMonths(18)) chasing.Add((id, end.Value));
                }
                if (chasing.Count > 0) notes.Add(("Renewal window",
                    $"{chasing.Count} under 18 months: {string.Join(", ", chasing.OrderBy(s => s.when).Select(s => Surname(s.who)))}", "info"));
            }

            return notes;
        }

        /// One line per distinct date-looking column, only in debug.
        static void LogDateColumns(Data d) {
            if (!Plugin.Debug || d.Rows.Count == 0) return;
            for (int c = 0; c < d.Cols.Count; c++) {
                var v = First(d.Rows[0].Cells[c]);
                // _dateCols is a set, so each date column is logged once per session.
                if (v != null && Dossier.View.ParseDate(v).HasValue && _dateCols.Add(d.Cols[c].Id))
                    Plugin.L.LogInfo($"squad: date column '{d.Cols[c].Id}' ('{d.Cols[c].Title}', e.g. {v})");
            }
        }

        /// Up/Down step through the rows, Enter opens the player, Home/End jump — polled after
        /// every input update and left as flags for the frame to act on.
        static void WireKeys() {
            if (_keysWired) return;
            _keysWired = true;
            System.Action pump = () => {
                var k = Keyboard.current;
                if (k == null || _list == null || _list.panel == null || _showFM || _list.resolvedStyle.display == DisplayStyle.None) return;
                // With a modifier down this is the GAME's keyboard (Ctrl/Alt+Home, End) -
                // our Home/End must not steal from lists that take them.
                if (k.leftCtrlKey.isPressed || k.rightCtrlKey.isPressed || k.leftAltKey.isPressed || k.rightAltKey.isPressed) return;
                if (Typing()) return;                       // a filter box owns the keyboard
                // Presses add up in _keyMove until the frame consumes them, so two taps between
                // frames move two rows.
                if (k.downArrowKey.wasPressedThisFrame) _keyMove++;
                if (k.upArrowKey.wasPressedThisFrame) _keyMove--;
                if (k.pageDownKey.wasPressedThisFrame) _keyMove += 10;
                if (k.pageUpKey.wasPressedThisFrame) _keyMove -= 10;
                if (k.homeKey.wasPressedThisFrame) _keyHome = true;
                if (k.endKey.wasPressedThisFrame) _keyEnd = true;
                // Only with a marked row - bare Enter belongs to the game's own list.
                if ((k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame) && _focusWho != null) _keyOpen = true;
                // Close what's open, then clear a selection.
                if (k.escapeKey.wasPressedThisFrame && (_arm != null || _pickPop != null || _selected.Count > 0)) _keyEsc = true;
            };
            var il = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(pump);
            // Both delegates are held in Keep so the managed closure and its Il2Cpp wrapper stay
            // alive while the input system calls it.
            Keep.Add(pump); Keep.Add(il);
            // _keysWired makes this subscription happen once; it is never removed.
            InputSystem.onAfterUpdate += il;
        }

        static bool Typing() {
            var f = _list?.panel?.focusController?.focusedElement?.TryCast<VisualElement>();
            if (f == null) return false;
            var t = f.GetIl2CppType()?.Name ?? "";
            // The type-name check also catches text inputs that TryCast to TextField misses.
            return t.Contains("TextField") || t.Contains("TextInput") || f.TryCast<TextField>() != null;
        }
    }
}
