/*
 * Key presses are turned into clicks on the game's own quick-flick buttons. A one-time hook on the
 * input system's after-update event only records requests in static flags. Each Update consumes
 * those flags, searches the main UI document for buttons with the wanted name, and simulates a
 * click on the first one that is enabled and on screen. The root element is cached across frames
 * and looked up again once it has left its panel.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using SI.Bindable;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace CalmDark
{
    // Page Up / Page Down, or Ctrl+Up / Ctrl+Down, click FM's own visible quick-flick
    // button to step to the previous or next player.
    public class PlayerKeys : MonoBehaviour
    {
        /// <summary>
        /// The flag is set before the try, so a hook that fails is not attempted again every frame.
        /// </summary>
        static bool _wired;
        /// <summary>
        /// Written by the input callback and cleared in Update, so a press seen in any input update
        /// waits for the next Update.
        /// </summary>
        static bool _wantUp;
        static bool _wantDown;
        static VisualElement _root;
        static readonly List<object> KeepAlive = new();

        public PlayerKeys(IntPtr ptr) : base(ptr) { }

        void Update()
        {
            Wire();
            if (!_wantUp && !_wantDown) return;
            // When both flags are set in the same frame, only up is acted on; clearing both drops
            // the down request.
            string which = _wantUp ? "QuickFlickUp" : "QuickFlickDown";
            _wantUp = _wantDown = false;
            try
            {
                // A cached root with no panel has been detached from the UI, so it is searched for
                // again.
                if (_root == null || _root.panel == null) _root = FindRoot();
                if (_root == null) return;
                var buttons = new List<VisualElement>();
                // Every match is collected because several panels can hold a button of this name;
                // only the first enabled and on-screen one is clicked.
                All(_root, e => e.name == which, buttons, 30);
                var button = buttons.Find(e => e.enabledInHierarchy && OnScreen(e))?.TryCast<SIButton>();
                if (button != null) button.SimulateButtonClick(false);
            }
            catch (Exception e) { Plugin.L.LogWarning($"page keys: {e.Message}"); }
        }

        // Keys are read after each input update; the delegates are held so they are not collected.
        static void Wire()
        {
            if (_wired) return;
            _wired = true;
            try
            {
                Action read = () =>
                {
                    var kb = Keyboard.current;
                    if (kb == null) return;
                    if (kb.pageUpKey.wasPressedThisFrame) _wantUp = true;
                    if (kb.pageDownKey.wasPressedThisFrame) _wantDown = true;
                    bool ctrl = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;
                    if (ctrl && kb.upArrowKey.wasPressedThisFrame) _wantUp = true;
                    if (ctrl && kb.downArrowKey.wasPressedThisFrame) _wantDown = true;
                };
                // The input system's event takes the native Action type, so the managed lambda is
                // converted first.
                var native = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(read);
                KeepAlive.Add(read);
                KeepAlive.Add(native);
                InputSystem.onAfterUpdate += native;
            }
            catch (Exception e) { Plugin.L.LogWarning($"page keys off: {e.Message}"); }
        }

        static VisualElement FindRoot()
        {
            foreach (var doc in UnityEngine.Object.FindObjectsOfType<UIDocument>())
            {
                var root = doc != null ? doc.rootVisualElement : null;
                if (root != null && root.name == "MainUIDocument-container") return root;
            }
            return null;
        }

        static bool OnScreen(VisualElement e)
        {
            var r = e.worldBound;
            // A NaN width means the element has not been laid out yet; anything under one pixel
            // counts as not shown.
            if (float.IsNaN(r.width) || r.width < 1f || r.height < 1f) return false;
            for (var el = e; el != null; el = el.hierarchy.parent)
            {
                var s = el.resolvedStyle;
                if (s.display == DisplayStyle.None || s.visibility == Visibility.Hidden || s.opacity < 0.01f) return false;
                // An ancestor marked "panel" hides the button unless it also carries
                // "panel--visible".
                if (el.ClassListContains("panel") && !el.ClassListContains("panel--visible")) return false;
            }
            return true;
        }

        static void All(VisualElement el, Func<VisualElement, bool> match, List<VisualElement> into, int depth)
        {
            // With depth 30 the root and 30 levels below it are checked, as the test fails only
            // below zero.
            if (el == null || depth < 0) return;
            if (match(el)) into.Add(el);
            int n = el.hierarchy.childCount;
            for (int i = 0; i < n; i++)
                All(el.hierarchy.ElementAt(i), match, into, depth - 1);
        }
    }
}
