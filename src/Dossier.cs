using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Core.Logging.Interpolation;
using FM.UI;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;
using SI.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace CalmDark;

public class Dossier : MonoBehaviour
{
    public static bool Enabled = true;
    /// <summary>
    /// Once Fail has latched _failed, the dossier stays off: no shown code clears it, and Update
    /// returns at once.
    /// </summary>
    public static bool On => Enabled && !_failed;
    static bool _failed, _showFM;

    /// <summary>
    /// The frame on which Begin last saw FM's card; -1 means idle. Update measures its passes as an
    /// age from this frame.
    /// </summary>
    static int _armed = -1;

    static VisualElement _safe, _root;   // FM's player card, and ours
    static bool _full;
    static string _sig;
    static Data _last;
    static int _drawnFor = -1;   // the armed frame we last reported on

    // Extra passes after the card is armed, so CSS-driven reactions land today.
    static readonly int[] Late = { 30, 60, 120 };

    // While the tab icons animate, keep feeding the dossier
    // until this frame.
    static int _burstUntil = -1;

    public Dossier(IntPtr ptr) : base(ptr) { }

    public static void Begin(VisualElement safe)
    {
        // A different FM card node starts over: no full draw yet and no signature, so the next
        // pass both reads and redraws.
        if (_safe != safe)
        {
            _safe = safe;
            _full = false;
            _sig = null;
        }

        Hide(safe, !_showFM);
        var host = safe.hierarchy.parent;
        if (host == null)
            return;

        // Our root is rebuilt whenever it is missing or FM has moved the card under another host.
        // FM's borrowed widgets go back first, so they are not removed along with the old root.
        if (_root == null || _root.hierarchy.parent != host)
        {
            View.GiveBack();
            _root?.RemoveFromHierarchy();
            View.MovedRoles = null;   // FM rebuilds these rows with new nodes
            View.Oop = false;
            View.ResetSections();
            _root = View.Build();
            host.hierarchy.Add(_root);
            _full = false;
            _sig = null;
        }

        // Stay invisible until we hold live data.  It does not stop FM
        // rebuilding the card (nav-probe shows that is structural), but
        // it does stop the player watching them work over the top.
        if (!_full)
            _root.style.visibility = Visibility.Hidden;
        // Ctrl+F7's choice holds across cards: with FM's view selected, our root stays built but
        // takes no space.
        _root.style.display = _showFM ? DisplayStyle.None : DisplayStyle.Flex;

        // Arming restarts the read schedule in Update: every frame up to age 60, then the Late
        // frames.
        _armed = Time.frameCount;
    }

    static bool _skinOffLogged;

    // FM's own report view owns the card when the skin is not selected.
    // Back out the same way Fail does, and get back out of the way: leaving
    // our stale panel gathered on top of the player's Details panel.
    static void SkinOff()
    {
        if (!_skinOffLogged)
        {
            _skinOffLogged = true;
            Plugin.L.LogInfo("dossier: the Calm Dark skin is not selected, FM's own Overview shows");
        }
        View.GiveBack();
        if (_safe != null)
            Hide(_safe, false);
        _root?.RemoveFromHierarchy();
        _root = null;
        _armed = -1;
        _full = false;
    }

    // Live values changed: the next frame redraws if the signature moved.
    static bool _liveDirty;

    // A tab icon just mutated: give the burst passes work to do.
    public static void Burst() => _burstUntil = Time.frameCount + 20;

    public static void LiveDirty() => _liveDirty = true;

    /// <summary>
    /// Hides with visibility and opacity only. The card keeps its layout and its worldBound values,
    /// which Reader relies on for row order and for pitch positions.
    /// </summary>
    static void Hide(VisualElement e, bool hide)
    {
        // Keep it laid out and hit-testable, but nobody can see it.
        e.style.visibility = hide ? Visibility.Hidden : StyleKeyword.Null;
        e.style.opacity = hide ? StyleKeyword.Undefined : StyleKeyword.Null;
    }

    /// <summary>
    /// This is the one failure path. It is logged once, hands FM's widgets and card back, and turns
    /// the dossier off for the session. The cleanup is itself guarded, so a second throw cannot
    /// escape from here.
    /// </summary>
    public static void Fail(string where, Exception ex)
    {
        _failed = true;
        Plugin.L.LogWarning($"dossier off ({where}): {ex.Message}\n{ex.StackTrace}");
        try
        {
            View.GiveBack();
            if (_safe != null)
                Hide(_safe, false);   // give the real report back
            _root?.RemoveFromHierarchy();
        }
        catch { }
        _root = null;
        _safe = null;
        _armed = -1;
    }

    // ------------------------------------------------------------- keys
    static class Keys
    {
        public static bool Toggle;
        static bool _wired;
        /// <summary>
        /// Holds both the managed delegate and its Il2Cpp wrapper, so neither is collected while
        /// InputSystem still calls it.
        /// </summary>
        static readonly List<object> KeepAlive = new();

        // New Input System sends no Input.GetKeyDown, and FM has its own
        // binding layer on top: hooking IMGUIEvent stopped the callback
        // dead.  First rung it does not touch - an InputSystem.onAfterUpdate
        // callback reading Keyboard.current directly.
        public static void Wire()
        {
            // The callback is wired once per session. Wire runs every frame from Update, so this
            // guard is what stops it stacking.
            if (_wired)
                return;
            _wired = true;

            Action act = () =>
            {
                var kb = Keyboard.current;
                if (kb == null)
                    return;
                // wasPressedThisFrame together with a held Ctrl gives one toggle per press. Update
                // consumes the flag on its next frame.
                if ((kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed) && kb.f7Key.wasPressedThisFrame)
                    Toggle = true;
            };
            var il = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(act);
            KeepAlive.Add(act);   // the delegate can be collected
            KeepAlive.Add(il);    // and so can the wrapper
            InputSystem.onAfterUpdate += il;
        }
    }

