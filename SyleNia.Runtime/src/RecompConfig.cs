/*
 * Resolves the data directory and fills a set of static settings from environment variables and a
 * settings.ini file in that directory, leaving each property at its default when its source is
 * absent or invalid. Load reads RECOMPLAUNCHER_PAD first, then flattens the ini into a
 * case-insensitive map of "Section/key" to value, then reads each known entry from that map, with
 * RECOMPLAUNCHER_MODE able to switch Fullscreen on. Key binding entries go through ParseKeyList
 * and ParseSingleKeyToken, which turn a list of key names into Unity KeyCode arrays. Load does its
 * work only on the first call, so later calls keep whatever that first pass set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace SyleNia.Runtime
{
    /// <summary>
    /// Loads launcher env and <c>settings.ini</c>.
    /// </summary>
    public static class RecompConfig
    {
        private static bool _loaded;

        /// <summary>
        /// Display defaults, used until Load finds Display/Fullscreen, Display/Resolution,
        /// Display/TargetFPS or Display/VSync in the ini.
        /// </summary>
        public static bool Fullscreen { get; set; } = false;
        public static int Width { get; set; } = 1920;
        public static int Height { get; set; } = 1080;
        public static int TargetFps { get; set; } = 60;
        public static int VSyncCount { get; set; } = 1;
        public static bool VibrationEnabled { get; set; } = true;

        public static PromptModeSetting PromptMode { get; set; } = PromptModeSetting.Auto;
        public static bool SwapConfirmCancel { get; set; } = false;

        /// <summary>
        /// Null unless RECOMPLAUNCHER_PAD names a device style; IsBigPictureMode is set only from
        /// RECOMPLAUNCHER_MODE.
        /// </summary>
        public static PromptDeviceStyle? LauncherPadHint { get; private set; }
        public static bool IsBigPictureMode { get; private set; }

        /// <summary>
        /// TrainerEnabled defaults on and only an explicit false or 0 turns it off, while the three
        /// start flags default off and need true or 1.
        /// </summary>
        public static bool TrainerEnabled { get; set; } = true;
        public static bool StartWithGodMode { get; set; } = false;
        public static bool StartWithInfiniteSkills { get; set; } = false;
        public static bool StartWithAllWeapons { get; set; } = false;

        /// <summary>
        /// PreferredPadIndex comes only from a numeric RECOMPLAUNCHER_PAD of 0 to 3. Each key array
        /// below is its own default and becomes the fallback ParseKeyList returns when the matching
        /// Key/ entry is missing or yields no recognised key.
        /// </summary>
        public static int PreferredPadIndex { get; private set; } = 0;
        public static KeyCode[] AttackKeys { get; private set; } = new KeyCode[] { KeyCode.Mouse0, KeyCode.J };
        public static KeyCode[] Skill1Keys { get; private set; } = new KeyCode[] { KeyCode.Alpha1, KeyCode.U };
        public static KeyCode[] Skill2Keys { get; private set; } = new KeyCode[] { KeyCode.Alpha2, KeyCode.I };
        public static KeyCode[] Skill3Keys { get; private set; } = new KeyCode[] { KeyCode.Alpha3, KeyCode.O };
        public static KeyCode[] Skill4Keys { get; private set; } = new KeyCode[] { KeyCode.Alpha4, KeyCode.K };
        public static KeyCode[] DashKeys { get; private set; } = new KeyCode[] { KeyCode.Space, KeyCode.L, KeyCode.LeftShift };
        public static KeyCode[] Weapon1Keys { get; private set; } = new KeyCode[] { KeyCode.Q };
        public static KeyCode[] Weapon2Keys { get; private set; } = new KeyCode[] { KeyCode.E };

        /// <summary>
        /// Lookup order is SYLENIA_DATA, then RECOMPLAUNCHER_DATA, then a recompdata folder under
        /// the application base directory; an empty variable counts as unset. The directory is
        /// neither checked nor created here.
        /// </summary>
        public static string GetDataRoot()
        {
            string dataRoot = Environment.GetEnvironmentVariable("SYLENIA_DATA");
            if (string.IsNullOrEmpty(dataRoot))
                dataRoot = Environment.GetEnvironmentVariable("RECOMPLAUNCHER_DATA");
            if (string.IsNullOrEmpty(dataRoot))
                dataRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "recompdata");
            return dataRoot;
        }

        public static void Load()
        {
            if (_loaded) return;
            // The flag is set before the try, so a load that throws is not retried, and settings
            // assigned before the exception keep their new values.
            _loaded = true;
            try
            {
                /* Launcher pad hint: device style or preferred pad slot */
                string env = Environment.GetEnvironmentVariable("RECOMPLAUNCHER_PAD");
                if (!string.IsNullOrEmpty(env))
                {
                    // Case and surrounding spaces are ignored, so " PS5 " selects PlayStation. A
                    // value that is no style name is tried as a pad slot: "2" sets
                    // PreferredPadIndex to 2, while "7" or "abc" change nothing.
                    string trimmed = env.Trim().ToLowerInvariant();
                    if (trimmed == "playstation" || trimmed == "ps4" || trimmed == "ps5")
                        LauncherPadHint = PromptDeviceStyle.PlayStation;
                    else if (trimmed == "xbox") LauncherPadHint = PromptDeviceStyle.Xbox;
                    else if (trimmed == "switch" || trimmed == "nintendo")
                        LauncherPadHint = PromptDeviceStyle.Switch;
                    else
                    {
                        int idx;
                        if (Int32.TryParse(trimmed,
                                NumberStyles.Integer,
                                CultureInfo.InvariantCulture,
                                out idx)
                            && idx >= 0
                            && idx <= 3)
                        {
                            PreferredPadIndex = idx;
                        }
                    }
                }

                // Keys are stored as Section/key and compared ignoring case, so fullscreen=1 under
                // [display] is found by the lookup for Display/Fullscreen. A repeated key keeps
                // the last value in the file.
                var values = new
                    Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                var iniPath = Path.Combine(GetDataRoot(), "settings.ini");

                // With no ini file the map stays empty and every setting below keeps its default,
                // apart from what the environment sets.
                if (File.Exists(iniPath))
                {
                    var lines = File.ReadAllLines(iniPath, Encoding.UTF8);
                    var section = "";
                    for (int i = 0; i < lines.Length; i++)
                    {
                        var line = lines[i].Trim();
                        if (line.Length == 0) continue;
                        // Lines are trimmed first, so indented comment lines starting with ; or #
                        // are skipped too.
                        if (line[0] == ';' || line[0] == '#') continue;

                        // A header such as "[ Input ]" sets the prefix to "Input"; "[]" clears it,
                        // so the following keys are stored with no prefix, as are keys before the
                        // first header.
                        if (line[0] == '[' && line[line.Length - 1] == ']')
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }

                        // The split is at the first '=', so values may themselves contain '='. A
                        // line with no '=' or with '=' in first position has no key and is
                        // dropped.
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        var key = line.Substring(0, eq).Trim();
                        var value = line.Substring(eq + 1).Trim();
                        var fullKey = section.Length > 0 ? section + "/" + key : key;
                        values[fullKey] = value;
                    }
                }

                string fs;
                // Only "true" in any case or "1" counts as on; any other present value, such as
                // "yes", sets Fullscreen off. The same rule applies to the other boolean entries
                // below except Trainer/Enabled.
                if (values.TryGetValue("Display/Fullscreen", out fs))
                    Fullscreen = string.Equals(fs, "true", StringComparison.OrdinalIgnoreCase) || fs == "1";
                // Runs after the ini read so it can tell whether the ini set Fullscreen: an
                // explicit Display/Fullscreen=0 still wins in Big Picture mode.
                env = Environment.GetEnvironmentVariable("RECOMPLAUNCHER_MODE");
                if (!string.IsNullOrEmpty(env)
                    && string.Equals(env.Trim(), "bigpicture", StringComparison.OrdinalIgnoreCase))
                {
                    IsBigPictureMode = true;
                    /* Big Picture defaults to fullscreen unless the ini says otherwise */
                    if (!values.ContainsKey("Display/Fullscreen"))
                        Fullscreen = true;
                }

                string resolution;
                if (values.TryGetValue("Display/Resolution", out resolution))
                {
                    // Accepts WxH with a lower or upper case x; "1280x720" gives ix = 4, w = 1280
                    // and h = 720. ix > 0 rejects a missing separator or empty width, and sizes
                    // below 640x360 or unparsable parts leave both dimensions unchanged.
                    int ix = resolution.IndexOf('x');
                    if (ix < 0) ix = resolution.IndexOf('X');
                    int w;
                    int h;
                    if (ix > 0
                        && Int32.TryParse(resolution.Substring(0, ix).Trim(),
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out w)
                        && Int32.TryParse(resolution.Substring(ix + 1).Trim(),
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out h)
                        && w >= 640
                        && h >= 360)
                    {
                        Width = w;
                        Height = h;
                    }
                }

                string targetFps;
                int fpsOut;
                if (values.TryGetValue("Display/TargetFPS", out targetFps)
                    && Int32.TryParse(targetFps,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out fpsOut))
                {
                    // Zero or negative becomes -1, which Unity's Application.targetFrameRate
                    // treats as the platform default; TargetFPS=0 gives -1 while 144 stays 144.
                    TargetFps = fpsOut <= 0 ? -1 : fpsOut;
                }

                string vsync;
                int vsyncOut;
                if (values.TryGetValue("Display/VSync", out vsync)
                    && Int32.TryParse(vsync,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out vsyncOut))
                {
                    // VSync is reduced to on or off: VSync=2 gives 1, and 0 or a negative number
                    // gives 0.
                    VSyncCount = vsyncOut > 0 ? 1 : 0;
                }

                string vib;
                if (values.TryGetValue("Input/Vibration", out vib))
                    VibrationEnabled = string.Equals(vib, "true", StringComparison.OrdinalIgnoreCase) || vib == "1";

                string prompts;
                // An empty value leaves PromptMode as it was; a non-empty value that matches no
                // alias, such as "steam", sets Auto.
                if (values.TryGetValue("Input/Prompts", out prompts) && !string.IsNullOrEmpty(prompts))
                {
                    string pm = prompts.Trim().ToLowerInvariant();
                    if (pm == "kbm" || pm == "keyboard" || pm == "mouse")
                        PromptMode = PromptModeSetting.KeyboardMouse;
                    else if (pm == "xbox" || pm == "xinput") PromptMode = PromptModeSetting.Xbox;
                    else if (pm == "ps" || pm == "ps4" || pm == "ps5" || pm == "playstation" || pm == "dualshock"
                             || pm == "dualsense")
                        PromptMode = PromptModeSetting.PlayStation;
                    else if (pm == "switch" || pm == "nintendo" || pm == "nx")
                        PromptMode = PromptModeSetting.Switch;
                    else PromptMode = PromptModeSetting.Auto;
                }

                string swap;
                if (values.TryGetValue("Input/SwapConfirmCancel", out swap))
                    SwapConfirmCancel = string.Equals(swap, "true", StringComparison.OrdinalIgnoreCase) || swap == "1";

                string tr;
                // Inverted test: Enabled stays true for any value except "false" in any case or
                // "0", so "no" still leaves the trainer on.
                if (values.TryGetValue("Trainer/Enabled", out tr))
                    TrainerEnabled = !string.Equals(tr, "false", StringComparison.OrdinalIgnoreCase) && tr != "0";
                string god;
                if (values.TryGetValue("Trainer/GodMode", out god))
                    StartWithGodMode = string.Equals(god, "true", StringComparison.OrdinalIgnoreCase) || god == "1";
                string inf;
                if (values.TryGetValue("Trainer/InfiniteSkills", out inf))
                    StartWithInfiniteSkills = string.Equals(inf, "true", StringComparison.OrdinalIgnoreCase) || inf == "1";
                string gun;
                if (values.TryGetValue("Trainer/UnlockAllWeapons", out gun))
                    StartWithAllWeapons = string.Equals(gun, "true", StringComparison.OrdinalIgnoreCase) || gun == "1";

                // Each call passes the current array as fallback, so a missing or wholly
                // unrecognised entry keeps the built-in default.
                AttackKeys = ParseKeyList(values, "Key/Attack", AttackKeys);
                Skill1Keys = ParseKeyList(values, "Key/Skill1", Skill1Keys);
                Skill2Keys = ParseKeyList(values, "Key/Skill2", Skill2Keys);
                Skill3Keys = ParseKeyList(values, "Key/Skill3", Skill3Keys);
                Skill4Keys = ParseKeyList(values, "Key/Skill4", Skill4Keys);
                DashKeys = ParseKeyList(values, "Key/Dash", DashKeys);
                Weapon1Keys = ParseKeyList(values, "Key/Weapon1", Weapon1Keys);
                Weapon2Keys = ParseKeyList(values, "Key/Weapon2", Weapon2Keys);
            }
            catch (Exception e)
            {
                // Any exception, such as a read error on the file, is logged as a warning and
                // swallowed, so Load itself does not throw.
                RecompLog.Warn("Failed to parse settings.ini: " + e.Message);
            }
        }

        /// <summary>
        /// Splits the raw value on '|' or ',' and trims each token, so "J | Mouse0,,K" becomes [J,
        /// Mouse0, K]. Empty tokens and tokens that map to KeyCode.None are dropped; if nothing
        /// remains, the fallback array is returned rather than an empty one.
        /// </summary>
        private static KeyCode[] ParseKeyList(Dictionary<string, string> values, string keyName, KeyCode[] fallback)
        {
            string raw;
            if (!values.TryGetValue(keyName, out raw) || string.IsNullOrEmpty(raw)) return fallback;

            var parts = raw.Split(new char[] { '|', ',' });
            var list = new List<KeyCode>();
            for (int i = 0; i < parts.Length; i++)
            {
                var tok = parts[i].Trim();
                if (tok.Length == 0) continue;
                var kc = ParseSingleKeyToken(tok);
                if (kc != KeyCode.None) list.Add(kc);
            }
            if (list.Count <= 0) return fallback;
            return list.ToArray();
        }

        /// <summary>
        /// Tries three steps in order: a single digit maps to a top-row Alpha key, a fixed set of
        /// lower-cased aliases maps to mouse buttons and common keys, and anything else is matched
        /// against KeyCode names ignoring case. A token that fits none of these returns
        /// KeyCode.None, which ParseKeyList discards.
        /// </summary>
        private static KeyCode ParseSingleKeyToken(string tok)
        {
            // Handled before Enum.Parse, which would read a digit string as a numeric enum value;
            // "3" gives Alpha0 + 3 = Alpha3.
            if (tok.Length == 1 && tok[0] >= '0' && tok[0] <= '9')
                return (KeyCode)((int)KeyCode.Alpha0 + (tok[0] - '0'));

            var lower = tok.ToLowerInvariant();
            switch (lower)
            {
                case "mouse left":
                case "mouseleft":
                case "lmb":
                    return KeyCode.Mouse0;
                case "mouseright":
                case "rmb":
                case "mouse right":
                    return KeyCode.Mouse1;
                case "mmb":
                case "mousemiddle":
                case "mouse middle":
                    return KeyCode.Mouse2;
                // These aliases number mouse buttons from 1 but KeyCode counts from 0, so "mouse
                // 4" is Mouse3 and "mouse 5" is Mouse4.
                case "mouse 4":
                    return KeyCode.Mouse3;
                case "mouse 5":
                    return KeyCode.Mouse4;
                case "enter":
                    return KeyCode.Return;
                // Generic modifier names map to the left-hand key only.
                case "shift":
                    return KeyCode.LeftShift;
                case "control":
                case "ctrl":
                    return KeyCode.LeftControl;
                case "alt":
                    return KeyCode.LeftAlt;
                case "up":
                    return KeyCode.UpArrow;
                case "down":
                    return KeyCode.DownArrow;
                case "left":
                    return KeyCode.LeftArrow;
                case "right":
                    return KeyCode.RightArrow;
                default:
                    try
                    {
                        // Uses the original token with ignoreCase, so "space", "Space" and
                        // "LEFTSHIFT" all resolve; a name with an inner space such as "left shift"
                        // matches no member and falls through to None.
                        return (KeyCode)Enum.Parse(typeof(KeyCode), tok, true);
                    }
                    catch
                    {
                        return KeyCode.None;
                    }
            }
        }
    }
}
