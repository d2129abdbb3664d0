using System;
using HotelTogether.Audio;
using HotelTogether.Core;
using HotelTogether.Networking;
using HotelTogether.Shift;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HotelTogether.UI
{
    // Owns the UI canvas and decides which screen is showing. Screens are plain
    // classes instead of one MonoBehaviour each: everything here is built at runtime
    // as uGUI objects, so a folder of small builder classes holds things together.
    //
    // Priority order for what is on top (higher wins):
    //   message/prompt dialog  >  pause / settings / credits  >  phase screen / hud
    // The message dialog is special - it exists precisely to announce a fatal reason,
    // so nothing should be able to bury it.
    public class UIRoot : MonoBehaviour
    {
        public static UIRoot Instance { get; private set; }

        public MainMenuScreen MainMenu { get; private set; }
        public LobbyScreen Lobby { get; private set; }
        public HudScreen Hud { get; private set; }
        public PauseScreen Pause { get; private set; }
        public SettingsScreen Settings { get; private set; }
        public ResultsScreen Results { get; private set; }
        public UpgradeScreen Upgrades { get; private set; }
        public CreditsScreen Credits { get; private set; }
        public MessageDialog Message { get; private set; }

        private Canvas _canvas;
        private UIScreen _currentBase;
        private bool _pauseOpen;
        private bool _settingsOpen;
        private bool _creditsOpen;
        private bool _messageOpen;
        private SessionState _lastSessionState;
        private ShiftPhase _lastPhase;

        private void Awake()
        {
            // Never build UI on the dedicated host: it has no display and no GraphicRaycaster
            // or canvas renderer to drive. Every screen assumes a local player exists.
            if (GameRuntime.IsDedicatedServer)
            {
                enabled = false;
                gameObject.SetActive(false);
                return;
            }
            // Instance stays null on a dedicated server, so callers must null-check it.
            Instance = this;
            // Settings are loaded here, before Start builds any screen. QuitGame saves them.
            GameSettings.Load();
        }

        private void OnDestroy()
        {
            // A stale object cleaning up after a newer UIRoot has started must not
            // clear the replacement's reference.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Start()
        {
            if (GameRuntime.IsDedicatedServer)
            {
                return;
            }
            UIFactory.EnsureEventSystem();
            // One screen canvas holds every screen.
            _canvas = UIFactory.CreateScreenCanvas("HotelTogetherUI", 100, transform);

            Hud = new HudScreen();
            MainMenu = new MainMenuScreen();
            Lobby = new LobbyScreen();
            Results = new ResultsScreen();
            Upgrades = new UpgradeScreen();
            Pause = new PauseScreen();
            Settings = new SettingsScreen();
            Credits = new CreditsScreen();
            Message = new MessageDialog();

            // Message is built last, matching the priority order above. Later uGUI siblings draw
            // over earlier ones.
            Hud.Build(_canvas.transform);
            MainMenu.Build(_canvas.transform);
            Lobby.Build(_canvas.transform);
            Results.Build(_canvas.transform);
            Upgrades.Build(_canvas.transform);
            Pause.Build(_canvas.transform);
            Settings.Build(_canvas.transform);
            Credits.Build(_canvas.transform);
            Message.Build(_canvas.transform);

            // Setting _currentBase here means the first Update finds MainMenu already current and
            // does not show it again.
            ShowBase(MainMenu);
            AudioManager.Instance?.SetMenuMusic();
        }

        private void Update()
        {
            if (GameRuntime.IsDedicatedServer)
            {
                return;
            }
            // Order matters. Escape and session changes are handled first, so the base screen is
            // picked from this frame's state. The input gate then sees a pause opened this same
            // frame, and Tick reaches a newly shown screen on its first frame.
            HandleEscape();
            WatchSession();
            UpdateBaseScreen();
            UpdateInputGate();
            // Only the base screen, pause and settings are ticked. Credits and the message dialog
            // get no Tick here.
            _currentBase?.Tick();
            if (_pauseOpen)
            {
                Pause.Tick();
            }
            if (_settingsOpen)
            {
                Settings.Tick();
            }
        }

        // Surfaces LastMessage as a dialog when a session drops back to offline,
        // so a rejection or disconnect is never silent.
        private void WatchSession()
        {
            SessionManager session = SessionManager.Instance;
            if (session == null)
            {
                return;
            }
            SessionState state = session.State;
            if (state == _lastSessionState)
            {
                return;
            }
            // Any move from a non-offline state to Offline counts, whether it is a rejection, a
            // disconnect or a normal leave.
            bool droppedOffline = _lastSessionState != SessionState.Offline && state == SessionState.Offline;
            _lastSessionState = state;
            // Any drop closes the pause menu and brings back the menu music, as a leave does; the
            // next session's phase then raises its own banner and music cue.
            if (droppedOffline)
            {
                ClosePause();
                AudioManager.Instance?.SetMenuMusic();
                _lastPhase = ShiftPhase.Lobby;
            }

            // A drop with an empty LastMessage stays silent.
            if (droppedOffline && !string.IsNullOrEmpty(session.LastMessage))
            {
                ShowMessage("Session ended", session.LastMessage, "Back to menu");
            }
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // Alt-tabbing must never leave the player hunting a lost cursor.
            if (hasFocus)
            {
                InputGate.ApplyCursor();
            }
        }

        private void HandleEscape()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || !keyboard.escapeKey.wasPressedThisFrame)
            {
                return;
            }
            // Escape unwinds from the top: message, then credits, then settings, then pause.
            if (_messageOpen)
            {
                // An open message owns Escape. Do not also toggle the pause menu
                // from the same keypress; leaving the message is explicit.
                return;
            }
            if (_creditsOpen)
            {
                CloseCredits();
                return;
            }
            if (_settingsOpen)
            {
                CloseSettings();
                return;
            }
            SessionManager session = SessionManager.Instance;
            // On the main menu Escape only closes credits or settings; there is no pause to open.
            if (session == null || session.State == SessionState.Offline)
            {
                return;
            }
            if (_pauseOpen)
            {
                ClosePause();
            }
            else
            {
                OpenPause();
            }
        }

        private void UpdateBaseScreen()
        {
            SessionManager session = SessionManager.Instance;
            SessionState state = session != null ? session.State : SessionState.Offline;

            UIScreen target;
            if (state == SessionState.Offline)
            {
                target = MainMenu;
            }
            else if (state == SessionState.Connecting)
            {
                // Keep the menu up while connecting; the hud says nothing useful yet.
                target = MainMenu;
            }
            else
            {
                ShiftManager shift = ShiftManager.Instance;
                // Until the ShiftManager is spawned, a live session is treated as sitting in the
                // lobby, so the lobby screen shows rather than the hud.
                ShiftPhase phase = shift != null && shift.IsSpawned ? shift.Phase.Value : ShiftPhase.Lobby;
            // Phases are only compared while connected; a drop to offline sets _lastPhase back
            // to Lobby in WatchSession.
            if (phase != _lastPhase)
            {
                // This runs before _lastPhase is overwritten so the handler still receives the old
                // phase.
                OnPhaseChanged(_lastPhase, phase);
                _lastPhase = phase;
            }
                switch (phase)
                {
                    case ShiftPhase.Lobby:
                        target = Lobby;
                        break;
                    case ShiftPhase.Results:
                        target = Results;
                        break;
                    case ShiftPhase.Upgrades:
                        target = Upgrades;
                        break;
                    default:
                        target = Hud;
                        break;
                }
            }

            // Screens are hidden and shown only when the target changes, not every frame.
            if (!ReferenceEquals(target, _currentBase))
            {
                ShowBase(target);
            }
        }

        // Shift-length cues: these are the moments worth announcing, and doing it
        // here keeps the hud generic instead of teaching it about game phases.
        private void OnPhaseChanged(ShiftPhase previous, ShiftPhase current)
        {
            AudioManager audio = AudioManager.Instance;
            switch (current)
            {
                case ShiftPhase.PreShift:
                    AudioManager.Play(SoundId.ShiftStart, 0.8f);
                    // The shift music flag is false at PreShift and true at Peak. Open and Closing
                    // leave the music as it is.
                    audio?.SetShiftMusic(false);
                    // This fallback text is used when the ShiftManager is missing.
                    string day = ShiftManager.Instance != null ? ShiftCampaign.DescribeDay(ShiftManager.Instance.CurrentDay.Value) : "Grab supplies before the doors open";
                    Hud.ShowBanner("SHIFT STARTING", day, UIStyle.Accent, 3.5f);
                    break;
                case ShiftPhase.Open:
                    Hud.ShowBanner("HOTEL IS OPEN", "Guests are arriving", UIStyle.Positive, 3.5f);
                    break;
                case ShiftPhase.Peak:
                    audio?.SetShiftMusic(true);
                    Hud.ShowBanner("PEAK HOURS", "It is about to get busy", UIStyle.AccentWarm, 3.5f);
                    break;
                case ShiftPhase.Closing:
                    Hud.ShowBanner("LAST GUESTS", "No new arrivals - finish up", UIStyle.Accent, 3.5f);
                    break;
                case ShiftPhase.Results:
                    // The end-of-shift sound plays before the music switches back.
                    AudioManager.Play(SoundId.ShiftEnd, 0.8f);
                    if (audio != null)
                    {
                        // Back to the quieter track between shifts.
                        audio.SetMenuMusic();
                    }
                    break;
                case ShiftPhase.Lobby:
                    audio?.SetMenuMusic();
                    break;
            }
        }

        private void ShowBase(UIScreen screen)
        {
            // _currentBase is null on the first call from Start.
            _currentBase?.Hide();
            _currentBase = screen;
            _currentBase?.Show();
        }

        private void UpdateInputGate()
        {
            // Gameplay input is blocked on every base screen except the hud, including lobby,
            // results and upgrades.
            bool gameplayUiOpen = _currentBase != Hud || _pauseOpen || _settingsOpen || _creditsOpen || _messageOpen;
            InputGate.Blocked = gameplayUiOpen;
        }

        public void OpenPause()
        {
            _pauseOpen = true;
            Pause.Show();
        }

        public void ClosePause()
        {
            _pauseOpen = false;
            Pause.Hide();
        }

        public void OpenSettings()
        {
            _settingsOpen = true;
            Settings.Show();
        }

        public void CloseSettings()
        {
            _settingsOpen = false;
            Settings.Hide();
            // Closing settings or credits plays the back sound, including when Escape closes them.
            // Closing pause plays nothing.
            AudioManager.Play(SoundId.UiBack, 0.5f);
        }

        public bool IsPauseOpen => _pauseOpen;

        public void OpenCredits()
        {
            _creditsOpen = true;
            Credits.Show();
        }

        public void CloseCredits()
        {
            _creditsOpen = false;
            Credits.Hide();
            AudioManager.Play(SoundId.UiBack, 0.5f);
        }

        public void ShowMessage(string title, string body, string primaryLabel = "OK",
            Action primaryAction = null, string secondaryLabel = null, Action secondaryAction = null)
        {
            // Message is null until Start has run, so calls made from another object's Awake land
            // here.
            if (Message == null)
            {
                // Nothing to show it on yet, so the log has to carry it instead of
                // silently eating it.
                GameLog.Warn($"[UI] Message before the UI existed: {title} - {body}");
                return;
            }
            Message.Configure(title, body, primaryLabel, primaryAction, secondaryLabel, secondaryAction);
            // There is a single dialog, so a later call reuses it instead of stacking a second
            // one.
            _messageOpen = true;
            Message.Show();
        }

        public void CloseMessage()
        {
            _messageOpen = false;
            Message.Hide();
        }

        public bool IsMessageOpen => _messageOpen;

        public void LeaveSession()
        {
            // Pause is closed first so the pause flag is not left set once the session goes
            // offline.
            ClosePause();
            if (GameSessionFlow.Instance != null)
            {
                GameSessionFlow.Instance.LeaveSession();
            }
            else
            {
                SessionManager.Instance?.Leave(null, NetworkErrorCode.None);
            }
            AudioManager.Instance?.SetMenuMusic();
        }

        public void QuitGame()
        {
            // The session is left before settings are saved and the application exits.
            SessionManager.Instance?.Leave(null, NetworkErrorCode.None);
            GameSettings.Save();
            Application.Quit();
        }
    }
}
