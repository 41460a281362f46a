// The wording is CovenantTable's and CovenantProgress's; this file owns layout, the two-step Confirm, and the
// rule for when the window may open.
namespace InvasionMod.Infrastructure.Ui
{
    using System;
    using InvasionMod.Core.Application.Ports;
    using InvasionMod.Core.Application.UseCases;
    using InvasionMod.Core.Domain.Covenants;
    using InvasionMod.Infrastructure.Valheim;

    /// <summary>
    /// Wooden panel with two views that share it: the _choices group lists the Red and Blue
    /// covenants plus Renounce, and the _confirm group asks to confirm the _pending choice. Tick
    /// opens and closes it each frame and drives the stones hint. Open builds the objects through
    /// EnsureBuilt before any view method touches them; Close is harmless before that.
    /// </summary>
    internal sealed class PactWindow
    {
        /// <summary>
        /// ContentWidth = 520 - 2 * 20 = 480, the width shared by the title, footer and confirm
        /// text.
        /// </summary>
        private const float Width = 520f;
        private const float Height = 340f;
        private const float Margin = 20f;
        private const float ContentWidth = Width - (Margin * 2f);

        /// <summary>
        /// Vertical offsets passed to SearchPanel.Place: the Red row spans 56 to 136, Blue 144 to
        /// 224, leaving 8 between them.
        /// </summary>
        private const float RowHeight = 80f;
        private const float RedTop = 56f;
        private const float BlueTop = 144f;
        private const float RenounceTop = 236f;

        /// <summary>
        /// The footer spans 276 to 324, inside the 340 panel height.
        /// </summary>
        private const float FooterTop = 276f;
        private const float FooterHeight = 48f;

        private const float SwearWidth = 110f;
        private const float ButtonHeight = 34f;
        private const float RenounceWidth = 200f;

        /// <summary>
        /// The X button lands at 520 - 12 - 32 = 476 across and 12 down.
        /// </summary>
        private const float CloseSize = 32f;
        private const float CloseMargin = 12f;

        /// <summary>
        /// The confirm text spans 56 to 206, above the Confirm and Cancel buttons at 230.
        /// </summary>
        private const float ConfirmTextHeight = 150f;
        private const float ConfirmButtonsTop = 230f;
        private const float ConfirmButtonWidth = 150f;

        /// <summary>
        /// Passed to the hint, which places the message 110 below the top of the front GUI layer.
        /// </summary>
        private const float HintTop = 110f;

        private readonly IModLogger _log;
        private readonly CovenantProgress _covenants;
        private readonly PactStones _stones;
        private readonly Action<string> _notify;
        /// <summary>
        /// Shows the stones hint only while the player is at the stones and the window is closed.
        /// </summary>
        private readonly SearchIndicator _hint = new SearchIndicator(HintTop);

        private UnityEngine.GameObject _panel;
        private UnityEngine.GameObject _parent;
        private UnityEngine.GameObject _choices;
        private UnityEngine.GameObject _confirm;
        private UnityEngine.UI.Text _redText;
        private UnityEngine.UI.Text _blueText;
        private UnityEngine.UI.Text _footer;
        private UnityEngine.UI.Text _confirmText;
        private UnityEngine.UI.Button _redButton;
        private UnityEngine.UI.Button _blueButton;
        private UnityEngine.UI.Button _renounceButton;
        /// <summary>
        /// Covenant picked in the choice view, set by Ask and read by Confirm; Covenant.None stands
        /// for renouncing.
        /// </summary>
        private Covenant _pending;

        public PactWindow(IModLogger log, CovenantProgress covenants, PactStones stones, Action<string> notify)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _covenants = covenants ?? throw new ArgumentNullException(nameof(covenants));
            _stones = stones ?? throw new ArgumentNullException(nameof(stones));
            _notify = notify ?? throw new ArgumentNullException(nameof(notify));
        }

        /// <summary>
        /// False before the panel is built, and also while any parent of it is inactive.
        /// </summary>
        public bool IsOpen => _panel != null && _panel.activeInHierarchy;

        /// <summary>
        /// Only hides the panel; the built objects and _pending are kept for the next Open.
        /// </summary>
        public void Close()
        {
            if (_panel != null) { _panel.SetActive(false); }
        }