    void Update()
    {
        // Cost is flushed before the On check would return, so each frame's timings are reported
        // once.
        Cost.Flush();
        if (!On)
            return;
        try
        {
            Keys.Wire();
            if (Keys.Toggle)
            {
                Keys.Toggle = false;
                _showFM = !_showFM;
                // _safe.panel is null once FM has detached the card. Styling a detached node would
                // do nothing useful.
                if (_safe != null && _safe.panel != null)
                    Hide(_safe, !_showFM);
                if (_root != null)
                    _root.style.display = _showFM ? DisplayStyle.None : DisplayStyle.Flex;
                // FM's own tabs are back in _safe while its report shows;
                // return them before the probe runs on a tree it now owns.
                if (_showFM)
                    View.GiveBack();
                else if (_root != null && _last != null)
                    View.Adopt(_root, _last);
                // _last read FM's widgets in our box, not back in its card: a read now finds them.
                Burst();
                Plugin.L.LogInfo($"dossier: Ctrl+F7, {(_showFM ? "FM's view" : "the dossier")}");
            }
            if (_safe == null || _safe.panel == null || _root == null)
                return;

            // Every 20 frames while shown: is the skin still selected, has
            // the window narrowed, and has the director's ask box changed.
            if (_full && !_showFM && Time.frameCount % 20 == 0)
            {
                // Our stylesheet makes the root absolute. If it resolves to anything else, the
                // skin has been deselected while the card is shown.
                if (_root.resolvedStyle.position != Position.Absolute)
                    { SkinOff(); return; }
                View.Narrow(_root, _last);
                var (ask, dof) = Verdict.Chip(Faces.Up(_safe,
                    e => e.name == "PlayerReport", 20));
                // The ask box is compared by reference. A null director name never overwrites a
                // known one, so the pill keeps the last name read.
                if (ask != View.DirAsk || dof != null && dof != View.Dof)
                {
                    View.DirAsk = ask;
                    View.Dof = dof ?? View.Dof;
                    Burst();
                }
            }
            // Live values changed: redraw only if what Fill writes moved.
            if (_liveDirty && _last != null && _full)
            {
                _liveDirty = false;
                // This redraws from the last Data, with only live values new. It is cheaper than a
                // full walk and rebuilds only if the signature moved.
                var lsig = _last.Signature();
                if (lsig != _sig)
                {
                    var cl = Cost.Start();
                    View.Fill(_root, _last);
                    _sig = lsig;
                    Cost.Add("dossier redraw", cl);
                }
            }
            // Late catches the one-frame keyed attributes; the
            // burst after a click chases tab layout changes.
            if (_armed < 0 && Time.frameCount > _burstUntil)
                return;
            // With no card armed but a burst still running, the age is pinned at 121. That skips
            // the first-60 and Late passes, so only the burst reads, and the age above 120 returns
            // _armed to -1 once the burst ends.
            if (_armed < 0)
                _armed = Time.frameCount - 121;
            var age = Time.frameCount - _armed;
            // A card is read every frame until its first full draw, for at most 60 frames. After
            // that, only bursts and the Late ages 30, 60 and 120 read it.
            bool work_now = !_full && age <= 60;           // first 60 frames
            bool bursting = Time.frameCount <= _burstUntil;
            if (!work_now && !bursting && Array.IndexOf(Late, age) < 0)
            {
                if (age > 120)
                    _armed = -1;
                return;
            }

            var sw = Cost.Start();
            var d = Reader.Read(_safe);
            // A language change invalidates every signature. Translated text does not change any
            // content key, so the redraw has to be forced here.
            if (Tr.Changed)
            {
                Tr.Changed = false;
                _sig = null;   // translated text moves no content key
                View.ResetSections();
            }
            d.Live = Live.Read(_safe, d.PlayerKey);
            // Until age 60, a card missing its name, its rows or its photo key is not drawn. From
            // age 60 on, whatever was read is drawn anyway.
            if ((d.Name == null || d.Rows.Count == 0 || d.PlayerKey == null) && age < 60)
            {
                // Half-built: FM has not bound this card yet.  Wait up to
                // 60 frames, then draw what there is.
                Cost.Add("dossier read", sw);
                return;
            }
            _last = d;

            var sig = d.Signature();
            // Redraw only when what Fill writes has changed.
            if (sig != _sig)
            {
                View.Fill(_root, d);
                _sig = sig;
                // Logs once per armed card, and only in debug.
                if (_drawnFor != _armed && Plugin.Debug)
                {
                    _drawnFor = _armed;
                    var top = d.Dots.Count > 0
                        ? $", first {d.Dots[0].Name} at {d.Dots[0].X:0.00},{d.Dots[0].Y:0.00} #{ColorUtility.ToHtmlStringRGBA(d.Dots[0].Colour)}"
                        : "";
                    Plugin.L.LogInfo($"dossier: {d.Name}, {d.Rows.Count} attributes, " +
                        $"{d.Dots.Count} pitch dots{top}, {d.Roles.Count} roles, " +
                        $"drawn at +{age}f ({sw.Elapsed.TotalMilliseconds:0.0}ms)");
                }
            }
            // The position check runs only here, on the first full draw. From then on the
            // every-20-frames check in Update repeats it.
            if (!_full)
            {
                // First show: our stylesheet places the card absolutely;
                // if it does not, the skin is not selected.
                if (_root.resolvedStyle.position != Position.Absolute)
                    { SkinOff(); return; }
                _full = true;
                _root.style.visibility = StyleKeyword.Null;   // only now
            }
            // Every frame while shown, because FM re-applies its own margins.
            View.Narrow(_root, _last);
            // Adopt is idempotent: widgets already parented under our box are skipped, so calling
            // it every pass moves nothing twice.
            if (!_showFM)
                View.Adopt(_root, d);
            Cost.Add("dossier read", sw);
        }
        catch (Exception e) { Fail("update", e); }
    }

    // ------------------------------------------------------------ model
    internal sealed class Row { public string Group, Name, Value; public bool Key; public float Y; }
    internal sealed class Dot { public string Name; public int Index; public float X, Y; public Color Colour; public bool Selected; }
    internal sealed class RoleRow
    {
        public string Name; public float Stars, Y;
        public Toggle Pick; public bool Picked;   // the role checkbox in the row
    }

    /// <summary>
    /// One read of FM's card. Null strings mean not found. Apps stays -1 until a season line
    /// parses.
    /// </summary>
    internal sealed class Data
    {
        public string PlayerKey, Name, Number, Positions, Age, Club, Nation, Value, Wage, Expiry,
                      ClubKey, FlagKey;
        public SIButton ClubBtn, NationBtn;
        public string Personality, Height, LeftFoot, RightFoot, SelectedRole, Grade, ScoutLine;
        public string BestRole;   // the best-fit role name, unscouted
        public float BestRoleY = float.MaxValue;   // draw order proxy
        public readonly List<string> BestRoleStars = new();   // its fit circles, why it is best
        public readonly List<Dot> Dots = new();
        public readonly List<RoleRow> Roles = new();   // role fit, training menu
        public FMTacticsPanel Pitch;            // the live pitch, for clicks
        public SIButton Ip, Oop;                // tabs on the real pitch
        public int Apps = -1;
        public Live.Values Live;                // the spool's, when open
        public string Form, Fitness, Happiness, Training, Discipline, Tactic;
        public int Subs;
        public VisualElement ActionsBox, FlagsBox, RoleBox;   // FM's own widgets
        public readonly List<string> Ability = new(), Potential = new(), Flags = new(),
                          Traits = new(), TacticIP = new(), Feet = new();
        public readonly List<Row> Rows = new();
        public readonly List<string> Headings = new();
        public readonly Dictionary<string, string> Titles = new();        // tile name -> FM's heading
        public readonly Dictionary<string, string> GroupTitles = new();   // group -> FM's heading

        // What View.Fill later writes.  Pitch dots included: the selected
        // position moves without anything else in this list changing.
        public string Signature()
        {
            var b = new StringBuilder();
            foreach (var s in new[]
            {
                PlayerKey, Name, Number, Positions, Age, Club, Nation, ClubKey, FlagKey, Value,
                Wage, Expiry,
                Personality, Height, LeftFoot, RightFoot, SelectedRole, Form, Fitness, Happiness,
                Training, Discipline, Tactic, Grade, ScoutLine, BestRole,
            })
                b.Append(s).Append('|');
            b.Append(Apps).Append(Subs).Append('|');
            foreach (var list in new[] { Ability, Potential, Flags, Traits, TacticIP, BestRoleStars })
                b.Append(string.Join(",", list)).Append('|');
            foreach (var d in Dots)
                b.Append(d.Name).Append(ColorUtility.ToHtmlStringRGBA(d.Colour)).Append(d.Selected ? "*" : "").Append(';');
            foreach (var pr in Roles)
                b.Append(pr.Name).Append(pr.Stars).Append(pr.Picked ? "*" : "").Append(';');
            b.Append(View.P90Mode).Append(View.RadarIdx).Append(View.Dof)
             .Append(View.DirAsk != null).Append(Verdict.Loaded);  // chip pill
            if (Live != null)   // per-90, on whichever binding sets it
            {
                b.Append(Live.Personality).Append(Live.Height)
                 .Append(string.Join(",", Live.Traits));   // Read rules
                // PA is as reliable as CA now the spool is read.
                b.Append(Live.RadarAnswered).Append(Live.Radars.Count)
                 .Append(Live.Scouted).Append(Live.Competition);
                b.Append(Live.CaAnswered).Append(Live.PaAnswered)
                 .Append(Live.CaMin).Append(Live.CaMax).Append(Live.PaMin).Append(Live.PaMax);
                foreach (var kv in Live.Per90)
                    b.Append(kv.Key).Append(kv.Value);
                // The spider and the coach report answer on bindings of their own (Fill draws them).
                var co = Live.Coach;
                b.Append(Live.Spider.Count).Append(co.Answered).Append(co.Scouted).Append(co.Author).Append(co.Job)
                 .Append(co.Date).Append(co.Grade).Append(co.Ability).Append(co.Potential).Append(co.BestRole)
                 .Append(co.Position).Append(co.Pros.Count).Append(co.Cons.Count);
            }
            foreach (var r in Rows)
                b.Append(r.Group).Append(r.Name).Append(r.Value).Append(r.Key ? "*" : "").Append(';');
            return b.ToString();
        }
    }

    // ------------------------------------------------------------ reader
    static class Reader
    {
        /// <summary>
        /// Reader's own group keys. A heading whose upper-cased text is one of these sets the group
        /// directly.
        /// </summary>
        static readonly HashSet<string> Groups = new() { "TECHNICAL", "SET PIECES", "MENTAL", "PHYSICAL", "GOALKEEPING" };
        /// <summary>
        /// A match rating with two decimals and either separator, e.g. "7.25" or "6,80".
        /// </summary>
        static readonly Regex Rating = new(@"^\d{1,2}[.,]\d\d$");
        /// <summary>
        /// A ban tally such as "2/5".
        /// </summary>
        static readonly Regex Tally = new(@"^[0-9]+/[0-9]+$");
        static readonly Regex Wage = new(@"\bp[/.] ?\p{L}");   // "£12k p/w", "€1.2m p/a"
        /// <summary>
        /// Three numbers split by ".", "/" or "-", with a four-digit year. ParseDate decides which
        /// is the day and which the month.
        /// </summary>
        internal static readonly Regex DateRx = new(@"^(\d{1,2})[./-](\d{1,2})[./-](\d{4})$");
        static readonly Regex AppsRx = new(@"^(\d+)(?:\s*\((\d+)\))?$");   // "12" or "12 (3)"
        static readonly string[] KeyClasses = { "attributes-row-number-key", "attributes-row-number-key-no-border",
                                                "attributes-row-number-key-oop" };

        // The walk stops this deep.
        const int DEPTH = 90;

        public static Data Read(VisualElement safe)
        {
            var d = new Data();
            var ctx = new Ctx();
            // The context starts empty. Header and tile flags switch on as the walk enters the
            // named regions.
            Walk(safe, d, ctx, 0);
            // The vacated Attributes tile reads back into the shared attrs host.
            var moved = View.MovedRoles;
            // FM's role rows live outside the card while they are moved. They are walked as the
            // attributes tile, so pitch, roles and rows read the same either way.
            if (moved != null && moved.panel != null)
            {
                ctx.Tile = "PlayerAttributesBlock";
                Walk(moved, d, ctx, 0);
            }

            // Keep FM's group order, rows top to bottom within each group.
            var groups = new List<string>();
            // Groups keep their first-seen order; within each group, rows sort by screen Y.
            // Example: MENTAL rows read out of layout order still draw top to bottom.
            foreach (var r in d.Rows)
                if (!groups.Contains(r.Group))
                    groups.Add(r.Group);
            var ordered = new List<Row>();
            foreach (var g in groups)
            {
                var part = d.Rows.FindAll(r => r.Group == g);
                part.Sort((a, b) => a.Y.CompareTo(b.Y));
                ordered.AddRange(part);
            }
            d.Rows.Clear();
            d.Rows.AddRange(ordered);

            // Feet reads as label, word, label, word: "Left foot", its rating, "Right foot", its
            // rating. The labels (0 and 2) also feed language detection below.
            if (d.Feet.Count >= 4)
            {
                d.LeftFoot = d.Feet[1];   // left word follows "left foot" label
                d.RightFoot = d.Feet[3];
            }
            d.Roles.Sort((a, b) => a.Y.CompareTo(b.Y));
            var headings = new List<string>(d.Headings);
            if (d.Feet.Count >= 4)
            {
                headings.Add(d.Feet[0]);
                headings.Add(d.Feet[2]);
            }
            Tr.Detect(headings);
            // A caution tally wins; ban rows with none counting read, in
            // English, as no bans close.
            d.Discipline = ctx.Bans.Count > 0
                ? Tr.Yellows(ctx.Bans[0])
                : (ctx.BanRows > 0 && Tr.English ? "No bans close" : null);
            if (d.TacticIP.Count > 0)
                d.Tactic = string.Join(" · ", d.TacticIP);
            return d;
        }

        sealed class Ctx
        {
            public string Tile, Group;
            public bool Header, Feet, TacticIP, InBans;
            public int BanRows;
            public readonly List<string> Bans = new();   // ban type per row
        }

        static string Txt(VisualElement e)
        {
            return Faces.Plain((e.TryCast<SIText>())?.text);
        }

        static void Walk(VisualElement e, Data d, Ctx c, int depth)
        {
            // Anything deeper than DEPTH is not read at all.
            if (depth > DEPTH)
                return;   // region not read at all, no matter what
            var n = e.name ?? "";
            // The context before this element. Restore puts it back, so a tile, header or ban flag
            // set here covers only this subtree.
            var tile = c.Tile;
            var group = c.Group;
            var header = c.Header;
            var feet = c.Feet;
            var tip = c.TacticIP;
            var bans = c.InBans;

            if (n == "ReportHeader")
                c.Header = true;
            else if (e.ClassListContains("si-tile") && n.Length > 0)
                c.Tile = n;

            if (c.Header)
            {
                switch (n)
                {
                    case "PersonImage":
                        var im = e.TryCast<SI.UI.Image>();
                        var id = im?.m_imageAddressableID;
                        if (id != null && id.StartsWith("person_"))
                            d.PlayerKey = id;
                        break;
                    case "CurrentAbility": Stars(e, d.Ability); break;
                    case "PotentialAbility": Stars(e, d.Potential); break;
                    case "PlayerReportHeaderScoutSection": Scout(e, d); break;

                    case "ClubImage":
                        d.ClubKey ??= Key(e, "club_");
                        break;
                    case "ClubButton":
                        d.ClubBtn ??= e.TryCast<SIButton>();
                        break;
                    case "NationButton":
                        d.NationBtn ??= e.TryCast<SIButton>();
                        break;
                    case "NationFlag":
                        d.FlagKey ??= Key(e, "nation_logo_");
                        break;
                    case "FrameActions":
                        d.ActionsBox = e;
                        break;
                    case "StatusFlagsWidget":
                        d.FlagsBox = e;
                        break;
                    // cell-standard-regular on its own matches the labels too;
                    // only the numbered cells are the facts.
                    case "data_display-cell-standard-regular-1":
                        d.Positions ??= FirstText(e); break;
                    case "data_display-cell-standard-regular-2":
                        d.Age ??= FirstText(e); break;
                    case "PlayingTeam":
                        d.Club ??= FirstText(e); break;
                    case "NationLink":
                        var nat = FirstText(e);
                        // A text of three characters or fewer is passed over, and a later, longer
                        // text can still fill Nation.
                        if (nat != null && nat.Length > 3)
                            d.Nation ??= nat;   // "US", the _1 tile, stays off
                        break;
                }
                // Who pays and how long, straight off the header widgets.
                if (n.StartsWith("data_display-string_with_icon") && d.Value == null)
                {
                    var v = FirstText(e);
                    if (v != null && Regex.IsMatch(v, @"\d") && !Wage.IsMatch(v))
                        d.Value = v;
                }
                if (n.EndsWith("Kit") && d.Number == null)
                    d.Number = FirstText(e);
                if (e.ClassListContains("player-status"))
                {
                    var f = FirstText(e);
                    if (!string.IsNullOrEmpty(f))
                        d.Flags.Add(f);
                }
                if (e.ClassListContains("sitext"))
                {
                    if (d.Name == null && n == "text" && (e.TryCast<SIText>()?.text ?? "").Contains("<link="))
                    {
                        d.Name = Txt(e);   // straight off e, before Restore rewinds it
                        View.Fonts.Learn(e, display: true);
                    }
                    else if (n == "primary-text")
                    {
                        View.Fonts.Learn(e, display: false);
                        var t = Txt(e);
                        if (Wage.IsMatch(t))
                            d.Wage ??= t;
                    }
                    else if (n == "secondary-text" && d.Expiry == null)
                    {
                        var t = Txt(e);
                        if (DateRx.IsMatch(t))
                        {
                            d.Expiry = t;
                            // FM keeps the pay above the date: "£98,020 p/w
                            // // 08/02/2026".
                            var hp = e.hierarchy.parent;
                            // The wage is taken from the sibling directly above the expiry date,
                            // and only if it holds a digit.
                            var hi = hp == null ? -1 : hp.hierarchy.IndexOf(e);
                            var above = hi > 0 ? hp.hierarchy[hi - 1] : null;
                            if (d.Wage == null && above?.name == "primary-text")
                            {
                                var wv = Txt(above);
                                if (Regex.IsMatch(wv, @"\d"))
                                    d.Wage = wv;
                            }
                        }
                    }
                }
            }
            else if (c.Tile == "PlayerAttributesBlock")
            {
                // Pitch scan first: dots are not sitext, and a row or a tab
                // is not in here.
                if (n == "position-selector-pitch")
                {
                    Pitch(e, d);
                    Restore();
                    return;
                }
                const int FETCH = 8;   // overflow-clip field / values row
                if (n.EndsWith("attributes_row"))
                {
                    // Name, bar and keyed path in one read (two
                    // passes capped the reach and left keys blank).
                    Row r = new(){ Group = c.Group ?? "" };
                    r.Y = e.worldBound.y;
                    var name = PitchStore.Find(e, x => x.name == "text", FETCH);
                    var val = PitchStore.Find(e, x => x.name == "badge-text" || x.name == "value-text", FETCH);
                    r.Name = name == null ? null : Txt(name);
                    r.Value = val == null ? null : Txt(val)?.Replace('–', '-').Replace(" ", "");
                    // A value with "/" is a tally, not an attribute, so the row is dropped.
                    if (r.Value != null && r.Value.Contains("/"))
                    {
                        Restore();   // a fraction, not an attribute figure
                        return;
                    }
                    const int HOPS = 4;
                    // A row counts as key if a key class sits up to 4 ancestors above it or
                    // anywhere within FETCH levels below it.
                    r.Key = Faces.Up(e, isKey, HOPS) != null || PitchStore.Find(e, isKey, FETCH) != null;
                    if (!string.IsNullOrEmpty(r.Name) && !string.IsNullOrEmpty(r.Value))
                        d.Rows.Add(r);
                    Restore();
                    return;
                }
                // Role tiles are reports, not rows: pitch order only, one
                // picked at a time.
                if (!c.InBans && e.ClassListContains("streamed-table__row"))
                {
                    bool stars = PitchStore.Find(e, x => x.ClassListContains("fm-star-rating-container"), FETCH + 4) != null;
                    if (stars)
                    {
                        float top = e.worldBound.y;
                        var texts = new List<VisualElement>();
                        All(e, x => x.ClassListContains("sitext"), texts, 20);
                        string rname = null;
                        foreach (var t in texts)
                        {
                            var s = Txt(t);
                            if (s.Length > 2 && !Regex.IsMatch(s, @"^\d"))
                            { rname = s; break; }
                        }
                        if (rname != null)
                        {
                            var sts = new List<string>();
                            Stars(PitchStore.Find(e, x => x.ClassListContains("fm-star-rating-container"), FETCH + 4), sts);
                            var pick = PitchStore.Find(e, x => x.TryCast<Toggle>() != null, FETCH)?.TryCast<Toggle>();
                            d.Roles.Add(new RoleRow { Name = rname, Stars = StarValue(sts), Y = top,
                                                      Pick = pick, Picked = pick != null && pick.value });
                            // The topmost role tile on screen becomes the best role, and its stars
                            // stand in for ability when unscouted.
                            if (top < d.BestRoleY)   // the topmost tile
                            {
                                d.BestRoleY = top;
                                d.BestRole = rname;
                                d.BestRoleStars.Clear();
                                d.BestRoleStars.AddRange(sts);
                            }
                        }
                        Restore();
                        return;
                    }
                }
                if (n == "main-frame" && d.RoleBox == null)
                    d.RoleBox = e.hierarchy.parent?.hierarchy.parent;   // main-content
                if (n == "ip-tab-button")
                    d.Ip = e.TryCast<SIButton>();
                else if (n == "oop-tab-button")
                    d.Oop = e.TryCast<SIButton>();
                if (n == "FootednessFrame")
                    c.Feet = true;
                if (n.StartsWith("Bans") || n == "PlayerReportBansBlock")
                    c.InBans = true;
                // Rows, not labels: one ban spends several labels.
                if (c.InBans && e.ClassListContains("streamed-table__row"))
                {
                    // Every ban row is counted, so Read can tell "rows with no tallies" from "no
                    // rows at all".
                    c.BanRows++;   // the baseline row counts; the finding does not
                    string type = null, tally = null;
                    var cells = new List<VisualElement>();
                    All(e, x => x.ClassListContains("sitext"), cells, 20);
                    foreach (var t in cells)
                    {
                        var s = Txt(t);
                        if (Tally.IsMatch(s))
                            tally = s;
                        else if (type == null && s.Length > 1)
                            type = s;
                    }
                    // A tally starting "0/" holds no cautions and is skipped.
                    if (tally != null && !tally.StartsWith("0/"))   // 0/N is not a caution
                        c.Bans.Add(tally);
                    Restore();
                    return;
                }
                if (e.ClassListContains("sitext"))
                {
                    var t = Txt(e);
                    var up = t.ToUpperInvariant();
                    // Section headings: the frame around them names the group;
                    // the foot labels share the look but set no group.
                    if (e.ClassListContains("condensed-xs-regular")
                        && e.ClassListContains("secondary-text-colour")
                        && e.TryCast<SIText>() != null)
                    {
                        var parent = e.hierarchy.parent?.name;
                        // A heading under an unknown frame falls back on its own text. Failing
                        // that, a heading straight after MENTAL is taken as PHYSICAL and any other
                        // as OTHER. The foot frames never change the group.
                        var set = parent switch
                        {
                            "Technical" or "GKTechnical" => "TECHNICAL",
                            "Setpieces" => "SET PIECES",
                            "MentalsFrame" => "MENTAL",
                            "Physical" => "PHYSICAL",
                            "Goalkeeper" => "GOALKEEPING",
                            "LeftFootTextFrame" or "RightFootFrame" => null,
                            _ => Groups.Contains(up) ? up : (c.Group == "MENTAL" ? "PHYSICAL" : "OTHER"),
                        };
                        if (set != null)
                        {
                            c.Group = set;
                            d.Headings.Add(t);
                            if (!d.GroupTitles.ContainsKey(set))
                                d.GroupTitles[set] = t;
                        }
                    }

                    switch (n)
                    {
                        case "PlayerPersonalityText": d.Personality = t; View.Fonts.Learn(e, display: false); break;
                        case "PersonHeightText": d.Height = t; View.Fonts.Learn(e, display: false); break;
                        case "TraitsText":
                            if (t.Length > 0)
                                d.Traits.Add(t);   // "Leader" and "No motivation" both
                            break;
                        case "selected-pos-text": d.SelectedRole = t; break;
                    }
                    if (c.Feet && t.Length > 0)
                        d.Feet.Add(t);
                }
            }
            else if (n == "title-text" && c.Tile != null && e.ClassListContains("sitext"))
            {
                // A block's own heading, however FM phrases it.
                var t = Txt(e);
                if (t.Length > 0 && !d.Titles.ContainsKey(c.Tile))
                    d.Titles[c.Tile] = t;
            }
            else if (e.ClassListContains("sitext") && n != "title-text")
            {
                var t = Txt(e);
                // Blanks all-caps texts of four or more letters, so a code cannot fill Form,
                // Fitness or the other strip values.
                if (t.Length > 3 && t == t.ToUpperInvariant()
                    && Regex.IsMatch(t, "[A-Z]{4}"))   // all caps and four letters: a club code
                { t = ""; }
                switch (c.Tile)
                {
                    case "PlayerForm":
                        if (Rating.IsMatch(t) && d.Form == null)
                            d.Form = t;
                        break;
                    case "PlayerTrainingOverview":
                        // Detailed overview is the planned one; the last write
                        // used to win with a half-built card.
                        if (Rating.IsMatch(t) && d.Training == null)
                            d.Training = t;
                        break;
                    case "FItness":
                        if (t.Length > 1 && d.Fitness == null)
                            d.Fitness = t;
                        break;
                    case "Happiness":
                        // n = "StartingJobSingleValueText" also carries a
                        // number, as formation strength - skip those.
                        if (t.Length > 1 && !int.TryParse(t, out _) && d.Happiness == null)
                            d.Happiness = t;
                        break;
                    case "PlayerSeasonStats":
                        if ((n == "StartingAndSubAppearances" || n == "OnlyStartingAppearances")
                            && AppsRx.Match(t) is { Success: true } am)
                        {
                            // Starter text can resolve while subs still read 0;
                            // never downgrade a fuller read, same rule as Scout.
                            var starts = int.Parse(am.Groups[1].Value);
                            var subs = am.Groups[2].Success ? int.Parse(am.Groups[2].Value) : 0;
                            // A read replaces the stored apps only when starts plus subs is
                            // larger. Apps starts at -1, so the first "0" is still accepted.
                            if (starts + subs > d.Apps + d.Subs) { d.Apps = starts; d.Subs = subs; }
                        }
                        break;
                    case "TacticalEffectiveness":
                        // The bar-colour subtext is bare "IP"/"OOP";
                        // one word is not one axis.
                        if (c.TacticIP && t.Length > 0)
                            d.TacticIP.Add(t);
                        break;
                }
            }

            // Inside the attributes block the group is not restored. A heading sets it for the
            // sibling rows that follow, not only for its own children.
            void Restore() { c.Tile = tile; c.Header = header; c.Feet = feet; c.TacticIP = tip; c.InBans = bans; if (c.Tile != "PlayerAttributesBlock") c.Group = group; }
            bool isKey(VisualElement x)
            {
                foreach (var cls in KeyClasses)
                    if (x.ClassListContains(cls))
                        return true;
                return false;
            }
            // This is set after the IP node has been read itself, so only its descendants feed
            // TacticIP. Restore clears it on the way out.
            if (c.Tile == "TacticalEffectiveness" && n == "IP")
                c.TacticIP = true;   // its settle frame shows no selected class

            var kids = e.hierarchy.childCount;
            for (int i = 0; i < kids; i++)
                Walk(e.hierarchy.ElementAt(i), d, c, depth + 1);
            Restore();
        }

        // The three FM states, rated: filled stars between the pair,
        // or at a level.
        static float StarValue(List<string> states)
        {
            // Full counts 1 and half counts 0.5. Example: full, full, half, empty, empty gives
            // 2.5.
            float v = 0f;
            foreach (string s in states)
                if (s.Contains("max-potential-level-fullfilled")) v += 1f;
                else if (s.Contains("half-potential")) v += 0.5f;
            return v;
        }

        // The formation pitch: dots for every experienced position, filled
        // to the player's rating, with a box round the one he is set to play.
        static string _pitchLog;

        static void Pitch(VisualElement e, Data d)
        {
            const int SHALLOW = 4;
            var panel = e.TryCast<FMTacticsPanel>() != null
                ? e
                : PitchStore.Find(e, x => x.TryCast<FMTacticsPanel>() != null, SHALLOW);
            if (panel == null)
                return;
            e = panel;
            d.Pitch = e.TryCast<FMTacticsPanel>();
            var r = e.worldBound;
            int n = e.hierarchy.childCount;
            int k = 0;
            // Count the typed markers among the pitch's own children; with
            // none, the position codes in the names stand in for them.
            for (int i = 0; i < n; i++)
                if (e.hierarchy.ElementAt(i).TryCast<FMPitchIndicator>() != null)
                    k++;
            // Only logged when the summary changes, so an unchanged pitch logs nothing frame after
            // frame.
            var summary = $"pitch {r.width:0}x{r.height:0}, {n} children, {k} typed markers";
            if (Plugin.Debug && summary != _pitchLog)
            {
                _pitchLog = summary;
                Plugin.L.LogInfo($"dossier: {summary}");
            }
            // An unlaid-out pitch yields no dots at all, rather than dots at NaN positions.
            if (float.IsNaN(r.width) || r.width < 10f)
                return;

            int rendered = 0;
            for (int i = 0; i < n; i++)
            {
                var ch = e.hierarchy.ElementAt(i);
                bool marker = k > 0
                    ? ch.TryCast<FMPitchIndicator>() != null
                    : Regex.IsMatch(ch.name ?? "", @"^[A-Z]{2,4}$");
                if (!marker)
                    continue;
                // idx counts every marker, even ones skipped below, so Index stays FM's child
                // order for HandleClick.
                int idx = rendered++;
                var cr = ch.worldBound;
                if (float.IsNaN(cr.width) || cr.width < 1f)
                    continue;   // not laid out
                // Fill and selection sit under extra -container/-background
                // children wherever FM built them that deep.
                var circle = PitchStore.Find(ch, x => x.ClassListContains("position-attribute-indicator"), SHALLOW + 10);
                // A marker whose name is not in Grid is dropped, but it has still used up an
                // index.
                if (!Grid.TryGetValue(ch.name ?? "", out var pos))
                    continue;
                d.Dots.Add(new Dot
                {
                    Name = ch.name,
                    Index = idx,
                    X = pos.X,   // fraction across the row, as FM's pitch
                    Y = pos.Y,   // fraction down the pitch, as FM's pitch
                    Colour = circle == null ? Color.clear : circle.resolvedStyle.backgroundColor,
                    Selected = PitchStore.Find(ch, x => x.ClassListContains("position--filled--selected"), SHALLOW + 4) != null,
                });
            }
        }

        // FM's formation coords: X is the line's fraction across the pitch,
        // Y the slot's fraction down it.
        static readonly Dictionary<string, (float X, float Y)> Grid = BuildGrid();

        static Dictionary<string, (float X, float Y)> BuildGrid()
        {
            var g = new Dictionary<string, (float X, float Y)>
            {
                ["GK"] = (0.06f, 0.50f),
            };
            var lines = new (string Line, float X, string[] Slots)[]
            {
                ("D",  0.20f, new[] { "DR", "DCR", "DC", "DCL", "DL" }),
                ("DM", 0.35f, new[] { "WBR", "DMR", "DMC", "DML", "WBL" }),
                ("M",  0.51f, new[] { "MR", "MCR", "MC", "MCL", "ML" }),
                ("AM", 0.68f, new[] { "AMR", "AMCR", "AMC", "AMCL", "AML" }),
            };
            // Slots run from the right flank to the left. Example: DR sits at (0.20, 0.86) and DL
            // at (0.20, 0.14).
            float[] ys = { 0.86f, 0.68f, 0.50f, 0.32f, 0.14f };
            foreach (var (_, x, slots) in lines)
                for (int i = 0; i < 5; i++)
                    g[slots[i]] = (x, ys[i]);
            g["STR"] = (0.86f, 0.68f);
            g["ST"] = (0.86f, 0.50f);
            g["STL"] = (0.86f, 0.32f);
            return g;
        }

        // --------------------------------------------------- scouting report
        // Under "Scouting Report": one line saying what impression he made,
        // then a grade and a number of stars that are not his ability.
        static void Scout(VisualElement e, Data d)
        {
            var texts = new List<VisualElement>();
            All(e, x => x.ClassListContains("sitext"), texts, 40);
            foreach (var t in texts)
            {
                var s = Txt(t);
                if (s.Length == 0 || s == "Scouting Report")
                    continue;
                // One letter A to F, with an optional + or -, is the grade. Every other non-empty
                // text, except the heading, is taken as the scout line.
                if (Regex.IsMatch(s, @"^[A-F][+-]?$"))   // the big letter
                    d.Grade ??= s;   // the first read wins
                else
                    d.ScoutLine ??= s;
            }
        }

        // --------------------------------------------------- residue
        // Sprite atlas key, not a URL.
        static string Key(VisualElement e, string prefix)
        {
            var im = e.TryCast<SI.UI.Image>();
            var id = im?.m_imageAddressableID;
            return id != null && id.StartsWith(prefix) ? id : null;
        }

        static string FirstText(VisualElement e)
        {
            var t = PitchStore.Find(e, x =>
                x.ClassListContains("sitext") && !string.IsNullOrEmpty(Faces.Plain((x.TryCast<SIText>())?.text)), 12);
            return t == null ? null : Txt(t);
        }

        static void Stars(VisualElement e, List<string> into)
        {
            var all = new List<VisualElement>();
            All(e, x => x.ClassListContains("fm-star-rating-star")
                     || x.ClassListContains("fm-star-rating-star-no-margin"), all, 16);
            foreach (var s in all)
            {
                string state = null;
                foreach (var name in View.StarStates)
                    if (s.ClassListContains(name)) { state = name; break; }
                // A star with no known state class reads as an empty star.
                into.Add(state ?? View.StarStates[2]);
            }
        }

        /// <summary>
        /// Depth counts down. The element at depth 0 is still tested, but its children are not.
        /// </summary>
        static void All(VisualElement el, Func<VisualElement, bool> match, List<VisualElement> into, int depth)
        {
            if (el == null || depth < 0)
                return;
            if (match(el))
                into.Add(el);
            int kids = el.hierarchy.childCount;
            for (int i = 0; i < kids; i++)
                All(el.hierarchy.ElementAt(i), match, into, depth - 1);
        }
    }

    // ------------------------------------------------------------- view
    internal static class View
    {
        // FM's role rows when they sit outside the card; read as part of
        // the attributes block.
        public static VisualElement MovedRoles;
        static FMTacticsPanel _pitch;
        static SIButton _ip, _oop;
        public static bool Oop;
        static string _photoKey;

        // Delegates handed to Il2Cpp, kept alive here.
        static readonly List<object> Keep = new();
        public static VisualElement DirAsk;   // player district's ask box, chip
        public static string Dof;

        // Section signatures: each part of the card rebuilds only when its
        // own inputs change.
        static string _sigAttrs, _sigRoles, _sigPerf, _chipsFor;
        public static int P90Mode, RadarIdx;
        static string _radarFor;
        static List<Live.Point> _pz;                        // the pizza's points, for DrawPizza
        static List<(string label, float value)> _sp;       // the spider's points, for DrawSpider
        static readonly List<Toggle> _picks = new();
        static readonly string[] PillKinds = { "sign", "stretch", "scout-first", "reject" };
        static float _width = -1f;

        // Every Label Fill writes, with whatever fallback English it would
        // have shown: retexted by the lookup in one place, one moment
        // (taking translation off the draw path).  Fallback kept
        // too: a German name arrives FM-translated already.
        static readonly List<(Label, string, string)> _tr = new();

        /// <summary>
        /// Records the label with its display and source text, so Retext can re-translate it
        /// without a rebuild.
        /// </summary>
        static Label LT(VisualElement parent, string cls, string display, string src = null)
        {
            var l = L(parent, cls, Tr.T(display, src));
            _tr.Add((l, display, src));
            return l;
        }

        static void Retext()
        {
            foreach (var (l, display, src) in _tr)
            {
                var t = Tr.T(display, src);
                if (l.text != t) l.text = t;
            }
        }

        /// <summary>
        /// "ABILITY" becomes "Ability", and "scoring" "Scoring". Empty and null pass through unchanged.
        /// </summary>
        static string Title(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..].ToLowerInvariant();
        static readonly List<(VisualElement, VisualElement, int)> _home = new();

        public static void ResetSections()
        {
            _chipsFor = null;
            _sigPerf = null;
            _sigRoles = null;
            _sigAttrs = null;
        }

        /// <summary>
        /// Stores the new signature and reports whether it differed. null to null counts as
        /// unchanged.
        /// </summary>
        static bool Changed(ref string last, string now)
        {
            if (last == now)
                return false;
            last = now;
            return true;
        }

        static Label L(VisualElement parent, string cls, string text = "", bool display = false)
        {
            var l = new Label(text);
            foreach (var c in cls.Split(' '))
                l.AddToClassList(c);
            if (display)
                l.AddToClassList("calmdark-dossier--display");
            l.pickingMode = PickingMode.Ignore;
            Fonts.Set(l, display);
            parent.Add(l);
            return l;
        }

        static VisualElement Box(VisualElement parent, string cls, string name = null)
        {
            var v = new VisualElement();
            if (name != null)
                v.name = name;
            foreach (var c in cls.Split(' '))
                v.AddToClassList(c);
            v.pickingMode = PickingMode.Ignore;
            parent?.Add(v);
            return v;
        }

        static T Q<T>(VisualElement root, string name) where T : VisualElement
        {
            var e = PitchStore.Find(root, x => x.name == name, 12);
            return e == null ? null : e.TryCast<T>();
        }

        // --------------------------------------- give FM's tabs back
        // Two-way move, undoable on each.
        public static void GiveBack()
        {
            // Last taken, first back: each index was read after the ones before it had left.
            _home.Reverse();
            foreach (var (child, from, i) in _home)
            {
                try
                {
                    // An entry whose widget or old parent has left the panel is skipped. The list
                    // is cleared below all the same.
                    if (child.panel == null || from.panel == null)
                        continue;
                    child.RemoveFromHierarchy();
                    // The saved index is clamped, because FM may have fewer children by now.
                    from.hierarchy.Insert(Mathf.Clamp(i, 0, from.hierarchy.childCount), child);
                    child.style.alignSelf = StyleKeyword.Null;
                    child.style.marginLeft = StyleKeyword.Null;
                    child.style.marginTop = StyleKeyword.Null;
                    child.style.marginBottom = StyleKeyword.Null;
                }
                catch { }
            }
            _home.Clear();
        }

        public static void Adopt(VisualElement root, Data d)
        {
            var box = Q<VisualElement>(root, "dossier-acts");
            if (box == null)
                return;
            // Drop anything an old card left here before the rolls move in
            // (both cards' tabs were in the hero at once).
            if (d.ActionsBox != null)
                for (int i = box.hierarchy.childCount - 1; i >= 0; i--)
                {
                    var old = box.hierarchy[i];
                    if (old != d.ActionsBox && old != d.FlagsBox)
                    {
                        old.RemoveFromHierarchy();   // and drop its callbacks with it
                        _home.RemoveAll(h => h.Item1 == old);
                        if (Plugin.Debug)
                            Plugin.L.LogInfo("dossier: an old card's control dropped");
                    }
                }
            foreach (var (v, label) in new[] { (d.ActionsBox, "Actions"), (d.FlagsBox, "status flags") })
            {
                if (v == null || v.hierarchy.parent == box)
                    continue;
                var from = v.hierarchy.parent;
                // The original parent and index are recorded before the move, so GiveBack can put
                // the widget back where it was.
                if (from != null)
                    _home.Add((v, from, from.hierarchy.IndexOf(v)));
                v.RemoveFromHierarchy();
                box.Add(v);
                if (v == d.FlagsBox)   // centred on the row
                {
                    v.style.alignSelf = Align.Center;
                    v.style.marginLeft = 12f;
                    v.style.marginBottom = 0f;
                    v.style.marginTop = 0f;
                }
                if (Plugin.Debug)
                    Plugin.L.LogInfo($"dossier: FM's {label} moved into the hero");
            }
        }

        static void Click(VisualElement el, Action act)
        {
            // Our elements default to PickingMode.Ignore. Only clickable ones opt in.
            el.pickingMode = PickingMode.Position;   // clickable, still not the game
            Action<ClickEvent> a = _ =>
            {
                // Every click starts a burst, so FM's reaction is read back over the next 20
                // frames.
                try { act(); Dossier.Burst(); }
                catch (Exception e) { Plugin.L.LogWarning($"dossier: click failed: {e.Message}"); }
            };
            var cb = DelegateSupport.ConvertDelegate<EventCallback<ClickEvent>>(a);
            Keep.Add(a);
            Keep.Add(cb);
            el.RegisterCallback<ClickEvent>(cb);
        }

        // The real SIButtons, simulated: FM's own pitch logic runs.
        static void Tab(bool oop)
        {
            var b = oop ? _oop : _ip;
            if (b == null || b.panel == null)
            {
                Plugin.L.LogInfo("dossier: no possession tab");
                return;
            }
            b.SimulateButtonClick(false);   // playSound
            Oop = oop;
        }

        public static VisualElement Build()
        {
            _tr.Clear();
            // Double class = authored specificity over FM's SSHeader.uss:
            // "condensed-xs-regular" (4,4,4) otherwise beats our single (6/7).
            var root = Box(null, "calmdark-dossier", "calmdark-dossier");
            root.pickingMode = PickingMode.Ignore;

            // ---- hero ----
            var hero = Box(root, "calmdark-dossier__hero");
            var port = new SI.UI.Image { name = "dossier-photo" };
            port.AddToClassList("calmdark-dossier__photo");
            port.pickingMode = PickingMode.Ignore;
            hero.Add(port);

            var who = Box(hero, "calmdark-dossier__who");
            var row = Box(who, "calmdark-dossier__name-row");
            L(row, "calmdark-dossier__name", "", display: true).name = "dossier-name";
            L(row, "calmdark-dossier__number", "", display: true).name = "dossier-number";
            L(who, "calmdark-dossier__positions").name = "dossier-positions";
            // Club and nation sit on one row: FM's own types.
            var idrow = Box(who, "calmdark-dossier__idrow");
            var cbox = Box(idrow, "calmdark-dossier__idlink");
            var crest = new SI.UI.Image { name = "dossier-crest" };
            crest.AddToClassList("calmdark-dossier__crest");
            crest.pickingMode = PickingMode.Ignore;
            cbox.Add(crest);
            L(cbox, "calmdark-dossier__idtext").name = "dossier-club";
            Click(cbox, () => Press(_clubBtn, "club"));

            var nbox = Box(idrow, "calmdark-dossier__idlink");
            var flag = new SI.UI.Image { name = "dossier-flag" };
            flag.AddToClassList("calmdark-dossier__flag-img");
            flag.pickingMode = PickingMode.Ignore;
            nbox.Add(flag);
            L(nbox, "calmdark-dossier__idtext").name = "dossier-nation";
            Click(nbox, () => Press(_nationBtn, "nation"));
            L(who, "calmdark-dossier__line").name = "dossier-line";

            // Actions (profile tab + transfer rolls) are FM's own widgets,
            // moved in by Adopt when the dossier is first shown.
            Box(who, "calmdark-dossier__actions", "dossier-acts")
                .pickingMode = PickingMode.Ignore;

            // The director's verdict on this player; the ask button shows
            // only when there is somebody to ask.
            var verd = Box(hero, "calmdark-dossier__verdict", "dossier-verdict");
            L(verd, "calmdark-dossier__label", "", display: false).name = "dossier-v-who";
            L(verd, "calmdark-dossier__v-head", "", display: true).name = "dossier-v-head";
            L(verd, "calmdark-dossier__v-why", "", display: false).name = "dossier-v-why";
            var vrow = Box(verd, "calmdark-dossier__v-row");
            L(vrow, "calmdark-dossier__v-pill", "", display: false).name = "dossier-v-pill";
            L(vrow, "calmdark-dossier__v-fee", "", display: false).name = "dossier-v-fee";
            var ask = L(vrow, "calmdark-dossier__v-ask", "", display: false);
            ask.name = "dossier-v-ask";
            Click(ask, () => Verdict.Ask(DirAsk));

            // ---- headline numbers, as FM's identifiers ----
            var stats = Box(hero, "calmdark-dossier__stats");
            foreach (var (key, label) in new[] { ("ability", "ABILITY"), ("potential", "POTENTIAL"),
                                                  ("age", "AGE"), ("value", "VALUE"), ("wage", "WAGE"),
                                                  ("contract", "CONTRACT") })
            {
                var s = Box(stats, "calmdark-dossier__stat");
                LT(s, "calmdark-dossier__label", label, Title(label)).name = "dossier-" + key + "-label";
                if (key is "ability" or "potential")
                // FMStarRatingContainer grows to its own size, so the stars live
                // in a box sized the way FM's own cell is.
                Box(s, "calmdark-dossier__stars fm-star-rating-container", "dossier-" + key);
                else
                L(s, "calmdark-dossier__stat-value", display: true).name = "dossier-" + key;
            }

            // ---- attribute groups ----
            var body = Box(root, "calmdark-dossier__body");

            // ---- roles, as HideHardTraining's SpawnRoleWidgets ----
            var panel = Box(body, "calmdark-dossier__panel calmdark-dossier__roles");
            var head = Box(panel, "calmdark-dossier__panel-head");
            LT(head, "calmdark-dossier__label", "ROLE FIT", "Roles");
            // FM's own tab subtexts: clicks simulate the real
            // SIButtons, so his pitch highlight and the switch stay FM's.
            var tabs = Box(head, "calmdark-dossier__tabs");
            foreach (var (id, label, oop) in new[] { ("dossier-tab-ip", "In possession", false),
                                                           ("dossier-tab-oop", "Out of possession", true) })
            {
                var t = LT(tabs, "calmdark-dossier__tab", label, oop ? "Out of Possession" : "In Possession");
                    t.name = id;
                Click(t, () => Tab(oop));
            }
                Box(panel, "calmdark-dossier__pitch", "dossier-pitch");
                L(panel, "calmdark-dossier__selpos").name = "dossier-selpos";
                Box(panel, "calmdark-dossier__rolelist", "dossier-rolelist");

                // Any pointer-up in the roles panel starts a burst, so FM's
                // reaction to the click is read back.
                Action<PointerUpEvent> rc = _ => Burst();
                var cbr = DelegateSupport.ConvertDelegate<EventCallback<PointerUpEvent>>(rc);
                Keep.Add(rc);
                Keep.Add(cbr);
                // Registered in the trickle-down phase, so a pointer-up on any child in the panel
                // also triggers the burst.
                panel.RegisterCallback(cbr, TrickleDown.TrickleDown);

                // ---------------------------------------- attributes (FM's names)
                var attrs = Box(body, "calmdark-dossier__panel calmdark-dossier__attrs");
                var ahead = Box(attrs, "calmdark-dossier__panel-head");
                LT(ahead, "calmdark-dossier__label", "ATTRIBUTES", "Attributes");
                Box(ahead, "calmdark-dossier__chips").name = "dossier-chips";

                Box(attrs, "calmdark-dossier__cols", "dossier-cols");
                L(attrs, "calmdark-dossier__foot").name = "dossier-foot";

            // ------------------------------------ performance (per 90, pizza / list)
            var p90 = Box(body, "calmdark-dossier__panel calmdark-dossier__p90");
            var p90head = Box(p90, "calmdark-dossier__panel-head");
                L(p90head, "calmdark-dossier__label", "PERFORMANCE").name = "dossier-p90-title";
                var ptabs = Box(p90head, "calmdark-dossier__tabs", "dossier-p90-tabs");
                foreach (var (id, label, mode) in new[] { ("dossier-tab-pizza", "Pizza", 0), ("dossier-tab-list", "List", 1),
                                                                ("dossier-tab-attr", "Attributes", 2), ("dossier-tab-report", "Report", 3) })
                {
                    var t = LT(ptabs, "calmdark-dossier__tab", label, mode >= 2 ? label : null);
                    t.name = id;
                    Click(t, () => P90Mode = mode);
                }
                L(p90, "calmdark-dossier__panel-sub calmdark-dossier__p90-sub").name = "dossier-p90-sub";
                Box(p90, "calmdark-dossier__radar-chips").name = "dossier-radar-chips";
                var pizza = Box(p90, "calmdark-dossier__pizza");
                pizza.name = "dossier-pizza";
                // FM's radar panel's pizza stats: the pitch panel owns this
                // type, so the painting is ours, enough for the card
                // (axis, grid, the filled shape, a dot at each value).
                Action<MeshGenerationContext> g = DrawPizza;
                var gi = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<MeshGenerationContext>>(g);
                Keep.Add(g);
                Keep.Add(gi);
                pizza.generateVisualContent = gi;
                // Attributes mode's spider.
                var spider = Box(p90, "calmdark-dossier__pizza calmdark-dossier__spider");
                spider.name = "dossier-spider";
                Action<MeshGenerationContext> gs = DrawSpider;
                var gsi = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<MeshGenerationContext>>(gs);
                Keep.Add(gs);
                Keep.Add(gsi);
                spider.generateVisualContent = gsi;
                // Report view: the saved scout report, verbatim.
                // A ScrollView (FM's own scroller), not a plain Box: a long
                // scouting note otherwise runs past the panel's bottom and
                // the answer box that sits below it.
                var report = new ScrollView(ScrollViewMode.Vertical) { name = "dossier-report" };
                report.AddToClassList("calmdark-dossier__report");
                    Squad.SlimScroller(report, false);
                p90.Add(report);

                var legend = Box(p90, "calmdark-dossier__legend");
                legend.name = "dossier-legend";
                foreach (var (swatch, label) in new[] { ("--t0", "scoring"), ("--t1", "creating"),
                                                              ("--t2", "passing"), ("--t3", "defending"),
                                                              ("--avg", "average") })
                {
                    var item = Box(legend, "calmdark-dossier__legend-item");
                    Box(item, "calmdark-dossier__swatch " + ("calmdark-dossier__swatch" + swatch));
                    LT(item, "calmdark-dossier__legend-text", label, Title(label));
                }
                var more = Box(p90, "calmdark-dossier__p90-more");
                more.name = "dossier-p90-more";
            var p90list = Box(p90, "calmdark-dossier__p90-list");
            p90list.name = "dossier-p90";

            // ---- the condition strip along the foot, as FM's ----
            var strip = Box(root, "calmdark-dossier__strip");
            foreach (var (id, label) in new[] { ("form", "FORM"), ("season", "SEASON"),
                                                ("fitness", "FITNESS"), ("happiness", "HAPPINESS"),
                                                ("training", "TRAINING"), ("discipline", "DISCIPLINE"),
                                                ("tactic", "IN YOUR TACTIC") })
            {
                var c = Box(strip, "calmdark-dossier__cond");
                var l = L(c, "calmdark-dossier__label", label);
                l.name = "dossier-" + id + "-label";
                L(c, "calmdark-dossier__cond-value").name = "dossier-" + id;
            }

            // FontDefinition is assigned on the element itself (UILabel.cs):
            // the class-list inheritance never carried it, so the numbers
            // fell back to the body font.
            Fonts.Apply(root);
            return root;
        }

        static void Set(VisualElement root, string name, string text, string empty = "–")
        {
            var l = Q<Label>(root, name);
            if (l == null)
                return;   // released, or never built
            // FM's "not available" text, in English or in the current language, shows as the empty
            // dash.
            if (text == "Information not available" || (!Tr.English && text == Tr.T("Information not available")))
                text = null;   // the same answer from English and Swedish eyes
            var v = string.IsNullOrEmpty(text) ? empty : text;
            if (l.text != v)
                l.text = v;
        }

        // ----------------------------------------------------------- fill
        // Called whenever the card's signature moves; each section below
        // rebuilds only when its own input text changed.
        public static void Fill(VisualElement root, Data d)
        {
            Retext();   // every section's labels, once, language respected
            var photo = Q<SI.UI.Image>(root, "dossier-photo");
            if (photo != null && d.PlayerKey != null)
            {
                // Only on a new card, not every frame: resetting the frame
                // index mid-animation stops it at frame 0.
                if (_photoKey != d.PlayerKey || photo.m_imageAddressableID != d.PlayerKey)
                {
                    Faces.Ours = true;   // our own swap, not FM's bug
                    try { photo.SetImage(d.PlayerKey); }
                    finally { Faces.Ours = false; }
                    _photoKey = d.PlayerKey;
                }
            }
            Set(root, "dossier-name", d.Name?.ToUpperInvariant());
            FitName(root, d.Name);
            Set(root, "dossier-number", d.Number);
            Set(root, "dossier-positions", d.Positions);
            var facts = new List<string>();
            _clubBtn = d.ClubBtn;
            _nationBtn = d.NationBtn;
            // Sprite atlas ids, not the club's own URLs: decoding those
            // straight from them renders black.
            Img(root, "dossier-crest", d.ClubKey);
            Img(root, "dossier-flag", d.FlagKey);
            Set(root, "dossier-club", d.Club, "");
            Set(root, "dossier-nation", d.Nation, "");
            // Char bio: the spool's labels, English by value.
            var spool = d.Live;
            bool scouted = d.Ability.Count > 0
                || (spool != null && spool.ScoutedAnswered && spool.Scouted);   // only our scout shows it
            if (spool != null)
            {
                // Personality and traits come from the spool only when scouted. Height is taken
                // whenever the card has none.
                if (d.Personality == null & scouted) d.Personality = spool.Personality;
                if (d.Height == null && spool.Height != null) d.Height = spool.Height;
                if (d.Traits.Count == 0 & scouted) d.Traits.AddRange(spool.Traits);
            }
            foreach (var f in new[] { d.Personality, d.Height })
                if (!string.IsNullOrEmpty(f))
                    facts.Add(f);
            Set(root, "dossier-line", string.Join("  ·  ", facts), "–");
            FillVerdict(root, d);
            // Unscouted states it plainly and what the player may see;
            // scouted, the full star bands and scout report replace it.
            // CA / PA from the spool.
            bool scouted_bands = d.Ability.Count > 0;
            bool spoolRead = !scouted_bands && spool != null && spool.Read;
            Set(root, "dossier-ability-label", (scouted_bands || spoolRead) ? Tr.T("ABILITY", "Ability") : Tr.T("BEST-ROLE ABILITY", "Best Role"), "–");
            Set(root, "dossier-potential-label", (scouted_bands || spoolRead) ? Tr.T("POTENTIAL", "Potential") : Tr.T("SCOUT REPORT", "Scout Report"), "–");
            var abilityVal = Q<VisualElement>(root, "dossier-ability");
            var potVal = Q<VisualElement>(root, "dossier-potential");
            foreach (var valBox in new[] { abilityVal, potVal })
            {
                var st = valBox?.hierarchy.parent;
                if (st == null)
                    continue;
                // Old notes are removed in reverse, before new ones are added, so repeated Fills
                // do not stack notes.
                for (int i = st.hierarchy.childCount - 1; i >= 0; i--)
                    if (st.hierarchy.ElementAt(i).name == "dossier-note")
                        st.hierarchy.RemoveAt(i);
            }
            // Three states: star bands read off FM's card; ranges from the spool; or, unscouted,
            // the best role's stars with the grade.
            if (scouted_bands)
            {
                StarsInto(abilityVal, d.Ability);
                StarsInto(potVal, d.Potential);
            }
            else if (spoolRead)
            {
                // The spool's very own reports: the
                // same ShowCurrentAbilityInfo / ShowPotentialAbility the
                // in-world tooltip reads, ranges and grade words as FM
                // phrases them.
                if (spool.CaAnswered)
                    RangeStars(abilityVal, spool.CaMin, spool.CaMax);
                else
                    StarsInto(abilityVal, new List<string>());   // not answered: a dash
                if (spool.PaAnswered)
                    RangeStars(potVal, spool.PaMin, spool.PaMax);
                else
                    StarsInto(potVal, new List<string>());       // not answered: a dash
                var gradeLine = d.Grade != null
                    ? (d.ScoutLine != null ? d.Grade + "  " + d.ScoutLine : d.Grade)
                    : d.ScoutLine;
                if (potVal != null && !string.IsNullOrEmpty(gradeLine))
                    L(potVal.hierarchy.parent,
                        "calmdark-dossier__stat-note", gradeLine).name = "dossier-note";
            }
            else   // no scout, no read answered: indicative, not measured
            {
                StarsInto(abilityVal, d.BestRoleStars);
                if (abilityVal != null && d.BestRole != null)
                        L(abilityVal.hierarchy.parent,
                            "calmdark-dossier__stat-note", d.BestRole).name = "dossier-note";
                if (potVal != null)
                {
                    potVal.Clear();
                    L(potVal, "calmdark-dossier__stat-value calmdark-dossier__grade", d.Grade ?? "–", display: true);
                    if (!string.IsNullOrEmpty(d.ScoutLine))
                            L(potVal.hierarchy.parent,
                                "calmdark-dossier__stat-note", d.ScoutLine).name = "dossier-note";
                }
            }
            // "32" of "32 years (Sep 25, 1993)".
            var ageText = d.Age == null ? null
                : System.Text.RegularExpressions.Regex.Match(d.Age, @"^\d+").Value;
            Set(root, "dossier-age", ageText);
            Set(root, "dossier-value", d.Value?.Replace(" - ", "–"));
            Set(root, "dossier-wage", d.Wage?.Replace(" - ", "–"));
            // Amounts with symbols (€250k-€315k500) run longer than a year's
            // days and widened the card.  Shorter type for them only; the
            // header labels stay the same either way.
            foreach (var tn in new[] { "dossier-value", "dossier-wage", "dossier-contract" })
            {
                var lv = Q<Label>(root, tn);
                if (lv != null)
                    lv.EnableInClassList("calmdark-dossier__stat-value--long", lv.text.Length > 9);
            }
            // "30/07/2031" is not what a player parses as a length
            // ("+ 1y 318d left"); FM's own abbreviated forms for the rest.
            var left = TimeLeft(d.Expiry, root);
            Set(root, "dossier-contract", left ?? d.Expiry);
            var cl = Q<Label>(root, "dossier-contract");
            if (cl != null)
            {
                var st = cl.hierarchy.parent;
                for (int i = st.hierarchy.childCount - 1; i >= 0; i--)
                    if (st.hierarchy.ElementAt(i).name == "dossier-contract-note")
                        st.hierarchy.RemoveAt(i);
                if (left != null && d.Expiry != null)
                    L(st, "calmdark-dossier__stat-note",
                        (Tr.English ? "to " : Tr.T("Expires") + " ") + d.Expiry).name = "dossier-contract-note";
            }

            // ---- attributes, section by section (FM's own names) ----
            var asig = new StringBuilder();
            foreach (var r in d.Rows)
                asig.Append(r.Group).Append(r.Name).Append(r.Value).Append(r.Key ? "*" : "").Append(';');
            asig.Append(string.Join(",", d.Traits)).Append(string.Join(",", d.Feet))
                .Append(d.LeftFoot).Append(d.RightFoot).Append(d.SelectedRole);
            // Only when something changed: a blind Clear+rebuild here flooded
            // the layout every frame.
            if (Changed(ref _sigAttrs, asig.ToString()))
            {
            var cols = Q<VisualElement>(root, "dossier-cols");
            if (cols != null)
            {
                cols.Clear();
                if (d.Rows.Count == 0)
                    L(cols, "calmdark-dossier__empty", Tr.T("Attributes not known yet: scout him to see them.", "Scouting Required"));
                var c0 = Box(cols, "calmdark-dossier__col");
                var c1 = Box(cols, "calmdark-dossier__col");
                var c2 = Box(cols, "calmdark-dossier__col");
                var order = new List<string>();
                foreach (var r in d.Rows)
                    if (!order.Contains(r.Group))
                        order.Add(r.Group);
                foreach (var grp in order)
                {
                    // Mental rows go in the middle column and physical rows on the right. Every
                    // other group goes on the left.
                    var target = grp == "MENTAL" ? c1 : grp == "PHYSICAL" ? c2 : c0;
                    var g = Box(target, "calmdark-dossier__group");
                    if (d.GroupTitles.TryGetValue(grp, out var title))
                        L(g, "calmdark-dossier__group-title", Tr.Fm(grp, title));
                    else
                        L(g, "calmdark-dossier__group-title", Tr.T(grp, Title(grp)));
                    foreach (var r in d.Rows)
                    {
                        if (r.Group != grp)
                            continue;
                        var a = Box(g, "calmdark-dossier__attr" + (r.Key ? " calmdark-dossier__attr--key" : ""));
                        L(a, "calmdark-dossier__attr-name", r.Name);
                        // The track fill covers the scouted range, or runs up
                        // to a single figure.
                        var track = Box(Box(a, "calmdark-dossier__bar"), "calmdark-dossier__bar-fill " + Tier(r.Value));
                        var rg = Range(r.Value);
                        // A range draws as a band on a 0 to 20 track. Example: "4-6" gives a
                        // margin of 20% and a width of 10% (4% at least); a single "15" fills 75%.
                        if (rg.Hi > rg.Lo)
                        {
                            track.style.marginLeft = Length.Percent(Mathf.Clamp(rg.Lo / 20f * 100f, 0f, 100f));
                            track.style.width = Length.Percent(Mathf.Clamp((rg.Hi - rg.Lo) / 20f * 100f, 4f, 100f));
                        }
                        else
                            track.style.width = Length.Percent(Mathf.Clamp(rg.Hi / 20f * 100f, 0f, 100f));
                        L(a, "calmdark-dossier__attr-value " + Tier(r.Value), r.Value);
                    }
                }
                // Traits as badges under the physical column.
                if (d.Traits.Count > 0)
                {
                    var tg = Box(c2, "calmdark-dossier__group calmdark-dossier__traits-group");
                    L(tg, "calmdark-dossier__group-title", Tr.T("TRAITS", "Traits"));
                    var tb = Box(tg, "calmdark-dossier__traits");
                    foreach (var t in d.Traits)
                        L(tb, "calmdark-dossier__trait", t);
                }
                // Footedness reads as a quality, not a percentage.
                if (d.Feet.Count >= 4)
                {
                    var fg = Box(c2, "calmdark-dossier__group");
                    L(fg, "calmdark-dossier__group-title", Tr.T("FOOT", "Feet"));
                    foreach (var (word, value) in new[] { (Tr.Fm("Left foot", d.Feet[0]), d.LeftFoot),
                                                          (Tr.Fm("Right foot", d.Feet[2]), d.RightFoot) })
                    {
                        var f = Box(fg, "calmdark-dossier__attr");
                        L(f, "calmdark-dossier__attr-name", word);
                        L(f, "calmdark-dossier__attr-word", value);
                    }
                }
            }
            }   // _sigAttrs gate: attributes rebuild only on change

            var notes = new List<string>();
            if (d.Rows.Exists(r => r.Key))
                notes.Add(Tr.English ? "Bold: key for " + (d.SelectedRole ?? "the selected role")
                        : (Tr.T("Key Attributes") + (d.SelectedRole != null ? ": " + d.SelectedRole : "")));
            Set(root, "dossier-foot", string.Join("      ", notes), "");

            // ---------------------------------------------- the real pitch
            // FM's own DrawType (AttributesBlock.cs:1042): one marker per
            // position, coloured by his fit for it, at FM's grid.
            var rsig = new StringBuilder();
            foreach (var b in d.Dots)
                rsig.Append(b.Name).Append(ColorUtility.ToHtmlStringRGBA(b.Colour))
                   .Append(b.Selected ? "*" : "").Append(';');
            foreach (var r in d.Roles)
                rsig.Append(r.Name).Append(r.Stars).Append(r.Picked ? "*" : "").Append(';');
            rsig.Append(Oop).Append(d.SelectedRole);
            if (Changed(ref _sigRoles, rsig.ToString()))
            {
            _pitch = d.Pitch;
            _ip = d.Ip;
            _oop = d.Oop;
            Q<Label>(root, "dossier-tab-ip")?.EnableInClassList("calmdark-dossier__tab--on", !Oop);
            Q<Label>(root, "dossier-tab-oop")?.EnableInClassList("calmdark-dossier__tab--on", Oop);
            // Each position is a dot at FM's own grid, in the colour of the
            // player's fit for it.
            var pitch = Q<VisualElement>(root, "dossier-pitch");
            if (pitch != null)
            {
                pitch.Clear();
                Box(pitch, "calmdark-dossier__pitch-half");       // the own half, tinted
                Box(pitch, "calmdark-dossier__pitch-circle");     // centre circle on the line
                foreach (var b in d.Dots)
                {
                    // Only a clearly coloured dot counts as a fit; it keeps
                    // its colour and label, the rest stay plain.
                    Color.RGBToHSV(b.Colour, out _, out var sat, out var val);
                    // Only a mostly opaque, saturated and bright colour counts as a fit. Clear and
                    // grey dots stay plain.
                    var fit = b.Colour.a > 0.5f && sat > 0.35f && val > 0.30f;  // participating in the line
                    var dot = Box(pitch, "calmdark-dossier__dot"
                        + (fit ? " calmdark-dossier__dot--fit" : "")
                        + (b.Selected ? " calmdark-dossier__dot--on" : ""));
                    dot.style.left = Length.Percent(b.X * 100f);
                    dot.style.top = Length.Percent(b.Y * 100f);
                    if (fit)
                        dot.style.backgroundColor = b.Colour;
                    if (fit || b.Selected)
                        // FM's own code set: DM, not DMC.
                        L(dot, "calmdark-dossier__dot-label", Short(b.Name)); // unfit slots stay unlabeled
                    // Copied into a local, so each dot's click captures its own index.
                    int i = b.Index;
                    Click(dot, () =>
                    {
                        if (_pitch != null && _pitch.panel != null)
                            _pitch.HandleClick(i);
                    });
                }
            }
            Set(root, "dossier-selpos", d.SelectedRole, "");

            var list = Q<VisualElement>(root, "dossier-rolelist");
            if (list != null)
            {
                list.Clear();
                // Ordered by pitch so the boxes run top to bottom.
                _picks.Clear();   // rebuilt below with the rows
                for (int k = 0; k < d.Roles.Count; k++)
                {
                    var r = d.Roles[k];
                    var box = Box(list, "calmdark-dossier__role" + (r.Picked ? " calmdark-dossier__role--picked" : ""));
                    var top = Box(box, "calmdark-dossier__role-top");
                    L(top, "calmdark-dossier__role-name", r.Name);
                    L(top, "calmdark-dossier__role-stars", r.Stars.ToString("0.#") + " / 5");
                    // Roles are sorted by Y, so k == 0 is the topmost tile, the same one Reader
                    // chose as best.
                    var trk = Box(Box(box, "calmdark-dossier__role-bar"), "calmdark-dossier__role-fill" + (k == 0 ? " calmdark-dossier__role-fill--best" : ""));
                    trk.style.width = Length.Percent(Mathf.Clamp(r.Stars / 5f * 100f, 0f, 100f));
                    _picks.Add(r.Pick);
                    int i = k;
                    // A click ticks FM's own role toggle.
                    Click(box, () =>
                    {
                        // Reads _picks when the click happens, so a rebuilt list is used. An index
                        // past its end does nothing.
                        var p = i < _picks.Count ? _picks[i] : null;
                        if (p != null && p.panel != null)
                            p.value = true;   // FM's own bump, desaturation and pick
                    });
                }
            }
            }   // _sigRoles gate

            var psig = new StringBuilder();
            psig.Append(P90Mode).Append(RadarIdx).Append(d.PlayerKey);
            if (d.Live != null)
            {
                foreach (var kv in d.Live.Spider)
                    psig.Append(kv.Key).Append(kv.Value.Item2);
                var cr = d.Live.Coach;
                psig.Append(cr.Answered).Append(cr.Scouted).Append(cr.Author).Append(cr.Job)
                    .Append(cr.Date).Append(cr.Grade).Append(cr.Ability).Append(cr.Potential)
                    .Append(cr.BestRole).Append(cr.Position);
                foreach (var it in cr.Pros) psig.Append(it.Id).Append(it.Short);
                foreach (var it in cr.Cons) psig.Append(it.Id).Append(it.Short);
                psig.Append(d.Live.RadarAnswered).Append(d.Live.Scouted)
                    .Append(d.Live.ScoutedAnswered).Append(d.Live.RadarNote).Append(d.Live.RadarTime);
                foreach (var rd in d.Live.Radars)
                {
                    psig.Append(rd.Title);
                    foreach (var pt in rd.Points)
                        psig.Append(pt.Label).Append(pt.Value).Append(pt.Average);
                }
                foreach (var kv in d.Live.Per90)
                    psig.Append(kv.Key).Append(kv.Value);
            }
            psig.Append(d.Rows.Exists(r => r.Group == "GOALKEEPING"));
            if (Changed(ref _sigPerf, psig.ToString()))
            {
            var perf = d.Live;
            var radars = perf?.Radars ?? new List<Live.Radar>();
            bool haveRadar = perf != null && radars.Count > 0
                && (!perf.ScoutedAnswered || perf.Scouted);   // scouted state read ANSWERED or not
            // A new player resets the radar to the first one. An index out of range after a refill
            // also falls back to 0.
            if (_radarFor != d.PlayerKey)
            {
                _radarFor = d.PlayerKey;
                RadarIdx = 0;   // a new card starts on FM's own front sheet
            }
            if (RadarIdx >= radars.Count)
                RadarIdx = 0;
            var sp = SpiderPoints(d, out bool spWanted);
            var co = d.Live?.Coach;
            bool haveReport = co != null && co.Answered;
            bool reportMode = (P90Mode == 3 && haveReport);
            bool attrMode = (P90Mode == 2 && spWanted);
            bool radarMode = haveRadar && P90Mode == 0;
            // The list is the fallback whenever the chosen mode has no data.
            bool barMode = !attrMode && !radarMode && !reportMode;
            var card = radarMode ? radars[RadarIdx] : null;
            Set(root, "dossier-p90-title", reportMode ? ReportTitle()
                : attrMode ? Tr.T("ATTRIBUTES", "Attributes")
                : radarMode ? Tr.T("PERFORMANCE", "Performance") : Tr.T("PER 90", "Per 90"), "–");
            var ptabs = Q<VisualElement>(root, "dossier-p90-tabs");
            if (ptabs != null)
                ptabs.style.display = (haveRadar || spWanted || haveReport) ? DisplayStyle.Flex : DisplayStyle.None;
            var treport = Q<Label>(root, "dossier-tab-report");
            if (treport != null)
                treport.style.display = haveReport ? DisplayStyle.Flex : DisplayStyle.None;
            treport?.EnableInClassList("calmdark-dossier__tab--on", reportMode);
            var tpizza = Q<Label>(root, "dossier-tab-pizza");
            if (tpizza != null)
                tpizza.style.display = haveRadar ? DisplayStyle.Flex : DisplayStyle.None;
            tpizza?.EnableInClassList("calmdark-dossier__tab--on", radarMode);
            Q<Label>(root, "dossier-tab-list")?.EnableInClassList("calmdark-dossier__tab--on", barMode);
            var tattr = Q<Label>(root, "dossier-tab-attr");
            if (tattr != null)
                tattr.style.display = spWanted ? DisplayStyle.Flex : DisplayStyle.None;
            tattr?.EnableInClassList("calmdark-dossier__tab--on", attrMode);
            // The line under the title: who wrote the report, what the
            // radar compares against, or where the per-90 figures come from.
            string sub = reportMode
                ? (co.Scouted ? string.Join(" · ", new[] { co.Author, co.Job, co.Date }
                      .Where(x => !string.IsNullOrEmpty(x))) : "")   // gates are isScouted's answer alone
                : attrMode
                ? (sp == null ? Tr.T("Scouting Required") : "")
                : radarMode
                ? string.Join(" · ", new[] { Against(card.Title), perf.Competition, perf.RadarTime?.ToLowerInvariant() }
                      .Where(x => !string.IsNullOrEmpty(x)))
                : (!haveRadar && perf != null && perf.RadarAnswered && !string.IsNullOrEmpty(perf.RadarNote)
                    ? perf.RadarNote
                    : (Tr.English ? "season, all competitions" : Tr.T("Season")));
            Set(root, "dossier-p90-sub", sub, "");
            // One chip per radar when there are several.
            var chipsBox = Q<VisualElement>(root, "dossier-radar-chips");
            if (chipsBox != null)
            {
                chipsBox.Clear();
                chipsBox.style.display = (radarMode && radars.Count > 1) ? DisplayStyle.Flex : DisplayStyle.None;
                if (radarMode && radars.Count > 1)
                {
                    for (int ri = 0; ri < radars.Count; ri++)
                    {
                        var chip = L(chipsBox, "calmdark-dossier__radar-chip" + (ri == RadarIdx ? " calmdark-dossier__radar-chip--on" : ""), ShortTitle(radars[ri].Title));
                        int captured = ri;
                        Click(chip, () => { RadarIdx = captured; });
                    }
                }
            }
            var p90box = Q<VisualElement>(root, "dossier-pizza");
            if (p90box != null)
            {
                p90box.style.display = radarMode ? DisplayStyle.Flex : DisplayStyle.None;
                _pz = radarMode ? Ordered(card.Points) : null;
                p90box.Clear();
                if (radarMode)
                {
                int n = _pz.Count;
                for (int k = 0; k < n; k++)
                {
                    var pt = _pz[k];
                    // Wedge centres, starting at 12 o'clock. Example with n = 8: k = 0 sits at
                    // -67.5°, the middle of the first wedge.
                    float ang = (-90f + (k + 0.5f) * 360f / n) * Mathf.Deg2Rad;   // slots start at 12 o'clock
                    var lab = Box(p90box, "calmdark-dossier__pizza-label");
                    lab.style.left = Length.Percent(50f + Mathf.Cos(ang) * 44f);
                    lab.style.top = Length.Percent(50f + Mathf.Sin(ang) * 45f);
                    bool above = Norm(pt.Value, pt) >= Norm(pt.Average, pt);
                    L(lab, "calmdark-dossier__pizza-value" + (above ? "" : " calmdark-dossier__pizza-value--below"), Fmt(pt.Value, pt.Label));
                    L(lab, "calmdark-dossier__pizza-name", Plain(pt.Label));
                }
                p90box.MarkDirtyRepaint();
                }
            }
            var sbox = Q<VisualElement>(root, "dossier-spider");
            if (sbox != null)
            {
                sbox.style.display = attrMode && sp != null ? DisplayStyle.Flex : DisplayStyle.None;
                _sp = attrMode ? sp : null;
                sbox.Clear();
                if (_sp != null)
                {
                    int n = _sp.Count;
                    for (int k = 0; k < n; k++)
                    {
                        // Spider labels sit on the vertices, not between them. This matches At in
                        // DrawSpider.
                        float ang = (-90f + k * 360f / n) * Mathf.Deg2Rad;
                        var lab = Box(sbox, "calmdark-dossier__pizza-label");
                        lab.style.left = Length.Percent(50f + Mathf.Cos(ang) * 42f);
                        lab.style.top = Length.Percent(50f + Mathf.Sin(ang) * 43f);
                        L(lab, "calmdark-dossier__pizza-value", _sp[k].value.ToString("0"));
                        L(lab, "calmdark-dossier__pizza-name", _sp[k].label);
                    }
                    sbox.MarkDirtyRepaint();
                }
            }
            var rpbox = Q<ScrollView>(root, "dossier-report");
            if (rpbox != null)
            {
                rpbox.style.display = reportMode ? DisplayStyle.Flex : DisplayStyle.None;
                rpbox.Clear();   // always: stale items would otherwise ghost across
                if (reportMode) DrawReport(rpbox, co);
            }
            var lgbox = Q<VisualElement>(root, "dossier-legend");
            if (lgbox != null) lgbox.style.display = radarMode ? DisplayStyle.Flex : DisplayStyle.None;
            var moreBox = Q<VisualElement>(root, "dossier-p90-more");
            bool keeper = d.Rows.Exists(r => r.Group == "GOALKEEPING");
            if (moreBox != null)
            {
                moreBox.Clear();
                moreBox.EnableInClassList("calmdark-dossier--hidden", !radarMode);
                var more = perf != null ? perf.Per90 : null;
                if (radarMode && more != null && more.Count > 0)
                {
                    L(moreBox, "calmdark-dossier__group-title", Tr.T("MORE PER 90", "Per 90"));
                    var extra = keeper
                        ? new[] { "TotalSaves", "Conceded", "PassCompleted", "DistanceRan" }
                        : new[] { "PossessionWon", "Interceptions", "PressuresCompleted", "DistanceRan", "Sprints" };
                    foreach (var m in extra)
                        if (more.TryGetValue(m, out var mv))
                        {
                            var mr = Box(moreBox, "calmdark-dossier__p90-row");
                            L(mr, "calmdark-dossier__p90-name", Per90Label(m));
                            L(mr, "calmdark-dossier__p90-value", mv >= 10 ? mv.ToString("0.0") : mv.ToString("0.00"));
                        }
                }
            }
            var p90 = Q<VisualElement>(root, "dossier-p90");
            if (p90 != null) p90.style.display = barMode ? DisplayStyle.Flex : DisplayStyle.None;
            {
            var p90list = Q<VisualElement>(root, "dossier-p90");
            if (p90list != null)
            {
                p90list.Clear();
                var P = d.Live?.Per90;
                var groups = keeper
                    ? new[] { ("GOALKEEPING", "--gk", new[] { "TotalSaves", "Conceded" }),
                              ("PASSING", "--create", new[] { "PassCompleted", "ProgressivePasses" }),
                              ("DEFENDING", "--defend", new[] { "Clearances", "Interceptions", "PossessionWon" }),
                              ("PHYSICAL", "--physical", new[] { "DistanceRan", "Sprints" }) }
                    : new[] { ("ATTACKING", "--attack", new[] { "Goals", "ExpectedGoals", "Shots", "ShotsOnTarget", "DribblesMade" }),
                              ("CREATING", "--create", new[] { "Assists", "ExpectedAssists", "KeyPasses", "ProgressivePasses", "PassCompleted" }),
                              ("DEFENDING", "--defend", new[] { "PossessionWon", "Interceptions", "PressuresCompleted", "KeyHeaders", "Clearances" }),
                              ("PHYSICAL", "--physical", new[] { "DistanceRan", "Sprints" }) };
                if (P == null || P.Count == 0)
                    L(p90list, "calmdark-dossier__empty-line", Tr.T("No stats this season.", "No data"));
                else
                    foreach (var (title, mod, keys) in groups)
                    {
                        var box = Box(p90list, "calmdark-dossier__p90-group");
                        var head = Box(box, "calmdark-dossier__p90-title");
                        Box(head, "calmdark-dossier__p90-dot calmdark-dossier__p90-dot" + mod);
                        L(head, "calmdark-dossier__group-title", Tr.T(title, Title(title)));
                        foreach (var k in keys)
                            if (P.TryGetValue(k, out var v))
                            {
                                var r = Box(box, "calmdark-dossier__p90-row");
                                L(r, "calmdark-dossier__p90-name", Per90Label(k));
                                L(r, "calmdark-dossier__p90-value", v >= 10 ? v.ToString("0.0") : v.ToString("0.00"));
                            }
                    }
            }
            }
            }   // end _sigPerf gate

            // ----------------------------------------------- attribute chips
            if (_sigAttrs != _chipsFor)
            {
            _chipsFor = _sigAttrs;
            var chips = Q<VisualElement>(root, "dossier-chips");
            if (chips != null)
            {
                chips.Clear();
                var have = d.Rows.FindAll(r => Mid(r.Value) > 0);
                // Needs a real scouting read: with no scout there is nothing to rank
                if (have.Count >= 6)
                {
                    var sorted = new List<Row>(have);
                    sorted.Sort((a, b) => Mid(b.Value).CompareTo(Mid(a.Value)));
                    L(chips, "calmdark-dossier__chips-label", Tr.T("Best", "Strengths"));
                    for (int i = 0; i < 3; i++)
                        L(chips, "calmdark-dossier__chip calmdark-dossier__chip--best", sorted[i].Name + " " + sorted[i].Value);
                    L(chips, "calmdark-dossier__chips-label calmdark-dossier__chips-label--gap", Tr.T("Weakest", "Weaknesses"));
                    for (int i = sorted.Count - 1; i >= sorted.Count - 3; i--)
                        L(chips, "calmdark-dossier__chip", sorted[i].Name + " " + sorted[i].Value);
                }
            }
            }   // _chipsFor gate: recompute on attribute change only

            // --------------------------------------- form, season, condition
            Set(root, "dossier-form", d.Form);
            // Apps (subs), as FM counts them.
            var appsWord = Tr.English ? "apps" : Tr.T("Apps");
            Set(root, "dossier-season", d.Apps < 0 ? null
                : (d.Subs > 0 ? $"{d.Apps} ({d.Subs}) {appsWord}" : $"{d.Apps} {appsWord}"));
            foreach (var (id, label, key, english) in new[] { ("form", "FORM", "PlayerForm", "Form"),
                                                               ("season", "SEASON", null, "Season"),
                                                               ("fitness", "FITNESS", "FItness", "Fitness"),
                                                               ("happiness", "HAPPINESS", "Happiness", "Happiness"),
                                                               ("training", "TRAINING", "PlayerTrainingOverview", "Training"),
                                                               ("discipline", "DISCIPLINE", null, "Bans"),
                                                               ("tactic", "IN YOUR TACTIC", "TacticalEffectiveness", "Tactical Effectiveness") })
            {
                // The blocks' own headings again, whatever FM calls them today.
                Set(root, "dossier-" + id + "-label",
                    key != null && d.Titles.TryGetValue(key, out var heading)
                        ? Tr.Fm(label, heading) : Tr.T(label, english));
            }
            Set(root, "dossier-fitness", d.Fitness);
            Set(root, "dossier-happiness", d.Happiness);
            Set(root, "dossier-training", d.Training);
            Set(root, "dossier-discipline", d.Discipline);
            Set(root, "dossier-tactic", d.Tactic);

            // Sweep the fonts again only while some label still lacks one.
            if (Fonts.NeedsSweep)
                Fonts.Apply(root);
        }

        // ---------------------------------------------------- verdict chip
        // The director's line on this player: his rank and reason on the
        // shortlists, or, for a player already in the squad, the squad
        // note; nothing loaded, nothing shown.
        static void FillVerdict(VisualElement root, Data d)
        {
            Verdict.Refresh();
            var box = Q<VisualElement>(root, "dossier-verdict");
            if (box == null)
                return;
            bool on = Verdict.Loaded;
            box.EnableInClassList("calmdark-dossier__verdict--off", !on);
            if (!on)
                return;

            var (inSquad, e) = Verdict.For(d.PlayerKey);
            var who = Dof ?? "The Director";
            Set(root, "dossier-v-who", who.ToUpperInvariant() + ", DIRECTOR OF FOOTBALL", "");
            string head, why = "", pill = null, fee = null;
            if (inSquad)
            {
                var (similar, weakest) = Verdict.Squad(d.PlayerKey);
                head = similar ?? "One of ours";
                why = weakest ?? "";
            }
            else if (e != null)
            {
                head = e.Rank != null ? $"#{e.Rank} for {e.Profile}" : e.Profile;
                why = e.Label == "SIGN" ? "Clears every rule" : Cap(e.Reason);
                pill = e.Label;
                fee = e.Fee;
            }
            else head = "Not on my lists yet";
            Set(root, "dossier-v-head", head, "");
            Set(root, "dossier-v-why", why, "");

            var pl = Q<Label>(root, "dossier-v-pill");
            if (pl != null)
            {
                pl.text = pill ?? "";
                pl.style.display = pill == null ? DisplayStyle.None : DisplayStyle.Flex;
                foreach (var k in PillKinds)
                    pl.EnableInClassList("calmdark-dossier__v-pill--" + k,
                        pill != null && pill.ToLowerInvariant().Replace(' ', '-') == k);
            }
            var fl = Q<Label>(root, "dossier-v-fee");
            if (fl != null)
            {
                fl.text = fee ?? "";
                fl.style.display = fee == null ? DisplayStyle.None : DisplayStyle.Flex;
            }
            var al = Q<Label>(root, "dossier-v-ask");
            if (al != null)
            {
                al.text = "Ask " + who;
                al.style.display = DirAsk == null ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        // ------------------------------------------------- today's date
        // The view panel's own clock label (SIText/InGameClock), found once
        // in the app's visual tree and cached: matching the date string on
        // every frame was one whole-tree walk, the GC spike behind the
        // hitches.
        static SIText _dateText;

        internal static System.DateTime? GameDate(VisualElement anyAttached)
        {
            if (_dateText == null || _dateText.panel == null)
            {
                _dateText = null;
                var root = anyAttached.panel?.visualTree;
                if (root == null)
                    return null;
                // The tree search runs only when there is no cached label or it has left the
                // panel.
                _dateText = PitchStore.Find(root, e =>
                {
                    if (e.name == "PlayerReport" || Faces.Up(e, x => x.name == "PlayerReport", 90) != null) return false;   // the player's own expiry must never match
                    var s = e.ClassListContains("sitext") ? e.TryCast<SIText>() : null;
                    return s != null
                        && Regex.IsMatch(Faces.Plain(s.text), @"^(\S{2,4} )?\d{1,2}[./-]\d{1,2}[./-]\d{4}$");
                }, 40)?.TryCast<SIText>();
                if (_dateText == null)
                    return null;
            }
            return ParseDate(Regex.Match(Faces.Plain(_dateText.text), @"\d{1,2}[./-]\d{1,2}[./-]\d{4}").Value);
        }

        // Day/month assumed first: FM writes dd/MM/yyyy here.
        internal static System.DateTime? ParseDate(string t)
        {
            var m = Reader.DateRx.Match(t ?? "");
            if (!m.Success)
                return null;
            int a = int.Parse(m.Groups[1].Value), b = int.Parse(m.Groups[2].Value),
                y = int.Parse(m.Groups[3].Value);
            int day = a, month = b;   // dd/MM first
            // The first number is the day unless the second is over 12 and the first is not.
            // Example: "12/25/2024" reads as 25 December.
            if (b > 12 && a <= 12)
            {
                day = b;
                month = a;
            }
            try { return new System.DateTime(y, month, day); }
            catch { return null; }
        }

        // Months left on the contract, as years and months.
        static string TimeLeft(string expiry, VisualElement root)
        {
            var exp = ParseDate(expiry);
            var now = GameDate(root);
            if (exp == null || now == null)
                return null;
            // Whole months, one fewer if the expiry day is earlier in the month. Example: expiry
            // 08/02/2026 and today 15/06/2024 give 24 + 2 - 6 - 1 = 19, so 1 year and 7 months.
            int m = (exp.Value.Year - now.Value.Year) * 12 + exp.Value.Month - now.Value.Month
                    - (exp.Value.Day < now.Value.Day ? 1 : 0);
            if (m < 0)
                return Tr.T("Expired");
            // Under a whole month left shows as "< 1m". A negative count shows as expired.
            return m < 1 ? "< " + Tr.Ym(0, 1) : Tr.Ym(m / 12, m % 12);
        }

        // Clicking the real FM controls, so profiles, clubs, nations and
        // the transfer rolls all run FM's own code.
        static void Press(SIButton b, string what)
        {
            if (b == null || b.panel == null)
            {
                Plugin.L.LogInfo($"dossier: no FM {what} link");
                return;
            }
            b.SimulateButtonClick(false);
        }

        // The dossier's own handles on the Player profile's links.
        static SIButton _clubBtn, _nationBtn;

        // Parent-shift guard: the cache here compares the
        // card's current width and identity.
        static nint _narrowFor = IntPtr.Zero;

        // Show the sprite for this key, or hide the image when there is none.
        static void Img(VisualElement root, string name, string key)
        {
            var im = Q<SI.UI.Image>(root, name);
            if (im == null)
                return;
            im.style.display = key == null ? DisplayStyle.None : DisplayStyle.Flex;
            if (key == null || im.m_imageAddressableID == key)
                return;
            Faces.Ours = true;   // our own swap, not FM's bug
            try { im.SetImage(key); }
            finally { Faces.Ours = false; }
        }

        // Runs every frame while the dossier shows: FM resets the class list
        // on its own layout pass, undoing an edge-triggered switch.
        public static void Narrow(VisualElement root, Data d)
        {
            // Narrow below 1500 wide or 800 high; the width cut had to sit
            // high enough for the carrier's scrollbar.
            var w = root.layout.width;
            if (float.IsNaN(w) || w < 10f)
                return;
            var h = root.layout.height;
            root.EnableInClassList("calmdark-dossier--narrow", w < 1500f || (!float.IsNaN(h) && h < 800f));
            // The name is skipped while the same root keeps the same width (within 1px). A new
            // root or a resize sizes it again.
            if (Mathf.Abs(w - _width) < 1f && _narrowFor == root.Pointer)
                return;
            _width = w;
            _narrowFor = root.Pointer;
            if (d != null)
                FitName(root, d.Name);   // also on resize: wider card, wider type
        }

        // A name sized to the hero's own width, 26 to 50px.
        static void FitName(VisualElement root, string name)
        {
            var l = Q<Label>(root, "dossier-name");
            if (l == null || string.IsNullOrEmpty(name))
                return;
            var aw = root.layout.width;
            // The card's real width isn't settled on the open frame; until
            // it is, a fixed hero width stands in.
            var aw_ok = !float.IsNaN(aw) && aw >= 10f;
            var heroW = aw_ok ? Mathf.Max(220f, aw * 0.30f - 70f) : 380f;  // card width, before it is laid out
            // Example: with the fallback width of 380 and a 20-letter name, 380 / 10.4 ≈ 36.5
            // rounds to 37px. A 12-letter name hits the 50px cap.
            var size = Mathf.Clamp(heroW / (name.Length * 0.52f), 26f, 50f);
            l.style.fontSize = Mathf.Round(size);   // struct property: the class rule
                                                    // cannot carry it
        }

        static string Cap(string t)
            => string.IsNullOrEmpty(t) ? "" : char.ToUpperInvariant(t[0]) + t[1..];

        // A radar's own title up to its " - ", with FM's long general one shortened.
        static string ShortTitle(string t)
        {
            if (string.IsNullOrEmpty(t))
                return "Radar";
            int dash = t.IndexOf(" - ");
            var head = dash > 0 ? t[..dash] : t;
            return head == "General Performance" ? "General" : head;
        }

        // What the radar compares against: the part of its title after " - ".
        static string Against(string t)
        {
            int dash = t?.IndexOf(" - ") ?? -1;
            if (!Tr.English)
                return dash <= 0 ? Tr.T("average", "Average") : t[(dash + 3)..];
            return dash <= 0 ? "vs average" : "vs " + t[(dash + 3)..].ToLowerInvariant();
        }

        static string LabelKey(string label) => Tr.Key(label);

        // A pizza label as the card prints it: no "per 90", short xG/xA,
        // and sentence case for labels that are English.
        static string Plain(string label)
        {
            if (string.IsNullOrEmpty(label))
                return "";
            var key = LabelKey(label);
            var bare = Regex.Replace(key, @"\s*\(%\)$", "");
            bool lower = !(PizzaThemes.ByLabel.ContainsKey(key) || PizzaThemes.ByLabel.ContainsKey(bare))
                || PizzaThemes.English.Contains(key) || PizzaThemes.English.Contains(bare);
            // Removes "/90" and "per 90" in several languages, plus any one word after it.
            var words = Regex.Replace(label, @"(\s*/\s*|\s+(pro|per|par|por|för|på)\s+)90(\s+\p{L}+)?", "", RegexOptions.IgnoreCase)
                .Replace(" (%)", " %")
                .Replace("Expected Assists", "xA")
                .Replace("Expected Goals", "xG")
                .Replace("Non Penalty", "Non-penalty")
                .Replace("Open Play", "Open-play")
                .Replace(" Ratio", "")
                .Split(' ');
            // Lower-cases from the second word on, sparing xG, xA and all-caps codes.
            for (int i = 1; lower && i < words.Length; i++)
                if (words[i].Length > 1 && words[i] != "xG" && words[i] != "xA" && !Regex.IsMatch(words[i], "^[A-Z]{2,}$"))
                    words[i] = words[i].ToLowerInvariant();
            return string.Join(" ", words);
        }

        // 0 scoring, 1 creating, 2 passing, 3 defending, 4 physical, 5 other:
        // the pizza table first, then the words in the label.
        static int Theme(string label)
        {
            var key = LabelKey(label);
            if (PizzaThemes.ByLabel.TryGetValue(key, out var theme)
                || PizzaThemes.ByLabel.TryGetValue(Regex.Replace(key, @"\s*\(%\)$", ""), out theme))
                return theme;
            var s = (label ?? "").ToLowerInvariant();
            if (Regex.IsMatch(s, "assist|xa|key pass|chance|cross"))
                return 1;
            if (Regex.IsMatch(s, "goal|xg|shot|dribbl|conversion"))
                return 0;
            if (s.Contains("pass") || s.Contains("progress"))
                return 2;
            if (Regex.IsMatch(s, "tackl|intercept|header|aerial|possession|block|clearance|pressur|save|conced"))
                return 3;
            if (Regex.IsMatch(s, "distance|sprint"))
                return 4;
            return 5;
        }

        // Points grouped by theme, FM's order kept within each theme.
        static List<Live.Point> Ordered(List<Live.Point> pts)
        {
            var list = new List<Live.Point>(pts);
            var idx = new Dictionary<Live.Point, int>();
            for (int i = 0; i < list.Count; i++)
                idx[list[i]] = i;
            // List.Sort is not stable. Comparing the original index keeps FM's order within a
            // theme.
            list.Sort((a, b) =>
            {
                int byTheme = Theme(a.Label).CompareTo(Theme(b.Label));
                return byTheme != 0 ? byTheme : idx[a].CompareTo(idx[b]);
            });
            return list;
        }

        // The long title when it fits the head, the short one otherwise.
        static string ReportTitle()
        {
            var t = Tr.T("COACH REPORT", "Coach Report");
            return t.Length <= 14 ? t : Tr.T("REPORT", "Report");
        }

        static void DrawReport(ScrollView box, Live.Report co)
        {
            if (!co.Scouted)
            {
                L(box, "calmdark-dossier__report-empty", co.Grade ?? Tr.T("Scouting Required"), display: true);
                return;
            }
            if (!string.IsNullOrEmpty(co.Grade))
                // The grade as the scouts sent it, display face.
                L(box, "calmdark-dossier__report-grade", co.Grade, display: true);
            var facts = Box(box, "calmdark-dossier__report-facts");
            void Fact(string label, string value)
            {
                if (string.IsNullOrEmpty(value)) return;
                var f = Box(facts, "calmdark-dossier__report-fact");
                L(f, "calmdark-dossier__report-key", label);
                L(f, "calmdark-dossier__report-value", value);
            }
            Fact(Tr.T("ABILITY", "Ability"), co.Ability);
            Fact(Tr.T("POTENTIAL", "Potential"), co.Potential);
            Fact(Tr.T("BEST ROLE", "Best Role"), co.BestRole == null ? null
                : co.Position == null ? co.BestRole : co.BestRole + "  ·  " + co.Position);
            // Training advice gets its own group, out of the strengths and
            // weaknesses; the first two pros are not strengths.
            var strengths = co.Pros.FindAll(it => it.Id != 0 && it.Id != 1 && !IsTrainingAdvice(it));
            var weaknesses = co.Cons.FindAll(it => !IsTrainingAdvice(it));

            void Group(string title, string mod, List<Live.Item> items)
            {
                if (items.Count == 0) return;
                var g = Box(box, "calmdark-dossier__report-group");
                var head = Box(g, "calmdark-dossier__report-head");
                Box(head, "calmdark-dossier__report-dot calmdark-dossier__report-dot--" + mod);
                L(head, "calmdark-dossier__group-title", title);
                foreach (var it in items)
                {
                    var row = Box(g, "calmdark-dossier__report-item");
                    if (!string.IsNullOrEmpty(it.Short))
                        L(row, "calmdark-dossier__report-short", it.Short);
                    if (!string.IsNullOrEmpty(it.Long))
                        L(row, "calmdark-dossier__report-long", it.Long);
                }
            }
            // Training next to Weaknesses.
            var train = co.Cons.FindAll(IsTrainingAdvice);
            train.AddRange(co.Pros.FindAll(IsTrainingAdvice));
            Group(Tr.T("STRENGTHS", "Strengths"), "pro", strengths);
            Group(Tr.T("CONCERNS", "Weaknesses"), "con", weaknesses);
            Group(Tr.T("TRAINING ADVICE", "Training Advice"), "train", train);
        }

        // Report items FM files as training advice.
        internal static bool IsTrainingAdvice(Live.Item it) => it.Id == 33 || it.Id == 95;

        // ---------------------------------------------------- spider data
        // AttributePentagon's own points, with the selected position's
        // weights.  Null unless the data is genuinely there: scouting-required
        // zeroes need the all-zero gate.
        static readonly string[] SpiderOutfield = { "AttributeDefending", "AttributePhysical", "AttributeSpeed",
            "AttributeVision", "AttributeAttacking", "AttributePolygonTechnical", "AttributesOutfieldAerial",
            "AttributeMentals" };
        static readonly string[] SpiderKeeper = { "AttributeShotStopping", "AttributePhysical", "AttributeSpeed",
            "AttributeDistribution", "AttributeCommunication", "AttributeEccentricity", "AttributeAerialReach",
            "AttributeMentals" };

        static List<(string label, float value)> SpiderPoints(Data d, out bool wanted)
        {
            var spool = d.Live?.Spider;
            wanted = spool != null && spool.Count > 0;   // no pentagon, no tab
            if (!wanted)
                return null;
            // The spider draws only when every row is a single figure above zero. Any range, or
            // any zero, returns null.
            if (!(d.Rows.Count > 0 && d.Rows.TrueForAll(r => { var rg = Range(r.Value); return rg.Lo > 0 && rg.Lo == rg.Hi; })))
                return null;   // WriteAttributes' all-zero scouting-required case
            bool gk = d.Rows.Exists(r => r.Group == "GOALKEEPING");
            var pts = new List<(string, float)>();
            foreach (var tag in gk ? SpiderKeeper : SpiderOutfield)
                if (spool.TryGetValue(tag, out var p))
                    pts.Add((p.Item1, p.Item2));   // the pentagon's own names
            if (pts.Count < 3 || pts.TrueForAll(x => x.Item2 <= 0))
                return null;
            return pts;
        }

        static void DrawSpider(MeshGenerationContext mgc)
        {
            try
            {
            // Why the quiet guard matters: an exception in generateVisualContent
            // is what got the whole skin removed once already.
            var pts = _sp;
            if (pts == null || pts.Count < 3)
                return;
            var r = mgc.visualElement.contentRect;
            var c = r.center;
            // A 48px margin leaves room for the labels. Under a 20px radius, nothing draws.
            float R = Mathf.Min(r.width, r.height) / 2f - 48f;
            if (R < 20f)
                return;
            var p = mgc.painter2D;
            int n = pts.Count;
            Vector2 At(int k, float v)
            {
                float a = (-90f + k * 360f / n) * Mathf.Deg2Rad;
                return c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * v;
            }
            Color32 grid = new Color32(48, 49, 53, 255);
            p.fillColor = new Color32(30, 31, 34, 255);
            p.BeginPath();
            for (int k = 0; k < n; k++) { if (k == 0) p.MoveTo(At(k, R)); else p.LineTo(At(k, R)); }
            p.ClosePath();
            p.Fill();
            p.strokeColor = grid;
            p.lineWidth = 1f;
            for (int lvl = 1; lvl <= 4; lvl++)
            {
                float rr = R * lvl / 4f;
                p.BeginPath();
                for (int k = 0; k < n; k++) { if (k == 0) p.MoveTo(At(k, rr)); else p.LineTo(At(k, rr)); }
                p.ClosePath();
                p.Stroke();
            }
            for (int k = 0; k < n; k++)
            {
                p.BeginPath();
                p.MoveTo(c);
                p.LineTo(At(k, R));
                p.Stroke();
            }
            p.BeginPath();
            for (int k = 0; k < n; k++)
            {
                var v = At(k, R * Mathf.Clamp01(pts[k].value / 20f));
                if (k == 0) p.MoveTo(v); else p.LineTo(v);
            }
            p.ClosePath();
            p.fillColor = new Color(0.86f, 0.86f, 0.84f, 0.28f);   // the strong tone, translucent
            p.Fill();
            p.strokeColor = new Color32(236, 236, 234, 255);
            p.lineWidth = 2f;
            p.Stroke();
            p.fillColor = new Color32(236, 236, 234, 255);
            for (int k = 0; k < n; k++)
            {
                var v = At(k, R * Mathf.Clamp01(pts[k].value / 20f));
                p.BeginPath();
                p.Arc(v, 3f, Angle.Degrees(0), Angle.Degrees(360));
                p.Fill();
            }
            }
            catch { }
        }

        // What FM prints: percentages are whole ("67%", not "66.7%").
        static string Fmt(float v, string label)
        {
            if (float.IsNaN(v))
                return "–";   // PolarPizzaStats.FormatCurrentValue: N/A placeholder
            if (label != null && label.Contains("%"))
                return v.ToString("0") + "%";
            return v >= 10 ? v.ToString("0.0") : v.ToString("0.00");
        }

        // PolarPizzaStats.UpdateThemeColors, by theme: green scoring,
        // blue creating, white passing, amber defending, blue other.
        static Color ThemeColour(int t) => t switch
        {
            0 => new Color(0.498f, 0.847f, 0.651f, 1f),
            1 => new Color(0.616f, 0.706f, 0.878f, 1f),
            2 => new Color(0.86f, 0.86f, 0.86f, 1f),
            3 => new Color(0.91f, 0.69f, 0.29f, 1f),
            _ => new Color(0.424f, 0.608f, 0.824f, 1f),
        };

        // The value's place between the axis' minimum and maximum, flipped
        // where lower is better.
        static float Norm(float v, Live.Point p)
        {
            float r = p.Max - p.Min;
            // Example: with min 0 and max 2, a value of 0.5 gives 0.25, or 0.75 where lower is
            // better. A zero-width range gives 0.
            float n = r > 1e-6f ? Mathf.Clamp01((v - p.Min) / r) : 0f;
            return p.Negative ? 1f - n : n;
        }

        // A ring segment between radii r0 and r1, from a0 to a1 degrees.
        static void Wedge(Painter2D p, Vector2 c, float r0, float r1, float a0, float a1, Color col)
        {
            if (r1 <= r0 + 0.5f)
                return;
            p.BeginPath();
            p.Arc(c, r1, Angle.Degrees(a0), Angle.Degrees(a1), ArcDirection.Clockwise);
            p.Arc(c, r0, Angle.Degrees(a1), Angle.Degrees(a0), ArcDirection.CounterClockwise);
            p.ClosePath();
            p.fillColor = col;
            p.Fill();
        }

        // The player card as PolarPizzaStats draws it: one wedge per metric,
        // a grey plate behind each, the value's wedge in its theme colour
        // (dimmed below average) and an arc at the average.
        static void DrawPizza(MeshGenerationContext mgc)
        {
            try
            {
                var P = _pz;
                if (P == null || P.Count < 3)
                    return;
                var r = mgc.visualElement.contentRect;
                var c = r.center;
                float R = Mathf.Min(r.width, r.height) / 2f - 48f;
                float Ri = R * 0.14f;   // radarTypeSettings.CutoutRadius
                if (R < 20f)
                    return;
                var p = mgc.painter2D;
                int n = P.Count;
                float pitch = 360f / n;
                float gap = 1.6f;   // degrees between wedges
                var plate = new Color32(34, 34, 34, 255);
                var bg = new Color32(24, 24, 24, 255);
                var averageCol = new Color(0.55f, 0.55f, 0.55f, 1f);
                for (int k = 0; k < n; k++)
                {
                    // Example with n = 8: each wedge is 45°, and the first spans -89.2° to -45.8°.
                    float a0 = -90f + k * pitch + gap / 2f;
                    float a1 = a0 + pitch - gap;
                    Wedge(p, c, Ri, R, a0, a1, plate);
                    var pt = P[k];
                    // A NaN value draws as the axis minimum.
                    float valueN = Norm(float.IsNaN(pt.Value) ? pt.Min : pt.Value, pt);
                    float avgN = Norm(pt.Average, pt);
                    float vR = Ri + (R - Ri) * valueN;
                    float aR = Ri + (R - Ri) * avgN;
                    var theme = ThemeColour(Theme(pt.Label));
                    if (valueN < avgN)
                        theme.a = 0.55f;   // below par: the same polygon, dimmed
                    Wedge(p, c, Ri, vR, a0, a1, theme);
                    p.BeginPath();
                    p.Arc(c, aR, Angle.Degrees(a0 + 1f), Angle.Degrees(a1 - 1f), ArcDirection.Clockwise);
                    // When the average lies inside the value wedge, its arc is drawn in the
                    // background colour.
                    p.strokeColor = aR <= vR ? bg : averageCol;
                    p.lineWidth = 3f;
                    p.Stroke();
                }
            }
            catch { }
        }

        // Per-90 rows as readable names; other languages go through the
        // translation table.
        static string Per90Label(string n)
        {
            if (Tr.English)
                return n switch
                {
                    "ExpectedGoals" => "xG",
                    "ShotsOnTarget" => "Shots on target",
                    "DribblesMade" => "Dribbles",
                    "ExpectedAssists" => "xA",
                    "KeyPasses" => "Key passes",
                    "ProgressivePasses" => "Progressive passes",
                    "PassCompleted" => "Passes completed",
                    "PossessionWon" => "Possession won",
                    "PressuresCompleted" => "Pressures",
                    "KeyHeaders" => "Key headers",
                    "DistanceRan" => "Distance (km)",
                    "TotalSaves" => "Saves",
                    _ => n,
                };
            return Per90Fm(n);
        }

        static string Per90Fm(string n)
        {
            return n switch
            {
                "ExpectedGoals" => "xG",
                "ExpectedAssists" => "xA",
                "DistanceRan" => Tr.T("Distance") + " (km)",
                "ShotsOnTarget" => Tr.T("Shots on Target"),
                "DribblesMade" => Tr.T("Dribbles"),
                "KeyPasses" => Tr.T("Key Passes"),
                "ProgressivePasses" => Tr.T("Progressive Passes"),
                "PassCompleted" => Tr.T("Passes Completed"),
                "PossessionWon" => Tr.T("Possession Won"),
                "PressuresCompleted" => Tr.T("Pressures Completed"),
                "KeyHeaders" => Tr.T("Key Headers"),
                "TotalSaves" => Tr.T("Saves"),
                _ => Tr.T(n),
            };
        }

        // Player District's own scout badge: the position short codes only.
        static string Short(string n) => n == "DMC" ? "DM" : n;   // FM's own code

        // OverviewFootedness's comparison: the stronger foot is named.
        static string Foot(string left, string right)
        {
            int rank(string s) => s switch
            {
                "Very Strong" => 5, "Strong" => 4, "Fairly Strong" => 3,
                "Reasonable" => 2, "Weak" => 1, _ => 0,
            };
            return rank(left) < rank(right) ? "Right foot " + right : "Left foot " + left;
        }

        // FM's own star bands: 0.5-wide steps at 10-20.
        static float StarsOf(float v) => Mathf.Clamp(Mathf.Round((v - 10f) / 2f * 2f) / 2f, 0.5f, 5f);

        // One star per state read off FM's card; none read, a dash.
        static void StarsInto(VisualElement box, List<string> states)
        {
            if (box == null)
                return;
            box.Clear();
            if (states.Count == 0)
            {
                L(box, "calmdark-dossier__stat-value", "–", display: true);
                return;
            }
            for (int i = 0; i < states.Count; i++)
            {
                var star = new VisualElement();
                star.AddToClassList(states[i]);
                // No trailing margin on the last one.
                star.AddToClassList(i == states.Count - 1 ? "fm-star-rating-star-no-margin" : "fm-star-rating-star");
                star.pickingMode = PickingMode.Ignore;
                box.Add(star);
            }
        }

        // A scouted range as stars: the sure part solid, the rest of the
        // band shaded, and fully unknown stays the honest word.
        static void RangeStars(VisualElement box, float lo, float hi)
        {
            if (box == null)
                return;
            box.Clear();
            if (lo < 0 || hi < 0)
            {
                L(box, "calmdark-dossier__stat-value calmdark-dossier__unknown", Tr.T("Unknown"), display: true);
                return;
            }
            // The upper end is never below the lower end, so hiS is at least loS.
            var loS = StarsOf(lo);
            var hiS = StarsOf(Mathf.Max(lo, hi));
            for (int i = 1; i <= 5; i++)
            {
                string state;
                bool shade = false;
                // Example: a range giving 2.5 to 4 stars draws two solid stars, one half star, one
                // shaded full star and one empty star.
                if (loS >= i) state = StarStates[0];
                else if (loS >= i - 0.5f) state = StarStates[1];
                else if (hiS >= i) { state = StarStates[0]; shade = true; }
                else if (hiS >= i - 0.5f) { state = StarStates[1]; shade = true; }
                else state = StarStates[2];
                var star = new VisualElement();
                star.AddToClassList(state);
                star.AddToClassList(i == 5 ? "fm-star-rating-star-no-margin" : "fm-star-rating-star");
                if (shade)
                    star.style.opacity = 0.4f;   // the uncertain part of the band
                star.pickingMode = PickingMode.Ignore;
                box.Add(star);
            }
        }

        // FM's star classes: full, half and empty, adult then youth.
        public static readonly string[] StarStates = { "ability-max-potential-level-fullfilled-youth-false",
                "ability-half-potential-level-none-youth-false",
                "ability-minimum-potential-level-none-youth-false",
                "ability-max-potential-level-fullfilled-youth-true",
                "ability-half-potential-level-none-youth-true",
                "ability-minimum-potential-level-none-youth-true" };

        // "4-6", or a single "15" — FM's own band text.
        static (float Lo, float Hi) Range(string v)
        {
            var p = Faces.Plain(v);
            int dash = p.IndexOf('-');
            if (dash > 0 && int.TryParse(p[..dash], out var lo) && int.TryParse(p[(dash + 1)..], out var hi))
                return (lo, hi);
            // Unparsable text reads as (0, 0), which the spider gate treats as missing data.
            return int.TryParse(p, out var one) ? (one, one) : (0f, 0f);
        }

        // "4-6" sorts by its middle.
        static float Mid(string v)
        {
            var p = Faces.Plain(v);
            int dash = p.IndexOf('-');
            if (dash > 0 && int.TryParse(p[..dash], out var lo) && int.TryParse(p[(dash + 1)..], out var hi))
                return (lo + hi) / 2f;
            return int.TryParse(p, out var one) ? one : 0f;
        }

        // 15 and up strong, 10 to 14 solid, below that weak.
        static string Tier(string v)
        {
            var n = Mid(v);
            // Ranges are tiered by their middle. Example: "13-17" is 15, so strong.
            return n >= 15 ? "calmdark-dossier--strong" : n >= 10 ? "calmdark-dossier--solid" : "calmdark-dossier--weak";
        }

        // ------------------------------------------------------------ fonts
        // FM's own faces, learnt off its live labels and set on ours.
        internal static class Fonts
        {
            static FontDefinition _display, _body;
            public static bool NeedsSweep;

            // The first real font of each kind; a condensed face is a
            // heading face, not body text.
            public static void Learn(VisualElement from, bool display)
            {
                if (display ? _display != null : _body != null)
                    return;
                var fd = from.resolvedStyle.unityFontDefinition;
                if (fd.fontAsset == null && fd.font == null)
                    return;
                // A condensed face is never learnt as the body face, even if it is met first.
                if (!display && FontName(fd).Contains("Condensed"))
                    return;
                if (display)
                    _display = fd;
                else
                    _body = fd;
            }

            static string FontName(FontDefinition fd)
            {
                try
                {
                    var name = fd.fontAsset != null ? fd.fontAsset.name
                        : fd.font != null ? fd.font.name : "";
                    return name ?? "";
                }
                catch { return ""; }
            }

            public static void Set(Label l, bool display)
            {
                var fd = display ? _display : _body;
                if (fd != null)
                {
                    l.style.unityFontDefinition = new StyleFontDefinition(fd);
                    return;
                }
                NeedsSweep = true;   // not learnt yet: Apply later
            }

            public static void Apply(VisualElement root)
            {
                // Sweeping resets the flag to whether a face is still missing, so Fill stops
                // sweeping once both are learnt.
                NeedsSweep = _display == null || _body == null;
                var labels = new List<VisualElement>();
                Collect(root, labels);
                foreach (var e in labels)
                {
                    var fd = e.ClassListContains("calmdark-dossier--display") ? _display : _body;
                    if (fd != null)
                        e.style.unityFontDefinition = new StyleFontDefinition(fd);
                }
            }

            static void Collect(VisualElement e, List<VisualElement> into)
            {
                if (e.TryCast<Label>() != null)
                    into.Add(e);
                int kids = e.hierarchy.childCount;
                for (int i = 0; i < kids; i++)
                    Collect(e.hierarchy.ElementAt(i), into);
            }
        }
    }
}
