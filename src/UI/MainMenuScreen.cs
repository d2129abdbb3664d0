/*
 * Builds the main menu in code once, then keeps it in step with the session and sign-in state
 * every frame. OnBuild lays out the account fields, the log-in/register pair, the create and join
 * controls and the footer buttons, and keeps references to the ones that Tick, the handlers and
 * the helpers later read or change. Login and registration run as fire-and-forget async handlers.
 * They share the _authBusy flag with Tick, which disables input while either they or the session
 * flow are busy. Create and join first save the display name and must pass EnsureSignedInHint
 * before handing off to GameSessionFlow.
 */
using System.Threading.Tasks;
using HotelTogether.Audio;
using HotelTogether.Backend;
using HotelTogether.Config;
using HotelTogether.Core;
using HotelTogether.Networking;
using UnityEngine;
using UnityEngine.UI;

namespace HotelTogether.UI
{
    // The first thing a player sees: big Create / Join buttons, a name
    // field, the join-code entry and a status line. Pure UnityEngine.UI —
    // built in code at runtime (see UIFactory, UIRoot and UIStyle).
    public class MainMenuScreen : UIScreen
    {
        /// <summary>
        /// Display name that SaveName writes to GameSettings before each sign-in, registration,
        /// create or join; also sent as the display name on registration.
        /// </summary>
        private InputField _nameField;
        private InputField _userField;
        private InputField _emailField;
        private InputField _passwordField;
        private InputField _joinCodeField;
        private Text _statusText;
        private Text _environmentText;
        private Text _accountLabel;
        private Button _createButton;
        private Button _joinButton;
        private Button _loginButton;
        private Button _registerButton;
        private Button _cancelButton;
        private Button _modeToggleButton;
        private Button _devHostButton;
        private Text _modeToggleLabel;

        /// <summary>
        /// False shows the log-in button, true shows the register button and email field; flipped
        /// by ToggleMode and reset to false after a successful registration.
        /// </summary>
        private bool _registerMode;
        /// <summary>
        /// Set while a login or registration request is awaited; it blocks a second request and
        /// makes Tick treat the screen as busy.
        /// </summary>
        private bool _authBusy;
        /// <summary>
        /// Last flow or session status that Tick wrote into the status line, or null when none is
        /// shown; lets Tick write only when the status changes.
        /// </summary>
        private string _shownStatus;

        protected override void OnBuild()
        {
            RectTransform background = UIFactory.CreatePanel(Root, "Background", UIStyle.Background);
            UIFactory.Stretch(background);

            // Brand bar at the very top + big neon logo.
            RectTransform brandBar = UIFactory.CreatePanel(background, "BrandBar", UIStyle.Accent);
            UIFactory.Place(brandBar, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -70f), new Vector2(520f, 10f));

