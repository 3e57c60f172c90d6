/*
 * Puts a clickable card that opens a fixed URL in place of the start screen's marketing banner
 * content. Update searches at most every half second of unscaled time for the UIDocument root, the
 * visible MainMenu and the banner's container, then hides the banner's own button and builds the
 * card into that container. While the card stays attached to a panel, each frame re-hides the
 * button and periodically retries copying fonts from the menu's live text. If the card is
 * detached, the state resets and the search starts again. The first exception latches _failed,
 * which stops Update for the rest of the component's life.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace CalmDark;

// the start screen's marketing banner holds the director's card
public class StartCard : MonoBehaviour
{
    // held like an Il2Cpp handler: the registry drops a closure once its delegate is collected
    private static readonly List<object> Keep = new List<object>();
    private const string Url = "https://www.patreon.com/torverex";

    /// <summary>
    /// _root is the UIDocument root, _menu the MainMenu under it, _card the built card and _hidden
    /// the banner's own button.
    /// </summary>
    private VisualElement _root, _menu, _card, _hidden;
    private Label _title, _by, _body, _cta;
    /// <summary>
    /// _fonts becomes true once all four font copies succeed; _failed latches after the first
    /// exception in Update.
    /// </summary>
    private bool _fonts, _failed;
    /// <summary>
    /// Counts frames while the card is attached; with the modulo-30 test and the cap of 600, Fonts
    /// runs on tries 1, 31, 61 and so on up to 571, which is 20 attempts.
    /// </summary>
    private int _fontTries;
    /// <summary>
    /// The unscaled time before which the search is not repeated.
    /// </summary>
    private float _next;
    /// <summary>
    /// Shared by every instance; _markTried makes the load a single attempt even when it fails.
    /// </summary>
    private static Texture2D _markTex;
    private static bool _markTried;

    /// <summary>
    /// Injected Il2Cpp types need this native-pointer constructor.
    /// </summary>
    public StartCard(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        if (_failed)
        {
            return;
        }
        try
        {
            // while the card is attached, keep the banner button hidden and retry the fonts
            if (_card != null && _card.panel != null)
            {
                // Checking the resolved display first means the style is only written when the
                // button is showing again.
                if (_hidden != null && _hidden.resolvedStyle.display != DisplayStyle.None)
                {
                    _hidden.style.display = DisplayStyle.None;
                }
                if (!_fonts && ++_fontTries % 30 == 1 && _fontTries < 600)
                {
                    _fonts = Fonts();
                }
                return;
            }
            // Reaching here means there is no card or it has left its panel, so the search is
            // throttled to twice a second.
            if (Time.unscaledTime < _next)
            {
                return;
            }
            _next = Time.unscaledTime + 0.5f;
            // Clears the per-card state so that a later Build starts over; _root is kept unless it
            // has lost its panel.
            _card = _hidden = null;
            _fonts = false;
            _fontTries = 0;
            if (_root == null)
            {
                _root = FindRoot();
            }
            if (_root == null || _root.panel == null)
            {
                _root = null;
                return;
            }
            // Child passes null through, so a missing Menu also yields a null _menu.
            _menu = Child(Child(_root, "Menu"), "MainMenu");
            if (_menu == null || !_menu.ClassListContains("panel--visible"))
            {
                return;       // a load underneath, never the start screen
            }
            var banner = PitchStore.Find(_menu, e => e.name == "MarketingBanner", 40);
            var container = banner == null ? null : PitchStore.Find(banner, e => e.name == "container", 6);
            if (container == null)
            {
                return;       // the start screen doesn't draw it until its panels have settled
            }
            _hidden = PitchStore.Find(container, e => e.name == "ClickableBannerButton", 4);
            if (_hidden != null)
            {
                _hidden.style.display = DisplayStyle.None;
            }
            // After this the card has a panel, so later frames take the early branch instead of
            // building again.
            Build(container);
            Plugin.L.LogInfo("start screen: Director card in the banner's place");
        }
        catch (Exception e)
        {
            _failed = true;     // once-a-run diagnostic, never a retry loop
            Plugin.L.LogWarning($"start card off: {e.Message}");
        }
    }

    /// <summary>
    /// Looks only at direct hierarchy children and returns the first one whose name matches, or
    /// null when el is null or nothing matches.
    /// </summary>
    private static VisualElement Child(VisualElement el, string name)
    {
        if (el == null)
        {
            return null;
        }
        for (var i = 0; i < el.hierarchy.childCount; i++)
        {
            var c = el.hierarchy.ElementAt(i);
            if (c.name == name)
            {
                return c;
            }
        }
        return null;
    }

    // the UI Toolkit document that owns the MainMenu is the one whose root is MainUIDocument-container
    private static VisualElement FindRoot() =>
        UnityEngine.Object.FindObjectsOfType<UIDocument>()
            .Select(d => d != null ? d.rootVisualElement : null)
            .FirstOrDefault(e => e != null && e.name == "MainUIDocument-container");

    /// <summary>
    /// Lays the card out as a row: a flexible text column on the left, and a column on the right
    /// holding the mark with the byline under it.
    /// </summary>
    private void Build(VisualElement slot)
    {
        _card = new VisualElement { name = "calmdark-start-card" };
        _card.AddToClassList("calmdark-start-card");
        _card.style.flexGrow = 1;
        _card.style.flexDirection = FlexDirection.Row;
        _card.style.alignItems = Align.Center;
        // the left side holds the words
        var left = new VisualElement();
        left.style.flexGrow = 1;
        left.style.flexShrink = 1;
        left.style.alignSelf = Align.FlexStart;
        left.pickingMode = PickingMode.Ignore;
        _title = new Label("THE DIRECTOR");
        _title.AddToClassList("calmdark-start-card__title");
        _by = new Label("TorveRex");
        _by.AddToClassList("calmdark-start-card__by");
        _body = new Label("An AI director of football for FM27: transfer plans, squad reviews, and a DoF you can talk to.");
        _body.AddToClassList("calmdark-start-card__body");
        _body.style.whiteSpace = WhiteSpace.Normal;
        _cta = new Label("Download on Patreon");
        _cta.AddToClassList("calmdark-start-card__cta");
        // the CTA carries its own right-pointing chevron
        var ctaRow = new VisualElement();
        ctaRow.style.flexDirection = FlexDirection.Row;
        ctaRow.style.alignItems = Align.Center;
        ctaRow.pickingMode = PickingMode.Ignore;
        var ctaGlyph = new VisualElement();
        ctaGlyph.AddToClassList("ui-concepts-chevron-right_small");
        ctaGlyph.style.width = 15;
        ctaGlyph.style.height = 15;
        ctaGlyph.style.marginLeft = 4;
        ctaGlyph.pickingMode = PickingMode.Ignore;
        ctaRow.Add(_cta);
        ctaRow.Add(ctaGlyph);
        // none of the text, not even empty space inside it, may beat the pointer
        foreach (var l in new[] { _title, _by, _body, _cta })
        {
            l.pickingMode = PickingMode.Ignore;
        }
        left.Add(_title);
        left.Add(_body);
        left.Add(ctaRow);
        _card.Add(left);
        // the mark; the clicks land on the card, so the image itself can ignore the pointer
        var markCol = new VisualElement();
        markCol.AddToClassList("calmdark-start-card__mark");
        markCol.style.alignItems = Align.Center;
        markCol.pickingMode = PickingMode.Ignore;
        var mark = Mark(72f);
        if (mark != null)
        {
            markCol.Add(mark);
        }
        markCol.Add(_by);
        _card.Add(markCol);
        // The managed closure is converted to an Il2Cpp EventCallback, and both are held in Keep
        // so that neither is collected while registered; each Build adds two entries that are
        // never removed.
        System.Action<ClickEvent> onClick = _ =>
        {
            Plugin.L.LogInfo("start card: opening Patreon");
            Application.OpenURL(Url);
        };
        var handler = DelegateSupport.ConvertDelegate<EventCallback<ClickEvent>>(onClick);
        Keep.Add(onClick);
        Keep.Add(handler);
        _card.RegisterCallback(handler);
        slot.Add(_card);
    }

    // the fonts are copied from the start screen's own live text
    private bool Fonts()
    {
        // All three searches walk the menu with a limit of 60; a missing match leaves null, which
        // Copy reports as a failure.
        var title = PitchStore.Find(_menu, e => e.name == "title-text"
            && e.ClassListContains("thematic-sm"), 60);
        VisualElement desc = null;
        var best = 0f;
        // The predicate always returns false, so the walk goes on and records the largest-font
        // description; for sizes 12, 16 and 14 it keeps the element with 16.
        PitchStore.Find(_menu, e =>
        {
            if (e.name == "description")
            {
                var size = e.resolvedStyle.fontSize;
                if (size > best)
                {
                    best = size;
                    desc = e;
                }
            }
            return false;
        }, 60);
        var strong = PitchStore.Find(_menu, e => e.name == "text" && e.ClassListContains("body-md-strong"), 60);
        // The non-short-circuit & makes every Copy run even after one fails, and ok is true only
        // if all four succeed.
        var ok = Copy(title, _title) & Copy(desc, _by) & Copy(desc, _body) & Copy(strong, _cta);
        // Overrides the size Copy just took from the description.
        _by.style.fontSize = 13f;
        return ok;
    }

    // the mark is an embedded PNG, loaded once into a texture
    private static VisualElement Mark(float height)
    {
        try
        {
            if (!_markTried)
            {
                // Set before loading so that a failed load is not retried on later Builds.
                _markTried = true;
                using (var stream = typeof(StartCard).Assembly.GetManifestResourceStream("torverex-mark.png"))
                {
                    if (stream != null)
                    {
                        var ms = new System.IO.MemoryStream();
                        stream.CopyTo(ms);
                        // The 2x2 size is a placeholder, because LoadImage resizes the texture to
                        // the PNG's own dimensions.
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                        if (ImageConversion.LoadImage(tex, ms.ToArray()))
                        {
                            _markTex = tex;
                        }
                    }
                }
                if (_markTex == null)
                {
                    Plugin.L.LogWarning("start card: the TorveRex mark did not load");
                }
            }
            if (_markTex == null)
            {
                return null;
            }
            // The width keeps a 98:96 aspect, so a height of 72 gives a width of 73.5.
            return new VisualElement
            {
                style =
                {
                    width = height * 98f / 96f,
                    height = height,
                    flexShrink = 0,
                    backgroundImage = new StyleBackground(_markTex),
                },
                pickingMode = PickingMode.Ignore,
            };
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"start card mark: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns false when there is no source or it has no live font asset, font or definition;
    /// otherwise it copies the definition, the font when present and the resolved size.
    /// </summary>
    private static bool Copy(VisualElement from, Label to)
    {
        if (from == null)
        {
            return false;
        }
        var def = from.resolvedStyle.unityFontDefinition;
        var font = from.resolvedStyle.unityFont;
        if (def.fontAsset == null && def.font == null && font == null)
        {
            return false;           // nothing live to copy
        }
        to.style.unityFontDefinition = new StyleFontDefinition(def);
        if (font != null)
        {
            to.style.unityFont = new StyleFont(font);
        }
        to.style.fontSize = from.resolvedStyle.fontSize;
        return true;
    }
}
