/*
 * Hides the game's tile band above the squad card and stretches the card up into its place, and
 * binds extra data paths to each table row so the values can be stored per player. Band finds the
 * band, records the card's own top and height, moves the card, then calls BandButtons, BandFont
 * and NextMatch to put copies of the first two tiles in the View row and restyle the club-site
 * button. Unband reverses all of that and resets the shared fields to null or NaN. Fetch binds
 * every Wanted path on each new row root and collects the values into a slot keyed by the root's
 * pointer. CopyFetched later moves a slot into _mem under the player's name, Unfetch unbinds and
 * clears the slots, and AppsText, Val and Int read the stored values back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;
using SI.Bindable;
using SI.Core;

namespace CalmDark
{
    public partial class Squad : MonoBehaviour
    {
        // Folds the game's tile band away and lifts the card into the room it leaves.
        private static void Band(VisualElement block, VisualElement content)
        {
            // While _showFM is set, every call restores the band and the card instead of folding
            // them.
            if (_showFM)
            {
                Unband();
                return;
            }

            // The band reference is reused while it stays attached to a panel. Once it is
            // detached, only content's direct children are searched again, and with no band found
            // nothing changes.
            if (_band == null || _band.panel == null)
            {
                _band = null;
                for (int i = 0; i < content.hierarchy.childCount; i++)
                {
                    VisualElement child = content.hierarchy.ElementAt(i);
                    if (child.name == "HumanActionsControlPanelBlock")
                    {
                        _band = child;
                        break;
                    }
                }
                if (_band == null)
                    return;
            }

            // Top and height come from the elements' inline styles, not from their laid-out
            // positions.
            _bandCard = block;
            float bandTop = _band.style.top.value.value;
            float cardTop = block.style.top.value.value;
            float cardH = block.style.height.value.value;
            // && binds tighter than ||, so this stops on a card under 1 pixel high, or when the
            // band is not above the card and the card is not at the top this method set. After a
            // move, cardTop equals _setTop, so the check passes and the layout is applied again.
            if (cardH < 1f || bandTop >= cardTop && cardTop != _setTop)
                return;

            // A top that differs from the one set here means the game has placed the card itself,
            // so that top and height become the geometry to stretch from and to restore. After
            // Unband, _setTop is NaN, which no top equals, so the first call always records.
            if (cardTop != _setTop)
            {
                _fmTop = cardTop;
                _fmH = cardH;
            }

            _band.style.display = DisplayStyle.None;
            if (_setTop != bandTop || cardTop != bandTop)
                Plugin.L.LogInfo($"squad: FM's card up from {_fmTop} to {bandTop} (tile band folded)");

            _setTop = bandTop;
            block.style.top = bandTop;
            // The bottom edge stays where the game had it: with _fmTop 120, _fmH 400 and bandTop
            // 40, the card gets top 40 and height 480, still ending at 520.
            block.style.height = _fmH + _fmTop - bandTop;
            // These run on every pass, not only on the first move, so the copied buttons, their
            // font and the club-site button are checked each time Band is called.
            BandButtons();
            BandFont();
            NextMatch(true);
        }

        // Copies the game's first two tiles into the View row as our own buttons.
        private static void BandButtons()
        {
            var tiles = new List<VisualElement>();
            // The game's tiles are the frames named main-frame inside the band, searched up to 14
            // levels deep; only the first two are used below.
            All(_band, e => e.name == "main-frame", tiles, 14);
            // The View row is the parent of the switch element that holds the ViewDropdown, and
            // the copies go into that row right after that element.
            VisualElement view = Faces.Up(Find(_frame, e => e.name == "ViewDropdown", 10), e => e.ClassListContains("bindable-switch-element"), 5);
            VisualElement row = view?.hierarchy.parent;

            if (row == null || tiles.Count < 2)
            {
                // _bandSig doubles as a log-once flag here. Null means nothing has been logged
                // yet, and the empty string never equals a real signature, which always holds two
                // '#' marks, so the buttons are still built once the tiles appear.
                if (_bandSig == null)
                {
                    _bandSig = "";
                    Plugin.L.LogInfo($"squad: band buttons: {tiles.Count} FM tiles, View row {row != null}");
                }
                return;
            }

            var texts = new List<List<string>>();
            string sig = "";
            // The signature joins each tile's texts with '|' and ends each tile with '#'. For
            // example, a tile reading A and B followed by one reading C gives 'A|B#C#'.
            for (int i = 0; i < 2; i++)
            {
                var words = new List<string>();
                AllText(tiles[i], words, 0);
                texts.Add(words);
                sig = sig + string.Join("|", words) + "#";
            }

            // Nothing is rebuilt while the copies are attached in the same row and the tiles show
            // the same texts. A change of text or a detached container rebuilds them from scratch.
            if (_bandBtns != null && _bandBtns.panel != null && _bandBtns.hierarchy.parent == row && sig == _bandSig)
                return;

            _bandSig = sig;
            _bandBtns?.RemoveFromHierarchy();
            _bandBtns = Box(null, "calmdark-squad__fmtiles");
            row.hierarchy.Insert(row.hierarchy.IndexOf(view) + 1, _bandBtns);

            for (int i = 0; i < 2; i++)
            {
                // Each copy uses the game's medium button classes. The first text becomes the
                // title and the second the subtitle, and any further texts are dropped.
                VisualElement tile = Box(_bandBtns, "buttons-button-base-default button-size-medium calmdark-squad__fmtile");
                List<string> words = texts[i];
                if (words.Count > 0)
                    L(tile, "calmdark-squad__fmtile-title", words[0]);
                if (words.Count > 1)
                    L(tile, "calmdark-squad__fmtile-sub", words[1]);

                // fm and name are declared inside the loop, so each click handler keeps its own
                // tile rather than the last one.
                VisualElement fm = tiles[i];
                string name = words.Count > 0 ? words[0] : $"tile {i}";
                Click(tile, () => PressTile(fm, name));
            }

            // The spacing copies the right margin of the game's TableViewDropdown. It falls back
            // to 8 when that element is missing, not laid out (NaN) or under 1.
            float gap = Find(view, e => e.name == "TableViewDropdown", 3)?.resolvedStyle.marginRight ?? 8f;
            if (float.IsNaN(gap) || gap < 1f)
                gap = 8f;

            // Every copy but the last gets the gap on its right, so the row ends flush.
            for (int i = 0; i < _bandBtns.hierarchy.childCount; i++)
                _bandBtns.hierarchy.ElementAt(i).style.marginRight = i < _bandBtns.hierarchy.childCount - 1 ? gap : 0f;

            if (Plugin.Debug)
                Plugin.L.LogInfo($"squad: FM's tiles in the View row: {sig} (gap {gap})");

            if (Dossier.View.Fonts.NeedsSweep)
                Dossier.View.Fonts.Apply(_bandBtns);
        }

        // Gives our tile labels the font of the game's QuickPick text.
        private static void BandFont()
        {
            if (_bandBtns == null || _bandBtns.panel == null)
                return;

            VisualElement pick = Find(_frame, e => e.name == "QuickPick", 12);
            // Only a QuickPick text with a laid-out width over 1 is used, so the resolved style
            // comes from a text that has been laid out.
            VisualElement text = pick != null ? Find(pick, e => e.TryCast<SIText>() != null && e.layout.width > 1f, 5) : null;
            if (text == null)
                return;

            IResolvedStyle look = text.resolvedStyle;
            var labels = new List<VisualElement>();
            // Font, size, weight and colour go onto every Label up to 4 levels under the container
            // as inline styles, which take precedence over the button classes' stylesheet values.
            All(_bandBtns, e => e.TryCast<Label>() != null, labels, 4);
            foreach (VisualElement label in labels)
            {
                label.style.unityFontDefinition = look.unityFontDefinition;
                label.style.fontSize = look.fontSize;
                label.style.unityFontStyleAndWeight = look.unityFontStyleAndWeight;
                label.style.color = look.color;
            }
        }

        // Clicks the game's own button inside (or around) the tile.
        private static void PressTile(VisualElement frame, string name)
        {
            // A tile that has left its panel is only logged, not pressed.
            if (frame == null || frame.panel == null)
            {
                Plugin.L.LogInfo($"squad: FM's {name} tile is gone");
                return;
            }

            var found = new List<VisualElement>();
            // The first SIButton inside the tile wins. If there is none, the tile's ancestors are
            // tried up to, but not including, the band itself.
            All(frame, e => e.TryCast<SIButton>() != null, found, 12);
            SIButton button = found.Count > 0 ? found[0].TryCast<SIButton>() : null;
            for (VisualElement up = frame; button == null && up != null && up != _band; up = up.hierarchy.parent)
            {
                button = up.TryCast<SIButton>();
            }

            if (button == null)
            {
                Plugin.L.LogInfo($"squad: no FM button in the {name} tile:\n{Dump(frame, 0, 10)}");
                return;
            }

            // The press goes through the game's own button, so the game's click handling runs as
            // if it had been clicked.
            button.SimulateButtonClick(false);
            if (Plugin.Debug)
                Plugin.L.LogInfo($"squad: pressed FM's {name} tile");
        }

        // Dresses the club-site button as a tile of the QuickPick's height, or undresses it.
        private static void NextMatch(bool on)
        {
            // The club-site button is looked up again only when turning on and the cached one is
            // missing or detached.
            if (on && (_nextMatch == null || _nextMatch.panel == null))
                _nextMatch = _frame != null ? Find(_frame, e => e.name == "SIButton_OpenClubSite", 12) : null;

            if (_nextMatch == null)
                return;

            // The holder's right margin is set to Undefined while the button is dressed, and its
            // inline value is cleared with Null when undressed.
            VisualElement holder = Faces.Up(_nextMatch, e => e.name == "BindingRemapper_NextOpponent", 6);
            if (holder != null)
                holder.style.marginRight = on ? StyleKeyword.Undefined : StyleKeyword.Null;

            VisualElement pick = on ? Find(_frame, e => e.name == "QuickPick", 12) : null;
            float height = pick != null ? pick.layout.height : float.NaN;
            // The QuickPick's laid-out height is copied only when it is above 10 and more than
            // half a pixel off the current inline height. Repeated calls therefore leave a
            // matching height alone, and a QuickPick that is not laid out is ignored.
            if (on && height > 10f && Math.Abs(_nextMatch.style.height.value.value - height) > 0.5f)
                _nextMatch.style.height = height;
            if (!on)
                _nextMatch.style.height = StyleKeyword.Null;

            // The three tile classes and background-transparent are switched as opposite sets, so
            // each state carries exactly one look.
            _nextMatch.EnableInClassList("buttons-button-base-default", on);
            _nextMatch.EnableInClassList("button-size-medium", on);
            _nextMatch.EnableInClassList("calmdark-squad__nextmatch", on);
            _nextMatch.EnableInClassList("background-transparent", !on);

            // Dropping the reference after undressing makes the next call with on look the button
            // up afresh.
            if (!on)
                _nextMatch = null;
        }

        // Puts the tile band and the card back as the game had them.
        private static void Unband()
        {
            // Clearing the inline display undoes the None that Band set.
            if (_band != null && _band.panel != null)
                _band.style.display = StyleKeyword.Null;

            // The card is moved back only if Band recorded the game's geometry; NaN marks that
            // nothing was recorded.
            if (_bandCard != null && _bandCard.panel != null && !float.IsNaN(_fmTop))
            {
                _bandCard.style.top = _fmTop;
                _bandCard.style.height = _fmH;
            }

            _bandBtns?.RemoveFromHierarchy();
            NextMatch(false);
            // Resetting everything, including _setTop to NaN, makes the next Band search for the
            // band again and record the card's geometry afresh.
            _bandCard = null;
            _bandBtns = null;
            _band = null;
            _bandSig = null;
            _setTop = float.NaN;
            _fmH = float.NaN;
            _fmTop = float.NaN;
        }

        /// <summary>
        /// Returns the first element All collects under root within depth levels, or null for a
        /// null root or no match.
        /// </summary>
        private static VisualElement Find(VisualElement root, Func<VisualElement, bool> match, int depth)
        {
            if (root == null)
                return null;

            var found = new List<VisualElement>();
            All(root, match, found, depth);
            return found.Count > 0 ? found[0] : null;
        }

        // Once per window, after the fetch had time to settle: how many rows answered each key.
        private static void LogCoverage()
        {
            // Waits at least 300 frames after the first bind of the window. _coverageLogged stays
            // set until Unfetch clears it.
            if (!Plugin.Debug || _coverageLogged || _byRoot.Count == 0 || Time.frameCount - _fetchStart < 300)
                return;

            _coverageLogged = true;
            var counts = new Dictionary<string, int>();
            var paths = new Dictionary<string, string>();
            Dictionary<string, string> sample = null;

            foreach (Dictionary<string, string> slot in _byRoot.Values)
            {
                // The sample is the first slot holding more than 8 entries, counting the '?' path
                // entries.
                if (sample == null && slot.Count > 8)
                    sample = slot;

                foreach (KeyValuePair<string, string> kv in slot)
                {
                    // A '?field' entry names the path that filled field, and across slots the last
                    // one seen is reported. Every other entry counts one row answering that key.
                    if (kv.Key.StartsWith("?"))
                        paths[kv.Key.Substring(1)] = kv.Value;
                    else
                        counts[kv.Key] = counts.GetValueOrDefault(kv.Key) + 1;
                }
            }

            var parts = new List<string>();
            // Wanted can list one field under several paths, so the Exists check keeps one part
            // per field, in the form 'field answered/rows (path)'.
            foreach ((string field, string _) in Wanted)
            {
                if (parts.Exists(x => x.StartsWith(field + " ")))
                    continue;

                string from = paths.TryGetValue(field, out string path) ? " (" + path + ")" : "";
                parts.Add($"{field} {counts.GetValueOrDefault(field)}/{_byRoot.Count}{from}");
            }

            Plugin.L.LogInfo($"squad: FM data answered: {string.Join(", ", parts)}");

            if (sample != null)
            {
                var pairs = new List<string>();
                foreach (KeyValuePair<string, string> kv in sample)
                {
                    if (!kv.Key.StartsWith("?"))
                        pairs.Add(kv.Key + "=" + kv.Value);
                }
                Plugin.L.LogInfo($"squad: FM data sample: {string.Join(", ", pairs)}");
            }
        }

        // Binds every wanted data path on each new row, so its values land in that row's slot.
        private static void Fetch(Data d)
        {
            if (_table == null)
                return;

            BindingSubsystem subsystem = _table.RequireBindings();
            if (subsystem == null)
                return;

            // _boundRoots is empty only at start or after Unfetch, so the coverage delay counts
            // from the frame the first row of a window is bound.
            if (_boundRoots.Count == 0)
                _fetchStart = Time.frameCount;

            foreach (Row row in d.Rows)
            {
                BindingRoot root = row.Root;
                // _boundRoots holds root pointers, so a row whose root is already bound is
                // skipped, and each root gets one set of bindings and one slot.
                if (root == null || !_boundRoots.Add(root.Pointer))
                    continue;

                var slot = new Dictionary<string, string>();
                _byRoot[root.Pointer] = slot;

                foreach ((string field, string path) in Wanted)
                {
                    // Runs whenever the bound value changes. Any exception inside is swallowed, so
                    // an error in one value never propagates out of the callback.
                    Action<Bindings.Key, TypedValue> onValue = (key, tv) =>
                    {
                        try
                        {
                            string value = tv == null || tv.IsNull ? null : tv.AsString();
                            // Null values and strings starting with SI. or FM. are not stored. For
                            // bestpos a plain integer is also skipped, so only non-numeric text
                            // fills that field.
                            if (value == null || value.StartsWith("SI.") || value.StartsWith("FM."))
                                return;
                            if (field == "bestpos" && int.TryParse(value, out _))
                                return;

                            // An earlier path in the list keeps the slot.
                            if (slot.TryGetValue("?" + field, out string from) && from != path
                                && Array.FindIndex(Wanted, w => w.Item2 == from) < Array.FindIndex(Wanted, w => w.Item2 == path))
                                return;

                            // Worked case for the check above: with field x under path A at index
                            // 2 and path B at index 5, a value from B fills the slot first, A then
                            // replaces it, and later values from B are ignored. A repeat from the
                            // same path always overwrites.
                            slot[field] = value;
                            slot["?" + field] = path;
                            // _fetched records that at least one value has arrived.
                            _fetched = true;
                        }
                        catch
                        {
                        }
                    };

                    // The managed lambda is wrapped as an IL2CPP delegate. The lambda, the wrapper
                    // and the owner object below are all added to _fetchKeep, so they stay
                    // referenced from managed code while bound.
                    Bindings.ValueChangedCallback callback = DelegateSupport.ConvertDelegate<Bindings.ValueChangedCallback>(onValue);
                    _fetchKeep.Add(onValue);
                    _fetchKeep.Add(callback);

                    Bindings.Key rootKey = root.Key;
                    Il2CppSystem.ReadOnlySpan<char> span = Il2CppSystem.MemoryExtensions.AsSpan(path);
                    var owner = new Il2CppSystem.Object();
                    _fetchKeep.Add(owner);

                    try
                    {
                        Bindings bindings = (Bindings)subsystem;
                        Bindings.Key bound = bindings.Bind(ref rootKey, ref span, owner, callback);
                        // Each successful bind is remembered with its subsystem and callback,
                        // which is what Unfetch needs to unbind it.
                        _binds.Add((bindings, bound, callback));
                    }
                    catch (Exception ex)
                    {
                        if (Plugin.Debug)
                            Plugin.L.LogInfo($"squad: bind {path} failed: {ex.Message}");
                    }
                }
            }
        }

        // Stores what each row fetched under the player's name, once the row is known to be that player.
        private static void CopyFetched(Data d, int nameCol)
        {
            // Without the per-player store or a valid name column, nothing is copied.
            if (_mem == null || nameCol < 0)
                return;

            foreach (Row row in d.Rows)
            {
                if (row.Root == null || !_byRoot.TryGetValue(row.Root.Pointer, out Dictionary<string, string> slot) || slot.Count == 0)
                    continue;

                string who = First(row.Cells[nameCol]);
                if (who == null)
                    continue;

                // When the row fetched a surname that does not contain Surname(who), the slot is
                // treated as another player's data and is not copied.
                if (slot.TryGetValue("surname", out string surname) && !string.IsNullOrEmpty(surname) && !surname.Contains(Surname(who), StringComparison.Ordinal))
                {
                    if (Plugin.Debug && !_mismatchLogged)
                    {
                        _mismatchLogged = true;
                        // Logs up to the last six characters as hexadecimal codes; for example,
                        // 'Smith' gives '53 6D 69 74 68'.
                        string tail = surname.Substring(Math.Max(0, surname.Length - 6));
                        string codes = string.Join(" ", tail.Select(ch => ((int)ch).ToString("X")));
                        Plugin.L.LogInfo($"squad: FM data row is not {who}: ends '{codes}'");
                    }
                    continue;
                }

                // Each player name keeps one dictionary, created on first use and updated by later
                // rows.
                if (!_mem.TryGetValue(who, out Dictionary<string, string> kept))
                    _mem[who] = kept = new Dictionary<string, string>();

                foreach (KeyValuePair<string, string> kv in slot)
                {
                    if (kv.Key == "surname" || kv.Key.StartsWith("?"))
                        continue;

                    // Fetched keys are stored with an '@' prefix, the form Val and AppsText read
                    // back. Surname and the '?' path entries are not stored.
                    string key = "@" + kv.Key;
                    // _memDirty is set only when a value is new or changed, so an unchanged table
                    // does not cause a save; a new value redraws the list on the next read.
                    if (!kept.TryGetValue(key, out string old) || old != kv.Value)
                    {
                        kept[key] = kv.Value;
                        _memDirty = true;
                        _sig = null;
                    }
                }

                // In debug mode, each distinct playing-time verdict is logged once beside the text
                // the table shows for it, since _calib.Add fails for a verdict already seen.
                if (Plugin.Debug && slot.TryGetValue("pt-happy", out string verdict))
                {
                    int col = d.Cols.FindIndex(c => c.Id == "playing-time-happiness");
                    string shown = col >= 0 ? First(row.Cells[col]) : null;
                    if (shown != null && _calib.Add(verdict))
                        Plugin.L.LogInfo($"squad: playing-time verdict {verdict} = '{shown}'");
                }
            }
        }

        /// <summary>
        /// Unbinds everything Fetch bound, ignoring failures, and forgets all roots and slots. The
        /// next Fetch then binds rows afresh and restarts the coverage delay.
        /// </summary>
        private static void Unfetch()
        {
            foreach ((Bindings bindings, Bindings.Key key, Bindings.ValueChangedCallback callback) in _binds)
            {
                try
                {
                    Bindings.Key bound = key;
                    bindings.Unbind(ref bound, callback);
                }
                catch
                {
                }
            }

            _binds.Clear();
            _boundRoots.Clear();
            _byRoot.Clear();
            _coverageLogged = false;
            // _fetchKeep is not emptied on every call. Kept delegates and owners stay referenced
            // after unbinding until the list passes 4000 entries, with three added per bound path.
            if (_fetchKeep.Count > 4000)
                _fetchKeep.Clear();
        }

        // Appearances are packed as starts << 16 | substitute appearances.
        private static string AppsText(string who)
        {
            // For example, 12 starts and 3 substitute appearances are stored as 786435 and shown
            // as '12 (3)'; with no substitute appearances only '12' is shown. Without a packed
            // value, the table's appearances column is used.
            if (long.TryParse(Mem(who, "@apps#"), out long packed))
            {
                long starts = packed >> 16;
                long subs = packed & 0xFFFF;
                if (subs <= 0)
                    return $"{starts}";
                return $"{starts} ({subs})";
            }
            return Mem(who, "stats-overall-appearances");
        }

        /// <summary>
        /// Prefers the fetched '@' value for field and falls back to the table column colId.
        /// Returns null when neither holds a value or no column is given.
        /// </summary>
        private static string Val(string who, string field, string colId = null)
        {
            string value = Mem(who, "@" + field);
            if (value == null)
            {
                if (colId == null)
                    return null;
                value = Mem(who, colId);
            }
            return value;
        }

        /// <summary>
        /// Parses with the invariant culture, taking whole numbers as they are and rounding
        /// decimals to the nearest whole number with ties to even. For example, '7.6' gives 8 and
        /// '2.5' gives 2; null or unparseable text gives null.
        /// </summary>
        private static int? Int(string s)
        {
            if (s == null)
                return null;
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int whole))
                return whole;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double real))
                return (int)Math.Round(real);
            return null;
        }
    }
}