        /// <summary>
        /// Returns without opening, after a warning, while Jotunn's GUI or its front layer is not
        /// there yet.
        /// </summary>
        public void Open()
        {
            if (!EnsureBuilt())
            {
                _log.Warning("PactWindow: la GUI de Jotunn todavia no existe.");
                return;
            }

            _panel.SetActive(true);
            // Every open starts at the choice view with fresh text and button states, even if the
            // last session ended in the confirm view.
            ShowChoices();
        }

        // HUD pass. Nothing opens while a pact change is blocked. You have
        // to be AT the stones, free to act and hovering nothing.
        public void Tick(bool otherPanelOpen)
        {
            Player player = Player.m_localPlayer;
            // A blocked change closes even an open window and clears the hint.
            if (player == null || _covenants.ChangeBlockReason != null)
            {
                Close();
                _hint.Tick(null);
                return;
            }

            // All four must hold: no other panel, the player taking input, nothing hovered, and
            // near the stones.
            bool atStones = !otherPanelOpen
                && player.TakeInput()
                && player.GetHoverObject() == null
                && _stones.IsNear(player);
            // True only on the frame the Use key or the joystick use button goes down.
            bool pressed = ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse");

            if (IsOpen)
            {
                _hint.Tick(null);
                // Use acts as a toggle: pressing it again closes the window, as does another panel
                // opening.
                if (otherPanelOpen || (pressed && player.TakeInput())) { Close(); }
                return;
            }

            // The hint is built or destroyed each frame by the hint's own Tick, and the same press
            // that sees the hint opens the window.
            _hint.Tick(atStones ? CovenantTable.StonesHint : null);
            if (atStones && pressed) { Open(); }
        }

        private bool EnsureBuilt()
        {
            Jotunn.Managers.GUIManager gui = Jotunn.Managers.GUIManager.Instance;
            UnityEngine.GameObject parent = Jotunn.Managers.GUIManager.CustomGUIFront;
            if (gui == null || parent == null) { return false; }
            // Reuses the existing panel while CustomGUIFront is the same object; otherwise builds
            // a whole new set under the new parent.
            if (_panel != null && _parent == parent) { return true; }

            _parent = parent;
            // Centered on the front layer (anchors and pivot at 0.5, zero offset), 520 by 340.
            _panel = gui.CreateWoodpanel(
                parent.transform,
                new UnityEngine.Vector2(0.5f, 0.5f),
                new UnityEngine.Vector2(0.5f, 0.5f),
                UnityEngine.Vector2.zero,
                Width,
                Height);

            UnityEngine.GameObject title = gui.CreateText(
                "Swear a pact",
                _panel.transform,
                new UnityEngine.Vector2(0.5f, 1f),
                new UnityEngine.Vector2(0.5f, 1f),
                UnityEngine.Vector2.zero,
                gui.AveriaSerifBold,
                24,
                gui.ValheimOrange,
                true,
                UnityEngine.Color.black,
                ContentWidth,
                CloseSize,
                false);
            SearchPanel.Place(title, Margin, Margin - 4f, ContentWidth, CloseSize);
            SearchPanel.FitText(title, UnityEngine.TextAnchor.MiddleCenter);

            UnityEngine.GameObject closeButton = gui.CreateButton(
                "X",
                _panel.transform,
                new UnityEngine.Vector2(0.5f, 1f),
                new UnityEngine.Vector2(0.5f, 1f),
                UnityEngine.Vector2.zero,
                CloseSize,
                CloseSize);
            SearchPanel.Place(closeButton, Width - CloseMargin - CloseSize, CloseMargin, CloseSize, CloseSize);
            closeButton.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(Close);

            // Both groups cover the whole panel; ShowChoices and Ask switch which one is active.
            // _choices must exist before Row and the Renounce and footer calls, which parent into
            // it.
            _choices = Group(_panel.transform, "elegir");

            // Row hands back the text and sets the button through the out parameter.
            _redText = Row(gui, RedTop, Covenant.Red, out _redButton);
            _blueText = Row(gui, BlueTop, Covenant.Blue, out _blueButton);

            UnityEngine.GameObject renounce = gui.CreateButton(
                "Renounce pact",
                _choices.transform,
                new UnityEngine.Vector2(0.5f, 1f),
                new UnityEngine.Vector2(0.5f, 1f),
                UnityEngine.Vector2.zero,
                RenounceWidth,
                ButtonHeight);
            SearchPanel.Place(renounce, (Width - RenounceWidth) / 2f, RenounceTop, RenounceWidth, ButtonHeight);
            _renounceButton = renounce.GetComponent<UnityEngine.UI.Button>();
            // Renounce goes through the same confirm step, with Covenant.None as target.
            _renounceButton.onClick.AddListener(() => Ask(Covenant.None));

            UnityEngine.GameObject footer = gui.CreateText(
                string.Empty,
                _choices.transform,
                new UnityEngine.Vector2(0.5f, 1f),
                new UnityEngine.Vector2(0.5f, 1f),
                UnityEngine.Vector2.zero,
                gui.AveriaSerif,
                15,
                UnityEngine.Color.white,
                true,
                UnityEngine.Color.black,
                ContentWidth,
                FooterHeight,
                false);
            SearchPanel.Place(footer, Margin, FooterTop, ContentWidth, FooterHeight);
            SearchPanel.FitText(footer, UnityEngine.TextAnchor.MiddleCenter);
            _footer = footer.GetComponent<UnityEngine.UI.Text>();

            // _confirm must exist before ConfirmButton, which parents into it.
            _confirm = Group(_panel.transform, "confirmar");
            UnityEngine.GameObject confirmText = gui.CreateText(
                string.Empty,
                _confirm.transform,
                new UnityEngine.Vector2(0.5f, 1f),
                new UnityEngine.Vector2(0.5f, 1f),
                UnityEngine.Vector2.zero,
                gui.AveriaSerif,
                18,
                UnityEngine.Color.white,
                true,
                UnityEngine.Color.black,
                ContentWidth,
                ConfirmTextHeight,
                false);
            // Reuses RedTop, so the confirm text starts where the choice rows start.
            SearchPanel.Place(confirmText, Margin, RedTop, ContentWidth, ConfirmTextHeight);
            SearchPanel.FitText(confirmText, UnityEngine.TextAnchor.MiddleCenter);
            _confirmText = confirmText.GetComponent<UnityEngine.UI.Text>();

            // Confirm left = 260 - 150 - 8 = 102 and Cancel left = 268, a 16 gap centered on the
            // panel; Cancel only returns to the choice view.
            ConfirmButton(gui, "Confirm", (Width / 2f) - ConfirmButtonWidth - 8f, Confirm);
            ConfirmButton(gui, "Cancel", (Width / 2f) + 8f, ShowChoices);

            // Built hidden; only Open shows it.
            _panel.SetActive(false);
            return true;
        }

