// Stand-in for the game's own code (Assembly-CSharp): only the types and members that the patcher
// looks up and that the player drives, with bodies that call them as the console game would.
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.PS4;

namespace Elen
{
    public class Bootstrapper : MonoBehaviour
    {
        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
        }

        private void OnApplicationQuit()
        {
            // The pad's motors keep their last speed after the game is gone, so they are stopped.
            PS4Input.PadSetVibration(GameSystem.Get() != null ? GameSystem.Get().DualShockPlayerID : 0, 0, 0);
        }
    }

    public class GameSystem : MonoBehaviour
    {
        private static GameSystem s_Instance;

        public static GameSystem Get()
        {
            return s_Instance;
        }

        // The player sets these by reflection to put the game into each input context.
        public bool Ready { get; set; }
        public bool Pause { get; set; }
        public EventSceneSystem EventScene { get; private set; }
        public uGUISystem GUI { get; private set; }
        public int DualShockPlayerID { get; set; }

        private void Awake()
        {
            s_Instance = this;
            DontDestroyOnLoad(gameObject);
            EventScene = new EventSceneSystem();
            GUI = new uGUISystem { Event = new GameObject("Event") };
            GUI.Event.SetActive(false);
            // The dialog belongs to the game system, so it outlives scene loads as the system does.
            DontDestroyOnLoad(GUI.Event);
        }

        private void Start()
        {
            StartCoroutine(TrophyValidate());
        }

        private void Update()
        {
            // The console's system UI over the game pauses it, as the platform asks of a game.
            if (Utility.isSystemUiOverlaid)
            {
                Pause = true;
            }
        }

        // Awarded missions whose trophies the console has not confirmed yet. No trophy service
        // answers here, so one stays pending for good and only the patch lets the game go on.
        public int GetAwardedMissionCount()
        {
            return 1;
        }

        private IEnumerator TrophyValidate()
        {
            // Asked of the singleton: the compiler emits a callvirt for that, the form the patcher
            // rewrites, where a call on `this` inside an iterator would be a plain call.
            while (Get().GetAwardedMissionCount() > 0)
            {
                yield return null;
            }
            Ready = true;
        }
    }

    public class EventSceneSystem
    {
        public bool m_Actived;

        public bool IsActived()
        {
            return m_Actived;
        }
    }

    public class uGUISystem
    {
        // The event dialog; active while it is shown.
        public GameObject Event { get; set; }
    }

    public class InputManager : MonoBehaviour
    {
        // The console buttons the game reads and the pressed indices they fill: Cross, Circle,
        // Square, Triangle, L1, R1 and Options.
        private static readonly KeyCode[] PadButtons =
        {
            KeyCode.JoystickButton0, KeyCode.JoystickButton1, KeyCode.JoystickButton2, KeyCode.JoystickButton3,
            KeyCode.JoystickButton4, KeyCode.JoystickButton5, KeyCode.JoystickButton7,
        };
        private static readonly int[] PadIndices = { 2, 3, 4, 5, 6, 7, 10 };

        public bool[] m_curr_pressed = new bool[23];
        public bool[] m_prev_pressed = new bool[23];

        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
        }

        private void Update()
        {
            Array.Copy(m_curr_pressed, m_prev_pressed, m_curr_pressed.Length);
            Array.Clear(m_curr_pressed, 0, m_curr_pressed.Length);
            GameSystem system = GameSystem.Get();
            if (system == null || !PS4Input.PadIsConnected(system.DualShockPlayerID))
            {
                return;
            }
            // An event scene plays on its own; only its dialog takes the pad.
            if (system.EventScene.IsActived() && !(system.GUI.Event != null && system.GUI.Event.activeSelf))
            {
                return;
            }
            for (int i = 0; i < PadButtons.Length; i++)
            {
                m_curr_pressed[PadIndices[i]] = Input.GetKey(PadButtons[i]);
            }
            // Submit and Cancel follow Cross and Circle, as the console's convention has it.
            m_curr_pressed[0] = m_curr_pressed[2];
            m_curr_pressed[1] = m_curr_pressed[3];
        }
    }

    public class TitleUI : MonoBehaviour
    {
        private TitlePanelPS4 m_Panel;
        private int m_LastPad = -1;

        private void Start()
        {
            // The panel sits on the title's own object. It is looked up in Start, not Awake, since
            // Awake may run before the panel is added to the object.
            m_Panel = gameObject.GetComponent<TitlePanelPS4>();
        }

        private void Update()
        {
            // The pad is assigned when start is first pressed, not again for every frame it is held.
            int pad = IsPadStart();
            if (pad >= 0 && m_LastPad < 0)
            {
                m_Panel.OnAssignJoystick();
            }
            m_LastPad = pad;
        }

        // The first connected pad whose Cross or Options is held, or -1.
        private int IsPadStart()
        {
            for (int id = 0; id < 4; id++)
            {
                if (PS4Input.PadIsConnected(id) && (Input.GetKey(KeyCode.JoystickButton0) || Input.GetKey(KeyCode.JoystickButton7)))
                {
                    return id;
                }
            }
            return -1;
        }
    }

    public class TitlePanelPS4 : MonoBehaviour
    {
        public void OnAssignJoystick()
        {
            // The player's pad is the first one the console reports connected.
            for (int id = 0; id < 4; id++)
            {
                if (PS4Input.PadIsConnected(id))
                {
                    GameSystem.Get().DualShockPlayerID = id;
                    break;
                }
            }
            InputWrapper.Get().Init();
        }
    }

    public class InputWrapper
    {
        private static readonly InputWrapper s_Instance = new InputWrapper();

        public static InputWrapper Get()
        {
            return s_Instance;
        }

        public void Init()
        {
            Debug.Log("InputWrapper.Init: player pad " + GameSystem.Get().DualShockPlayerID);
        }
    }
}