            Text title = UIFactory.CreateText(background, "Title", "HOTEL TOGETHER", 64, TextAnchor.MiddleCenter, UIStyle.AccentWarm);
            UIFactory.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -118f), new Vector2(1200f, 80f));

            Text subtitle = UIFactory.CreateText(background, "Subtitle", "co-op hotel chaos for 1-4 players",
                24, TextAnchor.MiddleCenter, UIStyle.TextMuted);
            UIFactory.Place(subtitle.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -175f), new Vector2(1200f, 36f));

            RectTransform panel = UIFactory.CreatePanel(background, "Panel", UIStyle.Panel);
            UIFactory.Place(panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -20f), new Vector2(640f, 620f));

            // Extra neon border over the default panel colour.
            Outline panelBorder = panel.gameObject.AddComponent<Outline>();
            panelBorder.effectColor = UIStyle.PanelBorder;
            panelBorder.effectDistance = new Vector2(3f, -3f);

            // Running top offset for the stacked controls, lowered after each row by that row's
            // height plus a gap. Traced: header -28, username -64, email -116, password -168, name
            // -220, log-in/register -276, mode toggle -330, account label -374, create -414, join
            // code -478, join button -530. The email row keeps its slot even while it is hidden in
            // log-in mode.
            float y = -28f;

            Text accountHeader = UIFactory.CreateText(panel, "AccountHeader", "ACCOUNT", 20, TextAnchor.MiddleLeft, UIStyle.TextMuted);
            UIFactory.Place(accountHeader.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(40f, y), new Vector2(300f, 24f));
            y -= 36f;

            // Starts with whatever username the authentication service remembers.
            _userField = UIFactory.CreateInputField(panel, "UserField", BackendAuthenticationService.GetRememberedUsername(), UIStyle.PanelSoft, "Username or email");
            PlaceField(_userField, panel, y, "Username or email");
            y -= 52f;

            _emailField = UIFactory.CreateInputField(panel, "EmailField", string.Empty, UIStyle.PanelSoft, "Email (register only)");
            PlaceField(_emailField, panel, y, "Email (register only)");
            y -= 52f;

            _passwordField = UIFactory.CreateInputField(panel, "PasswordField", string.Empty, UIStyle.PanelSoft, "Password");
            _passwordField.contentType = InputField.ContentType.Password;
            PlaceField(_passwordField, panel, y, "Password");
            y -= 52f;

            // Starts with the saved GameSettings name; SaveName writes it back.
            _nameField = UIFactory.CreateInputField(panel, "NameField", GameSettings.PlayerName, UIStyle.PanelSoft, "Display name in lobby");
            PlaceField(_nameField, panel, y, "Display name in lobby");
            y -= 56f;

            // The discard lets the click handler start the async login without awaiting it.
            // OnLogin guards its own re-entry with _authBusy and shows its own failures.
            _loginButton = UIFactory.CreateButton(panel, "LoginButton", "LOG IN", UIStyle.ButtonPrimary, () => { _ = OnLogin(); }, 22);
            UIFactory.Place(_loginButton.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-130f, y), new Vector2(240f, 48f));

            _registerButton = UIFactory.CreateButton(panel, "RegisterButton", "REGISTER", UIStyle.ButtonIdle, () => { _ = OnRegister(); }, 22);
            UIFactory.Place(_registerButton.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(130f, y), new Vector2(240f, 48f));
            y -= 54f;

            _modeToggleButton = UIFactory.CreateButton(panel, "ModeToggle", "Need an account? Register", UIStyle.ButtonIdle, ToggleMode, 18);
            UIFactory.Place(_modeToggleButton.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, y), new Vector2(520f, 36f));
            // Label kept so ApplyModeUi can swap the toggle text without rebuilding the button.
            _modeToggleLabel = _modeToggleButton.GetComponentInChildren<Text>();
            y -= 44f;

            _accountLabel = UIFactory.CreateText(panel, "AccountStatus", "Not signed in", 20, TextAnchor.MiddleCenter, UIStyle.TextMuted);
            UIFactory.Place(_accountLabel.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, y), new Vector2(540f, 28f));
            y -= 40f;

            _createButton = UIFactory.CreateButton(panel, "CreateButton", "CREATE HOTEL", UIStyle.ButtonPrimary, OnCreate, 26);
            UIFactory.Place(_createButton.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, y), new Vector2(540f, 56f));
            y -= 64f;

            _joinCodeField = UIFactory.CreateInputField(panel, "JoinCodeField", string.Empty, UIStyle.PanelSoft, "Friend's join code");
            PlaceField(_joinCodeField, panel, y, "Friend's join code");
            y -= 52f;

            _joinButton = UIFactory.CreateButton(panel, "JoinButton", "JOIN HOTEL", UIStyle.ButtonIdle, OnJoin, 26);
            UIFactory.Place(_joinButton.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, y), new Vector2(540f, 52f));

            // Bottom-of-panel action buttons.
            Button settings = UIFactory.CreateButton(panel, "SettingsButton", "SETTINGS", UIStyle.ButtonIdle,
                () => { UIRoot.Instance?.OpenSettings(); }, 18);
            // The three footer buttons are anchored to the panel's bottom edge, 180 units apart,
            // independent of the running y offset.
            UIFactory.Place(settings.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-180f, 36f), new Vector2(160f, 44f));

            Button credits = UIFactory.CreateButton(panel, "CreditsButton", "CREDITS", UIStyle.ButtonIdle,
                () => { UIRoot.Instance?.OpenCredits(); }, 18);
            UIFactory.Place(credits.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 36f), new Vector2(160f, 44f));

            Button quit = UIFactory.CreateButton(panel, "QuitButton", "QUIT", UIStyle.ButtonDanger,
                () => { UIRoot.Instance?.QuitGame(); }, 18);
            UIFactory.Place(quit.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(180f, 36f), new Vector2(160f, 44f));

            // Parented to the background rather than the panel and hidden at start; Tick shows it
            // only while the flow or an auth request is busy.
            _cancelButton = UIFactory.CreateButton(background, "CancelButton", "CANCEL", UIStyle.ButtonDanger, OnCancel, 22);
            UIFactory.Place(_cancelButton.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 150f), new Vector2(280f, 44f));
            _cancelButton.gameObject.SetActive(false);

            _statusText = UIFactory.CreateText(background, "Status", string.Empty, 24, TextAnchor.MiddleCenter, UIStyle.AccentWarm);
            UIFactory.Place(_statusText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 100f), new Vector2(1300f, 36f));

            // Environment / version block in the corners.
            _environmentText = UIFactory.CreateText(background, "Environment", string.Empty, 20,
                TextAnchor.MiddleLeft, UIStyle.TextMuted);
            UIFactory.Place(_environmentText.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(24f, 18f), new Vector2(1000f, 28f));

            Text version = UIFactory.CreateText(background, "Version", BuildInfo.MenuFooterVersion, 20, TextAnchor.LowerRight, UIStyle.TextMuted);
            UIFactory.Place(version.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-24f, 18f), new Vector2(520f, 28f));

            // The dev host button exists only when development mode is allowed, so Tick
            // null-checks it.
            if (ServiceFactory.DevelopmentModeAllowed)
            {
                _devHostButton = UIFactory.CreateButton(background, "DevHostButton", "DEV: LOCAL HOST", UIStyle.ButtonIdle, () =>
                {
                    GameSessionFlow.Instance?.StartDevelopmentHost();
                }, 18);
                UIFactory.Place(_devHostButton.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(24f, -24f), new Vector2(220f, 40f));
            }

            // Sits above the footer row; its handler only writes an explanatory status.
            Button steamLogin = UIFactory.CreateButton(panel, "SteamButton", "STEAM LOGIN (SOON)", UIStyle.ButtonIdle, OnSteamLogin, 18);
            UIFactory.Place(steamLogin.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 90f), new Vector2(320f, 40f));

            // Runs after every widget exists, so the initial log-in mode hides the email field and
            // register button, and the account label reflects any sign-in already in place.
            ApplyModeUi();
            RefreshAccountLabel();

            // When beta access refuses play, the reason goes to the status line and create and
            // join are turned off. Tick leaves the text in place as long as the flow and session
            // have no status of their own.
            if (!BetaAccess.EnsurePlayable(out string blockReason))
            {
                _statusText.text = blockReason;
                _createButton.interactable = false;
                _joinButton.interactable = false;
            }
        }

        private void OnSteamLogin()
        {
            _statusText.text = "Steam login ships with the Steam build. Use username + password for now.";
        }

        // Stretch the input horizontally inside the panel and add a
        // greyed-out placeholder hint.
        private static void PlaceField(InputField field, RectTransform panel, float y, string placeholder)
        {
            UIFactory.Place(field.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, y), new Vector2(540f, 44f));

            // The placeholder is typed as Graphic; anything other than Text is left unstyled.
            Text phText = field.placeholder as Text;
            if (phText != null)
            {
                phText.text = placeholder;
                // Same hue as muted text at 75% opacity.
                phText.color = new Color(UIStyle.TextMuted.r, UIStyle.TextMuted.g, UIStyle.TextMuted.b, 0.75f);
                phText.fontStyle = FontStyle.Italic;
            }
        }

        /// <summary>
        /// Runs every frame and rebuilds button state and account label from scratch, so any change
        /// made to them elsewhere is overwritten on the next tick; the status text only when the
        /// session flow or session has something new to show.
        /// </summary>
        public override void Tick()
        {
            GameSessionFlow flow = GameSessionFlow.Instance;
            SessionManager session = SessionManager.Instance;
            // Either the session flow or an in-flight login or registration counts as busy.
            bool busy = (flow != null && flow.IsBusy) || _authBusy;

            _createButton.interactable = !busy;
            _joinButton.interactable = !busy;
            _loginButton.interactable = !busy;
            _registerButton.interactable = !busy;
            _joinCodeField.interactable = !busy;
            _nameField.interactable = !busy;
            _userField.interactable = !busy;
            _passwordField.interactable = !busy;
            // Email stays locked in log-in mode even when idle.
            _emailField.interactable = !busy && _registerMode;

            // Compared first so SetActive runs only when the state actually changes, not every
            // frame.
            if (_cancelButton.gameObject.activeSelf != busy)
            {
                _cancelButton.gameObject.SetActive(busy);
            }

            if (_devHostButton != null)
            {
                _devHostButton.interactable = !busy;
            }

            // A non-empty flow status wins over the session's last message. It is written only
            // when it changes, so text written by login, register or the join-code hint stays
            // until the flow or session has something new to show.
            string status = flow != null && !string.IsNullOrEmpty(flow.StatusText)
                ? flow.StatusText
                : (session != null ? session.LastMessage : string.Empty);
            // Once the flow or session has nothing more to show, its last text is cleared once.
            if (string.IsNullOrEmpty(status) ? _shownStatus != null : status != _shownStatus) _statusText.text = status;
            // Example: the flow shows a status, then its status empties and the session message is
            // empty. The line is blanked once and _shownStatus becomes null, so a later login
            // message written directly is not cleared on the following frames.
            _shownStatus = string.IsNullOrEmpty(status) ? null : status;

            if (_environmentText != null)
            {
                EnvironmentConfig env = EnvironmentConfig.Instance;
                // The badge appears only when development mode is allowed and the configured
                // environment is not production; otherwise the text is cleared.
                bool showDevBadge = ServiceFactory.DevelopmentModeAllowed && env != null && !env.IsProduction;
                _environmentText.text = showDevBadge
                    ? $"{env.Environment} | backend={(env.HasBackend ? "configured" : "local")} | guest=off"
                    : string.Empty;
            }

            RefreshAccountLabel();
        }

        private void RefreshAccountLabel()
        {
            // Returns quietly if the label has not been built yet.
            if (_accountLabel == null)
            {
                return;
            }

            IAuthenticationService auth = ServiceFactory.Authentication;
            if (auth != null && auth.IsAuthenticated && auth.Identity != null)
            {
                // Prefers the username and falls back to the display name when it is empty.
                string who = !string.IsNullOrEmpty(auth.Identity.Username) ? auth.Identity.Username : auth.Identity.DisplayName;
                // A guest identity still counts as signed in here and gets the positive colour,
                // but EnsureSignedInHint refuses it for create and join.
                if (auth.Identity.IsGuestIdentity)
                {
                    _accountLabel.text = "Signed in (legacy guest — please use an account)";
                }
                else
                {
                    _accountLabel.text = "Signed in as " + who;
                }

                _accountLabel.color = UIStyle.Positive;
            }
            else
            {
                _accountLabel.text = "Not signed in — log in or register (Steam coming soon)";
                _accountLabel.color = UIStyle.TextMuted;
            }
        }

        private void ToggleMode()
        {
            _registerMode = !_registerMode;
            ApplyModeUi();
        }

        private void ApplyModeUi()
        {
            // Each widget is null-checked, so calling this before OnBuild has made them does
            // nothing harmful.
            if (_emailField != null)
            {
                _emailField.gameObject.SetActive(_registerMode);
            }

            if (_modeToggleLabel != null)
            {
                _modeToggleLabel.text = _registerMode ? "Have an account? Log in" : "Need an account? Register";
            }

            if (_loginButton != null)
            {
                // The log-in and register buttons are never shown together; the mode decides which
                // one the player sees.
                _loginButton.gameObject.SetActive(!_registerMode);
            }

            if (_registerButton != null)
            {
                _registerButton.gameObject.SetActive(_registerMode);
            }
        }

        private async Task OnLogin()
        {
            // A second click while a request is pending returns at once. The flag is set before
            // the first await, so Tick disables the inputs on the next frame.
            if (_authBusy)
            {
                return;
            }

            _authBusy = true;
            _statusText.text = "Signing in...";
            // The display name is saved even if the login then fails.
            SaveName();

            try
            {
                OperationResult result = await ServiceFactory.Authentication.LoginAsync(_userField.text, _passwordField.text);
                // On failure the player-facing message is shown, replaced by the result's Detail
                // when it is non-empty. This text stays up because Tick only overwrites the status
                // line when the flow or session status changes.
                _statusText.text = result.Success ? "Signed in." : result.PlayerMessage;
                if (!result.Success && !string.IsNullOrEmpty(result.Detail))
                {
                    _statusText.text = result.Detail;
                }
            }
            catch (System.Exception exception)
            {
                // The full exception, with stack trace, goes to the log; the player sees only its
                // message.
                GameLog.Error("[Auth] Sign-in failed: " + exception);
                _statusText.text = exception.Message;
            }
            finally
            {
                // Reset in finally so an exception cannot leave the screen locked as busy; the
                // label is then refreshed to show the new sign-in state.
                _authBusy = false;
                RefreshAccountLabel();
            }
        }

        private async Task OnRegister()
        {
            if (_authBusy)
            {
                return;
            }

            _authBusy = true;
            _statusText.text = "Creating account...";
            SaveName();

            try
            {
                // The display-name field is sent as the account's display name alongside username,
                // email and password.
                OperationResult result = await ServiceFactory.Authentication.RegisterAsync(
                    _userField.text,
                    _emailField.text,
                    _passwordField.text,
                    _nameField.text);

                _statusText.text = result.Success ? "Account created — you are signed in." : result.PlayerMessage;
                if (!result.Success && !string.IsNullOrEmpty(result.Detail))
                {
                    _statusText.text = result.Detail;
                }

                // A successful registration switches back to log-in mode, hiding the email field
                // and register button.
                if (result.Success)
                {
                    _registerMode = false;
                    ApplyModeUi();
                }
            }
            catch (System.Exception exception)
            {
                GameLog.Error("[Auth] Registration failed: " + exception);
                _statusText.text = exception.Message;
            }
            finally
            {
                _authBusy = false;
                RefreshAccountLabel();
            }
        }

        private void OnCreate()
        {
            SaveName();
            if (!EnsureSignedInHint())
            {
                return;
            }

            // Passes null; nothing happens if no flow instance exists.
            GameSessionFlow.Instance?.CreateHotel(null);
        }

        private void OnJoin()
        {
            SaveName();
            if (!EnsureSignedInHint())
            {
                return;
            }

            // The code is passed as typed, without trimming; only an empty or whitespace-only
            // entry is rejected here.
            string code = _joinCodeField != null ? _joinCodeField.text : string.Empty;
            if (string.IsNullOrWhiteSpace(code))
            {
                _statusText.text = "Enter the join code your friend gave you.";
                return;
            }

            GameSessionFlow.Instance?.JoinHotel(code);
        }

        /// <summary>
        /// Decides whether create or join may proceed, and writes a hint to the status line when it
        /// refuses. A signed-in non-guest passes and a signed-in guest is refused. Anyone else is
        /// refused when a backend is configured. Without a backend the answer is whether
        /// development mode is allowed, and a refusal there writes no message. Example: not signed
        /// in, no backend, development mode allowed, so the call returns true and OnCreate starts
        /// the hotel.
        /// </summary>
        private bool EnsureSignedInHint()
        {
            IAuthenticationService auth = ServiceFactory.Authentication;
            EnvironmentConfig env = EnvironmentConfig.Instance;
            if (auth != null && auth.IsAuthenticated && auth.Identity != null && !auth.Identity.IsGuestIdentity)
            {
                return true;
            }

            if (auth != null && auth.IsAuthenticated && auth.Identity != null && auth.Identity.IsGuestIdentity)
            {
                _statusText.text = "Guest login is disabled for release. Please log in or register.";
                return false;
            }

            if (env != null && env.HasBackend)
            {
                _statusText.text = "Log in or register first.";
                return false;
            }

            return ServiceFactory.DevelopmentModeAllowed;
        }

        private void OnCancel()
        {
            GameSessionFlow.Instance?.Cancel();
        }

        /// <summary>
        /// Writes the name field to GameSettings and saves at once, so the latest name is stored
        /// before a request or session starts.
        /// </summary>
        private void SaveName()
        {
            if (_nameField != null)
            {
                GameSettings.SetPlayerName(_nameField.text);
                GameSettings.Save();
            }
        }
    }
}
