/*
 * Replaces button-prompt sprites in the UI to match the active device style and the confirm/cancel
 * swap setting. UpdatePrompts runs a full scan every 0.25 seconds, or on the next call after
 * NotifySceneChanged or RequestImmediateRefresh. A scan finds every active Image, recognises
 * prompt sprites by name and records them. Between scans it re-applies sprites to the recorded
 * images only when the style or swap changes. Each Image keeps its own sprite and receives an
 * overrideSprite, where null shows the original PlayStation art. Object and scene names decide
 * whether a prompt counts as menu or gameplay, which picks the keyboard bindings and whether the
 * swap applies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SyleNia.Runtime
{
    public static class PromptManager
    {
        /// <summary>
        /// Keeps each image's classification, so re-applying a style does not walk the hierarchy
        /// again.
        /// </summary>
        private struct TrackedImage
        {
            public Image Component;
            public PromptSlotType Slot;
            public bool IsMenuContext;
            public bool IsTutorialClosePrompt;
        }

        /// <summary>
        /// Rebuilt from scratch on every full scan; entries whose Image was destroyed are dropped
        /// when ApplyToTrackedImages reaches them.
        /// </summary>
        private readonly static List<TrackedImage> Tracked = new List<TrackedImage>(32);
        /// <summary>
        /// -1 matches no real style, so the first comparison always counts as a change.
        /// </summary>
        private static PromptDeviceStyle _lastStyle = (PromptDeviceStyle)(-1);
        private static bool _lastSwap = false;
        /// <summary>
        /// True at start, so the first UpdatePrompts call scans at once.
        /// </summary>
        private static bool _forceImmediateRescan = true;
        private static float _nextRescanTime = 0f;

        // Original PS4 UI attributes
        private static Sprite _origPsCross;
        private static Sprite _origPsSphere;

        public static void NotifySceneChanged()
        {
            // Clearing the list and the last style makes the next UpdatePrompts scan and re-apply
            // everything.
            Tracked.Clear();
            _forceImmediateRescan = true;
            _lastStyle = (PromptDeviceStyle)(-1);
        }

        public static void RequestImmediateRefresh()
        {
            _forceImmediateRescan = true;
        }

        public static void UpdatePrompts()
        {
            PromptDeviceStyle activeStyle = HybridInput.EffectivePromptStyle;
            bool swap = RecompConfig.SwapConfirmCancel;
            float now = Time.unscaledTime;

            // Compared with the values used by the last scan or re-apply.
            bool styleChanged = activeStyle != _lastStyle || swap != _lastSwap;

            // A full scan also applies the current style, so a change is covered either way.
            // Images created between scans get the style only at the next scan.
            bool runFullScan = _forceImmediateRescan || now >= _nextRescanTime;
            if (runFullScan)
            {
                _forceImmediateRescan = false;
                _nextRescanTime = now + 0.25f;
                ScanActivePromptImages(activeStyle, swap);
                _lastStyle = activeStyle;
                _lastSwap = swap;
            }
            else if (styleChanged)
            {
                ApplyToTrackedImages(activeStyle, swap);
                _lastStyle = activeStyle;
                _lastSwap = swap;
            }
        }

        private static void ScanActivePromptImages(PromptDeviceStyle style, bool swap)
        {
            Tracked.Clear();
            // FindObjectsOfType returns only active objects, so a prompt enabled later is picked
            // up by a later scan.
            Image[] images = UnityEngine.Object.FindObjectsOfType<Image>();
            if (images == null) return;

            for (int i = 0; i < images.Length; i++)
            {
                Image img = images[i];
                if (img == null) continue;

                // Classification reads sprite, not overrideSprite, so images already overridden
                // are still recognised.
                Sprite original = img.sprite;
                if (original == null) continue;

                PromptSlotType slot = ClassifySpriteName(original.name);
                if (slot == PromptSlotType.None) continue;

                // Save original assets on first match
                if (slot == PromptSlotType.Cross && original.name == "Btn_Cross" && _origPsCross == null)
                    _origPsCross = original;
                if (slot == PromptSlotType.Sphere && original.name == "Btn_Sphere" && _origPsSphere == null)
                    _origPsSphere = original;

                bool isMenu = DetermineIsMenuContext(img.transform);
                // Only gameplay images named CrossIcon get this flag; in keyboard style they show
                // Return instead of the attack binding.
                bool isTutorialClosePrompt = !isMenu && string.Equals(img.gameObject.name, "CrossIcon", StringComparison.OrdinalIgnoreCase);

                TrackedImage tracked = new TrackedImage
                {
                    Component = img,
                    Slot = slot,
                    IsMenuContext = isMenu,
                    IsTutorialClosePrompt = isTutorialClosePrompt,
                };
                Tracked.Add(tracked);

                Sprite replacement = ResolveOverrideSprite(slot, isMenu, isTutorialClosePrompt, style, swap);
                // The write is skipped when the image already shows the right sprite.
                if (img.overrideSprite != replacement)
                    img.overrideSprite = replacement;
            }
        }

        private static void ApplyToTrackedImages(PromptDeviceStyle style, bool swap)
        {
            // Iterates backwards so RemoveAt does not skip the next entry; Unity's == null is true
            // for destroyed components.
            for (int i = Tracked.Count - 1; i >= 0; i--)
            {
                TrackedImage tracked = Tracked[i];
                if (tracked.Component == null)
                {
                    Tracked.RemoveAt(i);
                    continue;
                }

                Sprite replacement = ResolveOverrideSprite(tracked.Slot, tracked.IsMenuContext, tracked.IsTutorialClosePrompt, style, swap);
                if (tracked.Component.overrideSprite != replacement)
                    tracked.Component.overrideSprite = replacement;
            }
        }

        /// <summary>
        /// Two naming sets map to the same slot, e.g. "Btn4" and "Btn_Cross" both give Cross.
        /// Matching is exact and case-sensitive, and any other name gives None, so that image is
        /// not tracked.
        /// </summary>
        private static PromptSlotType ClassifySpriteName(string spriteName)
        {
            if (string.IsNullOrEmpty(spriteName))
                return PromptSlotType.None;

            switch (spriteName)
            {
                case "Btn_Cross":
                case "Btn4":
                    return PromptSlotType.Cross;
                case "Btn_Sphere":
                case "Btn2":
                    return PromptSlotType.Sphere;
                case "Btn_Square":
                case "Btn3":
                    return PromptSlotType.Square;
                case "Btn_Triangle":
                case "Btn1":
                    return PromptSlotType.Triangle;
                case "Btn_L1":
                    return PromptSlotType.L1;
                case "Btn_L1White":
                    return PromptSlotType.L1White;
                case "Btn_R1":
                    return PromptSlotType.R1;
                case "BtnL2":
                    return PromptSlotType.L2;
                case "BtnR2":
                    return PromptSlotType.R2;
                case "PS4_Options":
                    return PromptSlotType.Options;
                default:
                    return PromptSlotType.None;
            }
        }

        /// <summary>
        /// Walks from the image up through at most 10 objects, itself and 9 ancestors. At each
        /// level the gameplay words are tested before the menu words, so the nearest matching
        /// object decides. Example: image "Icon" under "HudRoot" under "PauseMenu" stops at
        /// "HudRoot" and counts as gameplay.
        /// </summary>
        private static bool DetermineIsMenuContext(Transform tr)
        {
            string activeScene = RuntimeBootstrap.CurrentSceneName ?? string.Empty;
            // The scene name matters only when no object in the chain matches.
            bool isLevelScene = activeScene.StartsWith("Level_", StringComparison.OrdinalIgnoreCase);

            Transform current = tr;
            for (int depth = 0; depth < 10 && current != null; current = current.parent, depth++)
            {
                string goName = current.name;
                if (string.IsNullOrEmpty(goName))
                    continue;

                if (ContainsIgnoreCase(goName, "Tutorial") || ContainsIgnoreCase(goName, "Hud") ||
                    ContainsIgnoreCase(goName, "Btn_Skill") || ContainsIgnoreCase(goName, "Action") ||
                    ContainsIgnoreCase(goName, "Quick"))
                {
                    return false;
                }

                if (ContainsIgnoreCase(goName, "Popup") || ContainsIgnoreCase(goName, "Pause") ||
                    ContainsIgnoreCase(goName, "Menu") || ContainsIgnoreCase(goName, "Save") ||
                    ContainsIgnoreCase(goName, "Skip") || ContainsIgnoreCase(goName, "Title") ||
                    ContainsIgnoreCase(goName, "Option") || ContainsIgnoreCase(goName, "Dead") ||
                    ContainsIgnoreCase(goName, "Result") || ContainsIgnoreCase(goName, "System") ||
                    ContainsIgnoreCase(goName, "Select") || ContainsIgnoreCase(goName, "CodeGear") ||
                    ContainsIgnoreCase(goName, "Inven") || ContainsIgnoreCase(goName, "Event"))
                {
                    return true;
                }
            }

            // E.g. an unmatched image in scene "Level_03" counts as gameplay, one in a scene named
            // "Title" as menu.
            return !isLevelScene;
        }

        private static bool ContainsIgnoreCase(string haystack, string needle)
        {
            return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static Sprite ResolveOverrideSprite(PromptSlotType slot, bool isMenu, bool isTutorialClosePrompt, PromptDeviceStyle style, bool swapConfirmCancel)
        {
            PromptSlotType lookupSlot = slot;
            // The swap applies only to menu prompts with a controller style. E.g. with swap on and
            // Xbox style, a menu Cross image looks up Sphere and shows "B".
            if (isMenu && swapConfirmCancel && style != PromptDeviceStyle.KeyboardMouse)
            {
                if (slot == PromptSlotType.Cross)
                    lookupSlot = PromptSlotType.Sphere;
                else if (slot == PromptSlotType.Sphere)
                    lookupSlot = PromptSlotType.Cross;
            }

            switch (style)
            {
                case PromptDeviceStyle.PlayStation:
                    // Without a swap, null leaves the image's own PlayStation sprite. When
                    // swapped, it gets the other captured original; if that was never captured,
                    // null again keeps its own sprite.
                    if (lookupSlot == slot) return null;
                    if (lookupSlot == PromptSlotType.Cross) return _origPsCross;
                    if (lookupSlot == PromptSlotType.Sphere) return _origPsSphere;
                    return null;

                case PromptDeviceStyle.Xbox:
                    return ResolveXboxSprite(lookupSlot);

                case PromptDeviceStyle.Switch:
                    return ResolveSwitchSprite(lookupSlot);

                case PromptDeviceStyle.KeyboardMouse:
                default:
                    // Uses slot rather than lookupSlot; the swap is never applied in keyboard
                    // style anyway.
                    if (isTutorialClosePrompt && slot == PromptSlotType.Cross)
                    {
                        return PromptSpriteGenerator.GetKeyboardKeySprite(KeyCode.Return, false);
                    }
                    return ResolveKeyboardMouseSprite(slot, isMenu);
            }
        }

        private static Sprite ResolveXboxSprite(PromptSlotType slot)
        {
            // Xbox colors
            Color32 green = new Color32(38, 176, 68, 255);
            Color32 red = new Color32(220, 52, 56, 255);
            Color32 blue = new Color32(30, 136, 229, 255);
            Color32 yellow = new Color32(238, 162, 24, 255);

            switch (slot)
            {
                case PromptSlotType.Cross:
                    return PromptSpriteGenerator.GetXboxFace('A', green);
                case PromptSlotType.Sphere:
                    return PromptSpriteGenerator.GetXboxFace('B', red);
                case PromptSlotType.Square:
                    return PromptSpriteGenerator.GetXboxFace('X', blue);
                case PromptSlotType.Triangle:
                    return PromptSpriteGenerator.GetXboxFace('Y', yellow);
                case PromptSlotType.L1:
                    return PromptSpriteGenerator.GetShoulderPill("LB", false);
                case PromptSlotType.L1White:
                    return PromptSpriteGenerator.GetShoulderPill("LB", true);
                case PromptSlotType.R1:
                    return PromptSpriteGenerator.GetShoulderPill("RB", false);
                case PromptSlotType.L2:
                    return PromptSpriteGenerator.GetShoulderPill("LT", false);
                case PromptSlotType.R2:
                    return PromptSpriteGenerator.GetShoulderPill("RT", false);
                case PromptSlotType.Options:
                    return PromptSpriteGenerator.GetControllerMenuIcon(false);
                default:
                    return null;
            }
        }

        private static Sprite ResolveSwitchSprite(PromptSlotType slot)
        {
            switch (slot)
            {
                case PromptSlotType.Cross:
                    return PromptSpriteGenerator.GetSwitchFace('B'); // Cross=Bottom -> B
                case PromptSlotType.Sphere:
                    return PromptSpriteGenerator.GetSwitchFace('A'); // Circle=Right -> A
                case PromptSlotType.Square:
                    return PromptSpriteGenerator.GetSwitchFace('Y'); // Square=Left -> Y
                case PromptSlotType.Triangle:
                    return PromptSpriteGenerator.GetSwitchFace('X'); // Triangle=Top -> X
                case PromptSlotType.L1:
                    return PromptSpriteGenerator.GetShoulderPill("L", false);
                case PromptSlotType.L1White:
                    return PromptSpriteGenerator.GetShoulderPill("L", true);
                case PromptSlotType.R1:
                    return PromptSpriteGenerator.GetShoulderPill("R", false);
                case PromptSlotType.L2:
                    return PromptSpriteGenerator.GetShoulderPill("ZL", false);
                case PromptSlotType.R2:
                    return PromptSpriteGenerator.GetShoulderPill("ZR", false);
                case PromptSlotType.Options:
                    return PromptSpriteGenerator.GetControllerMenuIcon(true);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Menu prompts show fixed navigation keys such as Return, Escape and F. Gameplay prompts
        /// show the first configured binding, e.g. a gameplay Cross shows the first AttackKeys
        /// entry, or Mouse0 if there is none. Shoulder and trigger slots pass true as the second
        /// argument.
        /// </summary>
        private static Sprite ResolveKeyboardMouseSprite(PromptSlotType slot, bool isMenu)
        {
            if (isMenu)
            {
                switch (slot)
                {
                    case PromptSlotType.Cross:
                        return PromptSpriteGenerator.GetKeyboardKeySprite(KeyCode.Return, false);
                    case PromptSlotType.Sphere:
                        return PromptSpriteGenerator.GetKeyboardKeySprite(KeyCode.Escape, false);
                    case PromptSlotType.Triangle:
                        return PromptSpriteGenerator.GetKeyboardKeySprite(KeyCode.F, false);
                    case PromptSlotType.Square:
                        return PromptSpriteGenerator.GetKeyboardKeySprite(FirstKey(RecompConfig.Skill1Keys, KeyCode.Alpha1), false);
                    case PromptSlotType.L1:
                    case PromptSlotType.L1White:
                        return PromptSpriteGenerator.GetKeyboardKeySprite(KeyCode.Q, true);
                    case PromptSlotType.R1:
                        return PromptSpriteGenerator.GetKeyboardKeySprite(KeyCode.E, true);
                    case PromptSlotType.L2:
                        return PromptSpriteGenerator.GetKeyboardKeySprite(FirstKey(RecompConfig.Weapon1Keys, KeyCode.Q), true);
                    case PromptSlotType.R2:
                        return PromptSpriteGenerator.GetKeyboardKeySprite(FirstKey(RecompConfig.Weapon2Keys, KeyCode.E), true);
                    case PromptSlotType.Options:
                        return PromptSpriteGenerator.GetKeyboardKeySprite(KeyCode.Escape, false);
                    default:
                        return null;
                }
            }
            else
            {
                switch (slot)
                {
                    case PromptSlotType.Cross:
                        return PromptSpriteGenerator.GetKeyboardKeySprite(FirstKey(RecompConfig.AttackKeys, KeyCode.Mouse0), false);
                    case PromptSlotType.Square:
                        return PromptSpriteGenerator.GetKeyboardKeySprite(FirstKey(RecompConfig.Skill1Keys, KeyCode.Alpha1), false);
                    case PromptSlotType.Triangle:
                        return PromptSpriteGenerator.GetKeyboardKeySprite(FirstKey(RecompConfig.Skill2Keys, KeyCode.Alpha2), false);
                    case PromptSlotType.Sphere:
                        return PromptSpriteGenerator.GetKeyboardKeySprite(FirstKey(RecompConfig.Skill3Keys, KeyCode.Alpha3), false);
                    case PromptSlotType.L1:
                    case PromptSlotType.L1White:
                        return PromptSpriteGenerator.GetKeyboardKeySprite(FirstKey(RecompConfig.Skill4Keys, KeyCode.Alpha4), true);
                    case PromptSlotType.R1:
                        return PromptSpriteGenerator.GetKeyboardKeySprite(FirstKey(RecompConfig.DashKeys, KeyCode.Space), true);
                    case PromptSlotType.L2:
                        return PromptSpriteGenerator.GetKeyboardKeySprite(FirstKey(RecompConfig.Weapon1Keys, KeyCode.Q), true);
                    case PromptSlotType.R2:
                        return PromptSpriteGenerator.GetKeyboardKeySprite(FirstKey(RecompConfig.Weapon2Keys, KeyCode.E), true);
                    case PromptSlotType.Options:
                        return PromptSpriteGenerator.GetKeyboardKeySprite(KeyCode.Escape, false);
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Only the first binding is shown; a null or empty list gives the fallback.
        /// </summary>
        private static KeyCode FirstKey(KeyCode[] keys, KeyCode fallback)
        {
            if (keys == null || keys.Length == 0) return fallback;
            return keys[0];
        }
    }
}