        private static UnityEngine.GameObject Group(UnityEngine.Transform parent, string name)
        {
            // Made with a RectTransform so it can be laid out like the UI objects inside it.
            UnityEngine.GameObject group = new UnityEngine.GameObject(name, typeof(UnityEngine.RectTransform));
            group.transform.SetParent(parent, false);
            SearchPanel.Place(group, 0f, 0f, Width, Height);
            return group;
        }

        // One covenant: its text and the button that swears this one.
        private UnityEngine.UI.Text Row(Jotunn.Managers.GUIManager gui, float top, Covenant covenant, out UnityEngine.UI.Button button)
        {
            // 480 - 110 - 10 = 360, leaving a 10 gap before the Swear button.
            float textWidth = ContentWidth - SwearWidth - 10f;
            UnityEngine.GameObject text = gui.CreateText(
                string.Empty,
                _choices.transform,
                new UnityEngine.Vector2(0f, 1f),
                new UnityEngine.Vector2(0f, 1f),
                UnityEngine.Vector2.zero,
                gui.AveriaSerif,
                15,
                UnityEngine.Color.white,
                true,
                UnityEngine.Color.black,
                textWidth,
                RowHeight,
                false);
            SearchPanel.Place(text, Margin, top, textWidth, RowHeight);
            SearchPanel.FitText(text, UnityEngine.TextAnchor.MiddleLeft);

            UnityEngine.GameObject swear = gui.CreateButton(
                "Swear",
                _choices.transform,
                new UnityEngine.Vector2(0f, 1f),
                new UnityEngine.Vector2(0f, 1f),
                UnityEngine.Vector2.zero,
                SwearWidth,
                ButtonHeight);
            // Swear button at 520 - 20 - 110 = 390 across, centered in its row: top + (80 - 34) /
            // 2, so 79 for the Red row.
            SearchPanel.Place(swear, Width - Margin - SwearWidth, top + ((RowHeight - ButtonHeight) / 2f), SwearWidth, ButtonHeight);
            button = swear.GetComponent<UnityEngine.UI.Button>();
            // The lambda captures this call's covenant, so each button asks for its own covenant.
            button.onClick.AddListener(() => Ask(covenant));
            return text.GetComponent<UnityEngine.UI.Text>();
        }

