// Stand-in for Unity's player: loads a game build folder's managed assemblies, builds the first
// scene's objects as the game's scene would, and runs frames on the engine stand-in from commands
// read on standard input, printing the game's pressed indices and the prompt images it shows.
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using UnityEngine;
using UnityEngine.UI;

namespace UnityPlayer
{
    internal static class Program
    {
        private static readonly Dictionary<string, ushort> PadButtons = new Dictionary<string, ushort>
        {
            { "A", 0x1000 }, { "B", 0x2000 }, { "X", 0x4000 }, { "Y", 0x8000 }, { "LB", 0x0100 },
            { "RB", 0x0200 }, { "START", 0x0010 }, { "BACK", 0x0020 }, { "UP", 0x0001 },
            { "DOWN", 0x0002 }, { "LEFT", 0x0004 }, { "RIGHT", 0x0008 },
        };

        private static readonly List<(Image Image, string Shown)> Images = new List<(Image, string)>();
        private static Assembly s_Game = null!;
        private static Component? s_InputManager;
        private static string s_LastPressed = string.Empty;
        private static int s_Frame;
        private static bool s_ClickHeld;

        [DllImport("xinput1_4.dll")]
        private static extern void XInputStandInSetState(uint slot, int connected, ushort buttons,
            byte leftTrigger, byte rightTrigger, short thumbLX, short thumbLY, short thumbRX, short thumbRY);

        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: UnityPlayer BUILD_FOLDER");
                return 2;
            }
            string managed = Path.Combine(args[0], "LannovikPlayer_Data", "Managed");
            // The engine assemblies are the player's own; the game's other references (the
            // runtime, the bloom, the console API) are found beside it in Managed/.
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                string path = Path.Combine(managed, name.Name + ".dll");
                return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
            };
            // The device and system libraries (xinput1_4, kernel32) belong to the machine, not
            // the game, so the game's imports from Managed/ find the player's copies, as they
            // would find Windows' own.
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) =>
            {
                string path = Path.Combine(AppContext.BaseDirectory, name + ".so");
                return File.Exists(path) ? NativeLibrary.Load(path) : IntPtr.Zero;
            };
            // SyleNia.Runtime comes in through the patched game's reference to it, so an unpatched
            // build runs too.
            Assembly Load(string name) => AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(managed, name + ".dll"));
            s_Game = Load("Assembly-CSharp");
            Assembly glow = Load("MKGlowSystem");

            StandInHost.LoadScene("TitlePS4", () =>
            {
                new GameObject("Bootstrapper").AddComponent(GameType("Bootstrapper"));
                new GameObject("GameSystem").AddComponent(GameType("GameSystem"));
                s_InputManager = new GameObject("InputManager").AddComponent(GameType("InputManager"));
                // TitleUI finds its panel on its own object when it wakes, so the panel comes first.
                GameObject title = new GameObject("TitleUI");
                title.AddComponent(GameType("TitlePanelPS4"));
                title.AddComponent(GameType("TitleUI"));
                new GameObject("Main Camera").AddComponent(glow.GetType("MKGlowSystem.MKGlow", true)!);
            });

            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                try
                {
                    Run(words, line);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("player: cannot run '" + line + "': " + e.Message);
                }
            }
            // The end of input quits too. The patched game ends the process itself here.
            Application.Quit();
            return 0;
        }

        private static void Run(string[] words, string line)
        {
            switch (words[0])
            {
                case "scene":
                    StandInHost.LoadScene(words[1]);
                    break;
                case "key":
                case "release":
                    StandInHost.SetKey(Enum.Parse<KeyCode>(words[1], true), words[0] == "key");
                    break;
                case "mouse":
                    StandInHost.SetMousePosition(new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture),
                        float.Parse(words[2], CultureInfo.InvariantCulture), 0f));
                    break;
                case "click":
                    StandInHost.SetKey(KeyCode.Mouse0, true);
                    s_ClickHeld = true;
                    break;
                case "pad":
                    Pad(uint.Parse(words[1]), words.Skip(2).ToArray());
                    break;
                case "joystick":
                    string names = line.Trim().Substring("joystick".Length).Trim();
                    StandInHost.SetJoystickNames(names.Length == 0 ? new string[0] : names.Split('|'));
                    break;
                case "game":
                    SetGameState(words[1]);
                    break;
                case "image":
                    AddImage(words[1], words[2], words.Length > 3 ? words[3] : null);
                    break;
                case "focus":
                    StandInHost.SetFocus(words[1] == "on");
                    break;
                case "frame":
                    int count = words.Length > 1 ? int.Parse(words[1]) : 1;
                    for (int i = 0; i < count; i++) Frame();
                    break;
                default:
                    throw new ArgumentException("unknown command");
            }
        }

        private static Type GameType(string name)
        {
            return s_Game.GetType("Elen." + name, true)!;
        }

        private static void Frame()
        {
            StandInHost.RunFrame();
            s_Frame++;
            // A click holds the button for one frame only.
            if (s_ClickHeld)
            {
                StandInHost.SetKey(KeyCode.Mouse0, false);
                s_ClickHeld = false;
            }

            if (s_InputManager != null)
            {
                bool[] pressed = (bool[])s_InputManager.GetType().GetField("m_curr_pressed")!.GetValue(s_InputManager)!;
                string set = string.Concat(Enumerable.Range(0, pressed.Length).Where(i => pressed[i]).Select(i => " " + i));
                if (set != s_LastPressed)
                {
                    Console.WriteLine("frame " + s_Frame + " pressed:" + set);
                    s_LastPressed = set;
                }
            }

            Images.RemoveAll(entry => entry.Image == null);
            for (int i = 0; i < Images.Count; i++)
            {
                Sprite shownSprite = Images[i].Image.overrideSprite;
                string shown = shownSprite != null ? shownSprite.name : "(none)";
                if (shown != Images[i].Shown)
                {
                    Console.WriteLine("image " + Images[i].Image.name + " -> " + shown);
                    Images[i] = (Images[i].Image, shown);
                }
            }
        }

        /// <summary>
        /// Replaces the slot's whole state: the named buttons held, triggers full, the left stick
        /// pushed all the way.
        /// </summary>
        private static void Pad(uint slot, string[] buttons)
        {
            bool connected = !(buttons.Length == 1 && buttons[0] == "off");
            ushort bits = 0;
            byte leftTrigger = 0, rightTrigger = 0;
            short thumbX = 0, thumbY = 0;
            foreach (string button in connected ? buttons : new string[0])
            {
                switch (button)
                {
                    case "LT": leftTrigger = 255; break;
                    case "RT": rightTrigger = 255; break;
                    case "STICK_LEFT": thumbX = short.MinValue; break;
                    case "STICK_RIGHT": thumbX = short.MaxValue; break;
                    case "STICK_UP": thumbY = short.MaxValue; break;
                    case "STICK_DOWN": thumbY = short.MinValue; break;
                    default: bits |= PadButtons[button]; break;
                }
            }
            XInputStandInSetState(slot, connected ? 1 : 0, bits, leftTrigger, rightTrigger, thumbX, thumbY, 0, 0);
        }

        /// <summary>
        /// Puts the game stand-in's GameSystem into the state behind each input context.
        /// </summary>
        private static void SetGameState(string state)
        {
            if (!new[] { "menu", "play", "pause", "event", "dialog" }.Contains(state))
            {
                throw new ArgumentException("unknown game state");
            }
            object system = GameType("GameSystem").GetMethod("Get")!.Invoke(null, null)!;
            object eventScene = Get(system, "EventScene");
            GameObject dialog = (GameObject)Get(Get(system, "GUI"), "Event");
            bool inEvent = state == "event" || state == "dialog";
            system.GetType().GetProperty("Ready")!.SetValue(system, state != "menu");
            if (state == "menu") return;
            system.GetType().GetProperty("Pause")!.SetValue(system, state == "pause");
            if (state == "pause") return;
            eventScene.GetType().GetField("m_Actived")!.SetValue(eventScene, inEvent);
            dialog.SetActive(state == "dialog");
        }

        private static object Get(object target, string property)
        {
            return target.GetType().GetProperty(property)!.GetValue(target)!;
        }

        /// <summary>
        /// A UI Image named NAME showing a sprite named SPRITE, under the active object named
        /// PARENT (made if there is none).
        /// </summary>
        private static void AddImage(string name, string spriteName, string? parentName)
        {
            GameObject go = new GameObject(name);
            Image image = go.AddComponent<Image>();
            image.sprite = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 100f);
            image.sprite.name = spriteName;
            if (parentName != null)
            {
                Transform? parent = UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == parentName);
                go.transform.SetParent(parent ?? new GameObject(parentName).transform);
            }
            Images.Add((image, spriteName));
        }
    }
}
