/*
 * Builds and drives the invasion panel on Jotunn's front GUI canvas, acting as the search view
 * that callers push results, status and button states into. Toggle and RefreshResults both go
 * through EnsureBuilt, which builds the whole panel lazily and rebuilds it when the canvas
 * transform or the mode-dependent row count no longer matches. Button clicks run the injected
 * invade, search and join actions through Click, which logs any exception and reports it in the
 * status line, while the publish button drives ToggleWorldOpen directly. In admin mode up to five
 * result rows are laid out under the status line, and every control is positioned from the panel's
 * top-left corner by Place.
 */
using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Application.UseCases;
using InvasionMod.Core.Domain.Covenants;
using InvasionMod.Core.Domain.Discovery;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace InvasionMod.Infrastructure.Ui
{
    /// <summary>
    /// Panel de invasion, construido con la GUI de Jotunn.
    ///
    /// El panel cuelga de <see cref="GUIManager.CustomGUIFront" />.
    ///
    /// La construccion es diferida: se construye la primera vez que hace
    /// falta, y se reconstruye si el canvas cambia.
    /// </summary>
    public sealed class SearchPanel : ISearchView
    {
        /// <summary>
        /// Rows are built only in admin mode; results past the fifth are never shown.
        /// </summary>
        private const int MaxRows = 5;

        private const float PanelWidth = 540f;
        private const float Margin = 20f;
        /// <summary>
        /// 540 minus two 20-pixel margins gives 500 pixels of usable width.
        /// </summary>
        private const float ContentWidth = PanelWidth - 2f * Margin;

        private const float InvadeWidth = 240f;

        /// <summary>
        /// Vertical offsets are pixels measured down from the panel's top edge, passed as the top
        /// argument of Place.
        /// </summary>
        private const float PactTop = 138f;
        private const float PactHeight = 32f;
        private const float PactTextHeight = 24f;
        private const float AdminTop = 200f;
        private const float StatusHeight = 44f;

        private const string InvadeText = "Invade random world";
        private const string StopText = "Stop searching";
        private const float RowHeight = 76f;
        private const float RowGap = 6f;
        private const float RowPadding = 10f;
        private const float JoinWidth = 104f;
        private const float JoinHeight = 32f;
        private const float CloseSize = 32f;
        private const float CloseMargin = 12f;

        private readonly IModLogger _log;
        private readonly ToggleWorldOpen _worldOpen;
        private readonly CovenantProgress _covenants;
        private readonly Func<bool> _adminList;
        private readonly Action _invade;
        private readonly Action _search;
        private readonly Action<int> _join;

        private GameObject _panel;
        private Transform _parent;
        private GameObject _statusText;
        private GameObject _publishButton;
        private GameObject _invadeButton;
        private GameObject _pactTitle;
        private GameObject _pactText;
        /// <summary>
        /// The three row lists are parallel: the same index is the same row. EnsureBuilt expects
        /// them all to hold the same count as the current mode.
        /// </summary>
        private readonly List<GameObject> _rowTexts = new List<GameObject>();
        private readonly List<GameObject> _rowButtons = new List<GameObject>();
        private readonly List<GameObject> _rowBacks = new List<GameObject>();
        /// <summary>
        /// Keeps the sceneLoaded subscription to a single one across rebuilds.
        /// </summary>
        private bool _hookedScene;
        /// <summary>
        /// Read from _adminList only during a rebuild, so a change in what it returns shows up only
        /// the next time the panel is rebuilt for another reason.
        /// </summary>
        private bool _admin;

        // Sin lista el panel mide lo de siempre; con la lista hay que crecer
        // por debajo de las filas.
        private static float StatusTop(bool admin)
        {
            // In admin mode the status line drops from 200 to 242, below the world list button
            // that sits at AdminTop with a height of 32.
            return admin ? 242f : AdminTop;
        }

        private static float RowsTop(bool admin)
        {
            // With admin on: 242 + 44 + 8 = 294, where the first row starts.
            return StatusTop(admin) + StatusHeight + 8f;
        }

        private static float PanelHeight(bool admin)
        {
            // Admin: 294 + 5 × (76 + 6) + 20 = 724 pixels tall. Otherwise: 200 + 44 + 20 = 264.
            return admin ? RowsTop(true) + MaxRows * (RowHeight + RowGap) + Margin : StatusTop(false) + StatusHeight + Margin;
        }

        public SearchPanel(IModLogger log, ToggleWorldOpen worldOpen, CovenantProgress covenants, Func<bool> adminList, Action invade, Action search, Action<int> join)
        {
            // Every dependency is required; a null argument fails construction instead of failing
            // later on a click.
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _worldOpen = worldOpen ?? throw new ArgumentNullException(nameof(worldOpen));
            _covenants = covenants ?? throw new ArgumentNullException(nameof(covenants));
            _adminList = adminList ?? throw new ArgumentNullException(nameof(adminList));
            _invade = invade ?? throw new ArgumentNullException(nameof(invade));
            _search = search ?? throw new ArgumentNullException(nameof(search));
            _join = join ?? throw new ArgumentNullException(nameof(join));
        }

        /// <summary>
        /// Uses activeInHierarchy, so this is also false while the panel's canvas itself is
        /// inactive.
        /// </summary>
        public bool IsOpen => _panel != null && _panel.activeInHierarchy;

        public void Toggle()
        {
            try
            {
                // False means Jotunn's GUIManager or its front canvas is not available yet, so
                // nothing is toggled.
                if (!EnsureBuilt())
                {
                    _log.Warning("SearchPanel: la GUI de Jotunn todavia no existe, F7 no hace nada.");
                    return;
                }

                // The publish label and the pact text are refreshed on every toggle, whether the
                // panel opens or closes.
                _panel.SetActive(!_panel.activeSelf);
                RefreshPublishButton();
                RefreshPact();
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed so the key press never throws into the
                // caller.
                _log.Error("SearchPanel: fallo al abrir el panel: " + ex);
            }
        }

        public void Close()
        {
            if (_panel != null)
            {
                _panel.SetActive(false);
            }
        }

        private bool EnsureBuilt()
        {
            GUIManager gui = GUIManager.Instance;
            GameObject canvas = GUIManager.CustomGUIFront;
            if (gui == null || canvas == null)
            {
                return false;
            }

            Transform want = canvas.transform;
            int rows = _admin ? MaxRows : 0;
            // Fast path: reuse the panel only if it exists, all row lists match the mode, the key
            // controls exist and the canvas is the same one it was built on.
            if (_panel != null && _rowTexts.Count == rows && _rowButtons.Count == rows && _rowBacks.Count == rows && _publishButton != null && _pactTitle != null && _parent == want)
            {
                return true;
            }

            // Rebuild: the mode is read again, and the row lists and panel reference are reset
            // before new objects are created.
            _admin = _adminList();
            _rowTexts.Clear();
            _rowButtons.Clear();
            _rowBacks.Clear();
            _panel = null;

            _parent = want;
            // Wood panel centered on the canvas, sized for the mode just read.
            _panel = gui.CreateWoodpanel(want, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, PanelWidth, PanelHeight(_admin));

            GameObject title = gui.CreateText(_admin ? "Invasions (admin)" : "Invasions", _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, gui.AveriaSerifBold, 24, gui.ValheimOrange, true, Color.black, ContentWidth, 32f);
            Place(title, Margin, 16f, ContentWidth, 32f);
            FitText(title, TextAnchor.MiddleCenter);

            // Cerrar sin tener que volver a pulsar la tecla.
            GameObject close = gui.CreateButton("X", _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, CloseSize, CloseSize);
            // Right-aligned inside the panel: 540 − 32 − 12 = 496 from the left edge.
            Place(close, PanelWidth - CloseSize - CloseMargin, CloseMargin, CloseSize, CloseSize);
            close.GetComponent<Button>().onClick.AddListener(Close);

            _publishButton = gui.CreateButton("Allow invasion", _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, 220f, 34f);
            // Centered horizontally: (540 − 220) / 2 = 160.
            Place(_publishButton, (PanelWidth - 220f) / 2f, 54f, 220f, 34f);
            _publishButton.GetComponent<Button>().onClick.AddListener(TogglePublish);

            _invadeButton = gui.CreateButton(InvadeText, _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, InvadeWidth, 34f);
            Place(_invadeButton, (PanelWidth - InvadeWidth) / 2f, 96f, InvadeWidth, 34f);
            // Goes through Click so a failing invade action is logged and reported instead of
            // escaping the UI event.
            _invadeButton.GetComponent<Button>().onClick.AddListener(() => Click("invadir un mundo al azar", _invade));

            _pactTitle = gui.CreateText(string.Empty, _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, gui.AveriaSerifBold, 18, gui.ValheimOrange, true, Color.black, ContentWidth, PactHeight);
            Place(_pactTitle, Margin, PactTop, ContentWidth, PactHeight);
            FitText(_pactTitle, TextAnchor.MiddleCenter);
            _pactText = gui.CreateText(string.Empty, _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, gui.AveriaSerif, 14, Color.white, true, Color.black, ContentWidth, PactTextHeight);
            // Placed at 172, just under the 32-pixel pact title that starts at 138.
            Place(_pactText, Margin, 172f, ContentWidth, PactTextHeight);
            FitText(_pactText, TextAnchor.MiddleCenter);

            if (_admin)
            {
                GameObject search = gui.CreateButton("World list (admin)", _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, InvadeWidth, 32f);
                Place(search, (PanelWidth - InvadeWidth) / 2f, AdminTop, InvadeWidth, 32f);
                search.GetComponent<Button>().onClick.AddListener(() => Click("buscar la lista de mundos", _search));
            }

            _statusText = gui.CreateText(string.Empty, _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, gui.AveriaSerif, 15, Color.white, true, Color.black, ContentWidth, StatusHeight);
            Place(_statusText, Margin, StatusTop(_admin), ContentWidth, StatusHeight);
            FitText(_statusText, TextAnchor.MiddleCenter);
            // Kept hidden until ShowStatus receives a non-empty message.
            _statusText.SetActive(false);

            // Non-admin panels get no rows, so the lists stay empty and RefreshResults fills
            // nothing.
            for (int i = 0; i < (_admin ? MaxRows : 0); i++)
            {
                // Row i starts at 294 + i × 82, for example 622 for the last row.
                float y = RowsTop(true) + i * (RowHeight + RowGap);
                // Copying into a local gives each click lambda its own row index instead of the
                // shared loop variable.
                int index = i;
                // 500 − 104 − 3 × 10 = 366 pixels left for text beside the Join button.
                float textWidth = ContentWidth - JoinWidth - 3f * RowPadding;

                // The row background is itself a button, so clicking anywhere on the row joins
                // that world, the same as the Join button.
                GameObject back = new GameObject("fila", typeof(RectTransform), typeof(Image), typeof(Button));
                back.transform.SetParent(_panel.transform, false);
                Place(back, Margin, y, ContentWidth, RowHeight);
                Image backImage = back.GetComponent<Image>();
                // The white image is tinted by the button's color block, so the colors below
                // decide how the row actually looks.
                backImage.color = Color.white;
                Button backButton = back.GetComponent<Button>();
                backButton.targetGraphic = backImage;
                ColorBlock colors = backButton.colors;
                colors.normalColor = new Color(0f, 0f, 0f, 0.28f);
                colors.highlightedColor = new Color(1f, 0.72f, 0.36f, 0.22f);
                colors.pressedColor = new Color(1f, 0.72f, 0.36f, 0.35f);
                // Selected uses the normal color so a row does not stay highlighted after it has
                // been clicked.
                colors.selectedColor = colors.normalColor;
                backButton.colors = colors;
                backButton.onClick.AddListener(() => Join(index));
                back.SetActive(false);

                GameObject text = gui.CreateText(string.Empty, _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, gui.AveriaSerif, 15, Color.white, false, Color.black, textWidth, RowHeight - 8f);
                Place(text, Margin + RowPadding, y + 4f, textWidth, RowHeight - 8f);
                FitText(text, TextAnchor.MiddleLeft);
                // Stops the text from catching clicks, so they reach the row background button
                // underneath.
                text.GetComponent<Text>().raycastTarget = false;
                text.SetActive(false);

                GameObject button = gui.CreateButton("Join", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, JoinWidth, JoinHeight);
                // Right-aligned inside the row at 20 + 500 − 10 − 104 = 406, and vertically
                // centered with an offset of (76 − 32) / 2 = 22.
                Place(button, Margin + ContentWidth - RowPadding - JoinWidth, y + (RowHeight - JoinHeight) / 2f, JoinWidth, JoinHeight);
                button.GetComponent<Button>().onClick.AddListener(() => Join(index));
                button.SetActive(false);

                _rowBacks.Add(back);
                _rowTexts.Add(text);
                _rowButtons.Add(button);
            }

            // A freshly built panel starts hidden; Toggle's flip right afterwards is what opens
            // it.
            _panel.SetActive(false);

            if (!_hookedScene)
            {
                // Al cargar una escena nueva el panel se deja cerrado.
                _hookedScene = true;
                // Loading any scene closes the panel.
                SceneManager.sceneLoaded += (_, __) => Close();
            }

            _log.Info("SearchPanel: panel construido" + (_admin ? " en modo admin, con la lista de mundos." : "."));
            return true;
        }

        private void Join(int index)
        {
            // The index is the row position, which matches the position in the last results list
            // shown.
            Click("unirse al mundo " + index, () => _join(index));
        }

        /// <summary>
        /// Caja de seguridad para los clics: un clic que falla queda en el log
        /// y se avisa en el panel.
        /// </summary>
        private void Click(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _log.Error("SearchPanel: fallo al " + what + ": " + ex);
                // The user sees a generic message; the exception details only go to the log.
                ShowStatus("Could not start the trip. Check the log.");
            }
        }

        /// <summary>
        /// Permite o deja de permitir invasiones en el mundo actual.
        /// </summary>
        private void TogglePublish()
        {
            try
            {
                // A status is shown only when Execute returns false and a block reason is set; a
                // false result without a reason leaves the status line as it is.
                if (!_worldOpen.Execute() && _worldOpen.BlockReason != null)
                {
                    ShowStatus(_worldOpen.BlockReason);
                }
            }
            catch (Exception ex)
            {
                _log.Error("SearchPanel: fallo al cambiar la visibilidad del mundo: " + ex);
            }

            // Runs even after an exception, so the label follows the actual IsOpen state.
            RefreshPublishButton();
        }

        public void RefreshPublishButton()
        {
            if (_publishButton == null)
            {
                return;
            }

            Text label = _publishButton.GetComponentInChildren<Text>();
            if (label != null)
            {
                // The label describes the action a click will take: stop if open, allow if not.
                label.text = _worldOpen.IsOpen ? "Stop allowing" : "Allow invasion";
            }
        }

        /// <summary>
        /// El pacto en el que vas siempre visible, con lo que supone y el
        /// progreso hacia el siguiente.
        /// </summary>
        private void RefreshPact()
        {
            if (_pactTitle == null || _pactText == null)
            {
                return;
            }

            Text title = _pactTitle.GetComponent<Text>();
            if (title != null)
            {
                // The title shows the short name of the current covenant; the body uses the
                // progress object's own panel text.
                title.text = "Pact: " + CovenantTable.ShortName(_covenants.Current);
            }

            Text text = _pactText.GetComponent<Text>();
            if (text != null)
            {
                text.text = _covenants.PanelText;
            }
        }

        /// <summary>
        /// Mientras se busca un mundo, el boton de invadir sirve para detener
        /// la busqueda.
        /// </summary>
        public void RefreshInvadeButton(bool searching)
        {
            if (_invadeButton == null)
            {
                return;
            }

            Text label = _invadeButton.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.text = searching ? StopText : InvadeText;
            }
        }

        // Anclado a la esquina superior izquierda del panel: sabe escribir en
        // anchoredPosition.x/y directamente.
        internal static void Place(GameObject go, float left, float top, float width, float height)
        {
            // The cast requires a RectTransform, which UI objects created here carry.
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(width, height);
            // Top is negated because a UI y position grows upward from the top-left anchor.
            rect.anchoredPosition = new Vector2(left, -top);
        }

        /// <summary>
        /// Que el texto no se salga de su caja.
        /// </summary>
        internal static void FitText(GameObject go, TextAnchor alignment)
        {
            Text text = go.GetComponent<Text>();
            if (text == null)
            {
                return;
            }

            text.supportRichText = true;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 10;
            // Best fit can shrink the text from its own font size down to 10, never grow it.
            text.resizeTextMaxSize = text.fontSize;
            text.alignment = alignment;
        }

        public void ShowResults(IReadOnlyList<WorldListing> results, string status)
        {
            // Same as RefreshResults, except the status argument is always passed on.
            RefreshResults(results, status);
        }

        public void RefreshResults(IReadOnlyList<WorldListing> results, string status = null)
        {
            try
            {
                // Results that arrive before the GUI exists are dropped, not queued.
                if (!EnsureBuilt())
                {
                    _log.Warning("SearchPanel: llegaron resultados pero no hay panel, se ignoran.");
                    return;
                }

                // Loops over the built rows, not the results; with no rows in non-admin mode only
                // the publish label and status get updated.
                for (int i = 0; i < _rowTexts.Count; i++)
                {
                    bool used = i < results.Count;
                    if (used)
                    {
                        WorldListing world = results[i];
                        Text text = _rowTexts[i].GetComponent<Text>();
                        if (text != null)
                        {
                            text.text = RowText(world);
                            Color color = text.color;
                            // Incompatible worlds are drawn at 45% opacity.
                            color.a = world.Compatible ? 1f : 0.45f;
                            text.color = color;
                        }

                        Text label = _rowButtons[i].GetComponentInChildren<Text>();
                        if (label != null)
                        {
                            // Incompatible worlds get a greyed button labelled Blocked.
                            label.text = world.Compatible ? "Join" : "Blocked";
                        }

                        Image buttonImage = _rowButtons[i].GetComponent<Image>();
                        if (buttonImage != null)
                        {
                            buttonImage.color = world.Compatible ? new Color(1f, 1f, 1f, 1f) : new Color(0.5f, 0.5f, 0.5f, 0.7f);
                        }
                    }

                    // Rows past the end of the results are hidden, so a shorter list clears older
                    // entries.
                    _rowBacks[i].SetActive(used);
                    _rowTexts[i].SetActive(used);
                    _rowButtons[i].SetActive(used);
                }

                RefreshPublishButton();
                // A null or empty status hides the status line.
                ShowStatus(status);
            }
            catch (Exception ex)
            {
                _log.Error("SearchPanel: no se pudieron mostrar los resultados: " + ex);
            }
        }

        private string RowText(WorldListing result)
        {
            // Same orange as compatible names, with an added alpha of 0x73 for incompatible ones.
            string nameColor = result.Compatible ? "#FFB75C" : "#FFB75C73";
            string name = "<b><color=" + nameColor + ">" + Escape(result.WorldName) + "</color></b>";
            // The second line reads version · tier · owner, with the owner only when present.
            string line2 = string.IsNullOrEmpty(result.OwnerVersion) ? "unknown version" : result.OwnerVersion;
            line2 = line2 + "  ·  " + result.TierText;
            if (!string.IsNullOrEmpty(result.OwnerName))
            {
                line2 = line2 + "  ·  " + Escape(result.OwnerName);
            }

            if (result.Compatible)
            {
                // Y cuanto te queda, si hay un hueco que decir.
                string gap = TierGap.Describe(_worldOpen.CurrentTier, result.Tier);
                string detail = result.NeedsPassword ? "Password protected" : null;
                if (gap != null)
                {
                    // Password and gap gives "Password protected  ·  gap"; only a gap gives the
                    // gap with its first letter uppercased.
                    detail = detail == null ? Capitalize(gap) : detail + "  ·  " + gap;
                }
                else if (detail != null)
                {
                    // Only a password adds the note about being asked on entry.
                    detail = detail + ": you will be asked for it on entry";
                }

                if (detail != null)
                {
                    line2 = line2 + "\n" + detail;
                }
            }

            if (!result.Compatible)
            {
                // Incompatible worlds get a third line with the escaped reason in red.
                line2 = line2 + "\n<color=#FF8A80B0>" + Escape(result.Reason) + "</color>";
            }

            return name + "\n" + line2;
        }

        private static string Capitalize(string value)
        {
            // Null or empty comes back unchanged; otherwise only the first character is uppercased
            // with invariant rules.
            return string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value.Substring(1);
        }

        // Los nombres que vienen de la nube lo mismo pueden llevar etiquetas.
        private static string Escape(string value)
        {
            // A zero-width space after every '<' keeps Unity's rich text from reading a tag, so
            // "<b>" shows as text. Null or empty becomes an empty string.
            return string.IsNullOrEmpty(value) ? string.Empty : value.Replace("<", "<\u200B");
        }

        public void ShowStatus(string message)
        {
            if (_statusText == null)
            {
                return;
            }

            Text text = _statusText.GetComponent<Text>();
            if (text != null)
            {
                text.text = message;
            }

            // Null or empty hides the line; any other message shows it.
            _statusText.SetActive(!string.IsNullOrEmpty(message));
        }
    }
}