        private void ConfirmButton(Jotunn.Managers.GUIManager gui, string label, float left, UnityEngine.Events.UnityAction action)
        {
            UnityEngine.GameObject button = gui.CreateButton(
                label,
                _confirm.transform,
                new UnityEngine.Vector2(0.5f, 1f),
                new UnityEngine.Vector2(0.5f, 1f),
                UnityEngine.Vector2.zero,
                ConfirmButtonWidth,
                ButtonHeight);
            SearchPanel.Place(button, left, ConfirmButtonsTop, ConfirmButtonWidth, ButtonHeight);
            button.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(action);
        }

        /// <summary>
        /// Re-evaluated on each read, so Confirm checks the distance at the moment of confirming.
        /// </summary>
        private bool AtStones => _stones.IsNear(Player.m_localPlayer);

        // Each covenant on its own line with your progress; each button is enabled only where swearing is allowed.
        private void ShowChoices()
        {
            _confirm.SetActive(false);
            _choices.SetActive(true);

            // Read once so the buttons and footer agree within one refresh.
            bool atStones = AtStones;
            Covenant current = _covenants.Current;

            _redText.text = RowText(Covenant.Red, "#FF7A6B", current);
            _blueText.text = RowText(Covenant.Blue, "#7DB8FF", current);

            // A button is enabled only when SwearBlockReason returns null; the footer gives the
            // reason to the player.
            _redButton.interactable = _covenants.SwearBlockReason(Covenant.Red, atStones) == null;
            _blueButton.interactable = _covenants.SwearBlockReason(Covenant.Blue, atStones) == null;
            _renounceButton.interactable = _covenants.SwearBlockReason(Covenant.None, atStones) == null;

            _footer.text = FooterText(atStones);
        }

        // Short name and token name bolded in the covenant's color, then its duty and your progress.
        private string RowText(Covenant covenant, string color, Covenant current)
        {
            // Marks the covenant the player is sworn to now.
            string tag = covenant == current ? " (sworn)" : string.Empty;
            // Rich text: the name and token name are bold in the covenant's hex color, and the
            // progress line is built from that covenant's token count.
            return "<b><color=" + color + ">" + CovenantTable.ShortName(covenant) + ": "
                + CovenantTable.TokenName(covenant) + tag + "</color></b>\n"
                + CovenantTable.Duty(covenant) + "\n"
                + CovenantTable.Progress(covenant, _covenants.Tokens(covenant));
        }

        // Names what blocks a change; otherwise the wait left or the cooldown rule.
        private string FooterText(bool atStones)
        {
            // Priority: a change block first, then distance from the stones, then the wait.
            if (_covenants.ChangeBlockReason != null) { return _covenants.ChangeBlockReason; }

            if (!atStones) { return CovenantTable.GoToStones; }

            long wait = _covenants.ChangeWaitSeconds;
            // A wait of zero or less shows the general rule with the full
            // CovenantTable.ChangeWaitSeconds; a positive wait shows the time left.
            return wait <= 0L
                ? "After you leave a pact, you must wait " + CovenantTable.WaitText(CovenantTable.ChangeWaitSeconds) + " to swear another."
                : CovenantTable.WaitMessage(wait);
        }

        private void Ask(Covenant target)
        {
            // The confirm text is built from the current covenant, its token count and the target.
            _pending = target;
            Covenant current = _covenants.Current;
            _confirmText.text = CovenantTable.ConfirmSwear(
                current,
                _covenants.Tokens(current),
                target);
            _choices.SetActive(false);
            _confirm.SetActive(true);
        }

        private void Confirm()
        {
            try
            {
                // Read before Swear, so the effect receives the covenant being left.
                Covenant from = _covenants.Current;
                if (_covenants.Swear(_pending, AtStones))
                {
                    // On success the window closes before the notice and the world effect.
                    Close();
                    _notify(CovenantTable.Sworn(_pending));
                    Infrastructure.Fx.WorldFx.PactChanged(Player.m_localPlayer.transform.position, from, _pending);
                }
                else
                {
                    // When the swear is refused, the choice view is refreshed so the buttons match
                    // the new state.
                    ShowChoices();
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and the window falls back to the choice view instead of
                // staying on the confirm view.
                _log.Error("PactWindow: fallo al jurar el pacto: " + ex);
                ShowChoices();
            }
        }
    }
}
