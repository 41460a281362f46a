/*
 * Builds and drives the in-game invasion panel on Jotunn's front canvas. EnsureBuilt creates the
 * panel lazily on the first Toggle or the first incoming results, and rebuilds it when that canvas
 * changes. At build time the admin callback decides whether the panel carries a world-list button
 * and five clickable result rows. Button clicks go to the injected use case and callbacks, most
 * through Click, so failures become a logged error plus a status line. RefreshResults fills row i
 * from result i, and a click on that row hands i back to the join callback.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Application.UseCases;
using InvasionMod.Core.Domain.Discovery;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace InvasionMod.Infrastructure.Ui
{
    /// <summary>
    /// Panel woodpanel, dentro de la GUI de Jotunn, para publicar el mundo y buscar invasiones.
    /// </summary>
    public sealed class SearchPanel : ISearchView
    {
        /// <summary>
        /// Row count of the admin world list. Results beyond it are not shown, and non-admin panels
        /// build no rows.
        /// </summary>
        private const int MaxRows = 5;

        private const float PanelWidth = 540f;
        private const float Margin = 20f;
        private const float ContentWidth = 500f;
        private const float InvadeWidth = 240f;

        /// <summary>
        /// Top of the admin world-list button; without admin, the status line takes this place
        /// instead.
        /// </summary>
        private const float AdminTop = 138f;
        private const float StatusHeight = 44f;

        // Filas compactas: una linea con el mundo, otra con version y dificultad, y el detalle debajo.
        private const float RowHeight = 76f;
        private const float RowGap = 6f;
        private const float RowPadding = 10f;

        private const float JoinWidth = 104f;
        private const float JoinHeight = 32f;

        private readonly IModLogger _log;
        private readonly ToggleWorldOpen _worldOpen;
        /// <summary>
        /// Asked only when the panel is built or rebuilt. It decides admin mode, and with it the
        /// title, the world-list button and whether rows exist.
        /// </summary>
        private readonly Func<bool> _adminList;
        private readonly Action _invade;
        private readonly Action _search;
        /// <summary>
        /// Receives the index of the clicked row, which is the position of that world in the last
        /// results shown.
        /// </summary>
        private readonly Action<int> _join;
        /// <summary>
        /// Parallel per-row lists: entry i of each holds the text, the Join button and the
        /// clickable background of row i, so their counts must stay equal.
        /// </summary>
        private readonly List<GameObject> _rowTexts = new List<GameObject>();
        private readonly List<GameObject> _rowButtons = new List<GameObject>();
        private readonly List<GameObject> _rowBacks = new List<GameObject>();

        private GameObject _panel;
        private Transform _parent;
        private GameObject _statusText;
        private GameObject _publishButton;
        private GameObject _invadeButton;
        /// <summary>
        /// Guards the scene-loaded subscription, so rebuilding the panel does not add the handler
        /// again.
        /// </summary>
        private bool _hookedScene;
        /// <summary>
        /// Admin mode of the panel currently built; EnsureBuilt checks the row counts against it.
        /// </summary>
        private bool _admin;

        private const string InvadeText = "Invade random world";
        private const string StopText = "Stop searching";

        /// <summary>
        /// Example: in admin mode the status line sits at 180 and the rows start at 180 + 44 + 8 =
        /// 232; without admin the status line sits at 138.
        /// </summary>
        private static float StatusTop(bool admin) { return admin ? 180f : AdminTop; }
        private static float RowsTop(bool admin) { return StatusTop(admin) + StatusHeight + 8f; }
        /// <summary>
        /// Admin: 232 + 5 × (76 + 6) + 20 = 662 pixels. Without admin: 138 + 44 + 20 = 202, enough
        /// for the title, two buttons and the status line.
        /// </summary>
        private static float PanelHeight(bool admin)
        {
            return admin ? RowsTop(true) + (MaxRows * (RowHeight + RowGap)) + Margin : StatusTop(false) + StatusHeight + Margin;
        }

        public SearchPanel(IModLogger log, ToggleWorldOpen worldOpen,
            Func<bool> adminList, Action invade, Action search, Action<int> join)
        {
            _log = log ?? throw new ArgumentNullException("log");
            _worldOpen = worldOpen ?? throw new ArgumentNullException("worldOpen");
            _adminList = adminList ?? throw new ArgumentNullException("adminList");
            _invade = invade ?? throw new ArgumentNullException("invade");
            _search = search ?? throw new ArgumentNullException("search");
            _join = join ?? throw new ArgumentNullException("join");
        }

        /// <summary>
        /// Uses activeInHierarchy, so the panel counts as closed while its Jotunn parent is
        /// inactive, even if the panel itself is switched on.
        /// </summary>
        public bool IsOpen
        {
            get { return _panel != null && _panel.activeInHierarchy; }
        }

        /// <summary>
        /// Builds the panel on first use, then flips its visibility and refreshes the publish
        /// label, so the label reflects the world's current state each time the panel opens or
        /// closes.
        /// </summary>
        public void Toggle()
        {
            try
            {
                if (!EnsureBuilt())
                {
                    _log.Warning("SearchPanel: la GUI de Jotunn todavia no existe, F7 no hace nada.");
                    return;
                }
                _panel.SetActive(!_panel.activeSelf);
                RefreshPublishButton();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so a failure here never reaches the caller.
                _log.Error("SearchPanel: fallo al abrir el panel: " + ex);
            }
        }

        /// <summary>
        /// Does nothing before the panel is first built.
        /// </summary>
        public void Close()
        {
            if (_panel != null)
            {
                _panel.SetActive(false);
            }
        }

        /// <summary>
        /// Construye el panel y sus filas. Tambien reconstruye si el padre cambio, por si la GUI de
        /// Jotunn se rehizo entre una escena y otra.
        /// </summary>
        private bool EnsureBuilt()
        {
            GUIManager gui = GUIManager.Instance;
            GameObject front = GUIManager.CustomGUIFront;
            if (gui == null || front == null)
            {
                return false;
            }

            Transform parent = front.transform;
            int expected = _admin ? MaxRows : 0;
            // The cached panel is reused only if its parent is still the current front canvas and
            // the row lists and publish button match what the current mode builds; anything else
            // triggers a full rebuild.
            if (_panel != null && _rowTexts.Count == expected && _rowButtons.Count == expected && _rowBacks.Count == expected
                && _publishButton != null && _parent == parent)
            {
                return true;
            }

            // The admin flag is read again only on rebuild, so a change in admin status shows up
            // the next time the panel is built.
            _admin = _adminList();

            _rowTexts.Clear();
            _rowButtons.Clear();
            _rowBacks.Clear();
            _panel = null;
            _parent = parent;
            // Centered on the parent, with its height taken from PanelHeight. Every child control
            // is then positioned by Place from the panel's top-left corner.
            _panel = gui.CreateWoodpanel(parent,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, PanelWidth, PanelHeight(_admin));
            _parent = parent;

            GameObject title = gui.CreateText(_admin ? "Invasions (admin)" : "Invasions", _panel.transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero,
                gui.AveriaSerifBold, 24, gui.ValheimOrange, true, Color.black, ContentWidth, JoinHeight, false);
            Place(title, Margin, 16f, ContentWidth, JoinHeight);
            FitText(title, TextAnchor.MiddleCenter);

            _publishButton = gui.CreateButton("Allow invasion", _panel.transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, 220f, 34f);
            // Place overrides the centered anchors that CreateButton set. A left edge of 160 plus
            // a width of 220 leaves 160 on the right, which centers the button in the 540-pixel
            // panel.
            Place(_publishButton, 160f, 54f, 220f, 34f);
            Button button = _publishButton.GetComponent<Button>();
            button.onClick.AddListener(TogglePublish);

            _invadeButton = gui.CreateButton(InvadeText, _panel.transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, InvadeWidth, 34f);
            // A left edge of 150 plus a width of 240 leaves 150 on the right, which centers the
            // button; the admin button below uses the same spacing.
            Place(_invadeButton, 150f, 96f, InvadeWidth, 34f);
            button = _invadeButton.GetComponent<Button>();
            button.onClick.AddListener(OnInvadeClicked);

            if (_admin)
            {
                GameObject world = gui.CreateButton("World list (admin)", _panel.transform,
                    new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, InvadeWidth, JoinHeight);
                Place(world, 150f, AdminTop, InvadeWidth, JoinHeight);
                button = world.GetComponent<Button>();
                button.onClick.AddListener(OnSearchClicked);
            }

            _statusText = gui.CreateText(string.Empty, _panel.transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero,
                gui.AveriaSerif, 15, Color.white, true, Color.black, ContentWidth, StatusHeight, false);
            Place(_statusText, Margin, StatusTop(_admin), ContentWidth, StatusHeight);
            FitText(_statusText, TextAnchor.MiddleCenter);
            // Hidden until ShowStatus receives a non-empty message.
            _statusText.SetActive(false);

            for (int i = 0; i < (_admin ? MaxRows : 0); i++)
            {
                // A copy for each iteration: the for variable is shared by all iterations, so
                // capturing i directly would make every row join index MaxRows.
                int index = i;
                // Each row starts 82 pixels below the previous one: row 0 at 232, row 1 at 314 and
                // row 4 at 560, ending at 636.
                float rowTop = RowsTop(true) + (i * (RowHeight + RowGap));

                // Fondo de cada fila: es su propio boton, para que pinchar en el texto tambien sirva
                // para unirse (la imagen de debajo del texto es "target graphic").
                GameObject background = new GameObject("fila", typeof(RectTransform), typeof(Image), typeof(Button));
                background.transform.SetParent(_panel.transform, false);
                Place(background, Margin, rowTop, ContentWidth, RowHeight);

                Image backImage = background.GetComponent<Image>();
                backImage.color = Color.white;
                Button backButton = background.GetComponent<Button>();
                backButton.targetGraphic = backImage;
                // The tint colors multiply the white image, so the row is a faint dark strip that
                // warms to orange on hover and press. Selected matches normal, so a clicked row
                // does not stay lit.
                ColorBlock colors = backButton.colors;
                colors.normalColor = new Color(0f, 0f, 0f, 0.28f);
                colors.highlightedColor = new Color(1f, 0.72f, 0.36f, 0.22f);
                colors.pressedColor = new Color(1f, 0.72f, 0.36f, 0.35f);
                colors.selectedColor = colors.normalColor;
                backButton.colors = colors;
                // Clicking the background and clicking Join both go through Join with the same
                // index.
                backButton.onClick.AddListener(() => Join(index));

                background.SetActive(false);

                // El texto va a la izquierda y el boton "Join" a la derecha.
                float textWidth = ContentWidth - JoinWidth - (RowPadding * 3f);
                GameObject text = gui.CreateText(string.Empty, _panel.transform,
                    new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                    gui.AveriaSerif, 15, Color.white, false, Color.black, textWidth, RowHeight - 8f, false);
                Place(text, Margin + RowPadding, rowTop + 4f, textWidth, RowHeight - 8f);
                FitText(text, TextAnchor.MiddleLeft);
                // El texto de la fila es solo un cartel: no tiene que comerse el clic que va al fondo.
                text.GetComponent<Text>().raycastTarget = false;
                text.SetActive(false);

                GameObject join = gui.CreateButton("Join", _panel.transform,
                    new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, JoinWidth, JoinHeight);
                // The left edge is 20 + 10 + 366 + 10 = 406, so the button ends at 510, one
                // padding inside the row. Its top is centered vertically, 22 pixels below the row
                // top.
                Place(join, Margin + RowPadding + textWidth + RowPadding, rowTop + ((RowHeight - JoinHeight) / 2f), JoinWidth, JoinHeight);
                button = join.GetComponent<Button>();
                button.onClick.AddListener(() => Join(index));
                join.SetActive(false);

                _rowBacks.Add(background);
                _rowTexts.Add(text);
                _rowButtons.Add(join);
            }

            // A new build starts hidden; Toggle flips it open right after building.
            _panel.SetActive(false);

            if (!_hookedScene)
            {
                _hookedScene = true;
                SceneManager.sceneLoaded += OnSceneLoaded;
            }

            _log.Info("SearchPanel: panel construido" + (_admin ? " en modo admin, con la lista de mundos." : "."));
            return true;
        }

        /// <summary>El jugador pincho en una invasion: se une a ella directamente.</summary>
        private void Join(int index)
        {
            // The label passed to Click is used only in the error log.
            Click("unirse al mundo " + index, () => _join(index));
        }

        /// <summary>Un control del menu no puede lanzar una excepcion: se captura aqui, en el origen.</summary>
        private void Click(string what, Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                _log.Error("SearchPanel: fallo al " + what + ": " + ex);
                // The status line gives the player feedback, but it appears only if the panel has
                // been built.
                ShowStatus("Could not start the trip. Check the log.");
            }
        }

        /// <summary>
        /// Publica o retira el mundo del tablon, y redibuja el boton con la etiqueta del otro estado.
        /// </summary>
        private void TogglePublish()
        {
            try
            {
                // Execute reports whether the world ended up published. A false result with a
                // block reason is explained on the status line, and a false result without one
                // shows nothing.
                bool published = _worldOpen.Execute();
                if (!published && _worldOpen.BlockReason != null)
                {
                    ShowStatus(_worldOpen.BlockReason);
                }
            }
            catch (Exception ex)
            {
                _log.Error("SearchPanel: fallo al cambiar la visibilidad del mundo: " + ex);
            }
            // Runs after success and after failure alike, so the label follows IsOpen whatever
            // Execute did.
            RefreshPublishButton();
        }

        /// <summary>Actualiza la etiqueta del boton segun el estado actual del mundo propio.</summary>
        public void RefreshPublishButton()
        {
            if (_publishButton == null)
            {
                return;
            }
            Text label = _publishButton.GetComponentInChildren<Text>();
            if (label != null)
            {
                // The label names the action the next click performs, which is the opposite of the
                // current state.
                label.text = _worldOpen.IsOpen ? "Stop allowing" : "Allow invasion";
            }
        }

        /// <summary>
        /// Swaps the invade button between its start and stop labels; the call is ignored before
        /// the panel is built.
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

        /// <summary>Coloca un control en pixeles, con el ancla arriba a la izquierda.</summary>
        private static void Place(GameObject go, float left, float top, float width, float height)
        {
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(width, height);
            // The top is given as a positive downward distance, so it is negated for the anchored
            // position under the top-left pivot.
            rect.anchoredPosition = new Vector2(left, -top);
        }

        /// <summary>
        /// Reajusta un control de texto para que se adapte al cuadro donde lo pongamos, reduciendo la
        /// fuente si hace falta.
        /// </summary>
        private static void FitText(GameObject go, TextAnchor alignment)
        {
            Text text = go.GetComponent<Text>();
            if (text == null)
            {
                return;
            }

            text.supportRichText = true;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            // Best fit shrinks the text from its created font size down to 10 before the bottom
            // edge truncates it.
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 10;
            text.resizeTextMaxSize = text.fontSize;
            text.alignment = alignment;
        }

        /// <summary>Publica la lista de mundos encontrados y muestra las filas que hagan falta.</summary>
        public void ShowResults(IReadOnlyList<WorldListing> results, string status)
        {
            // Same as RefreshResults, except that the status argument is required here.
            RefreshResults(results, status);
        }

        public void RefreshResults(IReadOnlyList<WorldListing> results, string status = null)
        {
            try
            {
                // Results can build the panel but never open it. When the panel cannot be built,
                // the results are dropped with a warning.
                if (!EnsureBuilt())
                {
                    _log.Warning("SearchPanel: llegaron resultados pero no hay panel, se ignoran.");
                    return;
                }

                // Only as many results as there are rows are shown, and rows without a result are
                // hidden. Without admin there are no rows, so only the status line changes.
                for (int i = 0; i < _rowTexts.Count; i++)
                {
                    bool has = i < results.Count;
                    if (has)
                    {
                        WorldListing listing = results[i];
                        Text text = _rowTexts[i].GetComponent<Text>();
                        if (text != null)
                        {
                            text.text = RowText(listing);
                            Color color = text.color;
                            // Incompatible worlds stay listed but fade to 45% opacity, with a
                            // Blocked label and a grey button tint.
                            color.a = listing.Compatible ? 1f : 0.45f;
                            text.color = color;
                        }

                        Text action = _rowButtons[i].GetComponentInChildren<Text>();
                        if (action != null)
                        {
                            action.text = listing.Compatible ? "Join" : "Blocked";
                        }

                        Image buttonImage = _rowButtons[i].GetComponent<Image>();
                        if (buttonImage != null)
                        {
                            buttonImage.color = listing.Compatible
                                ? new Color(1f, 1f, 1f, 1f)
                                : new Color(0.5f, 0.5f, 0.5f, 0.7f);
                        }
                    }
                    _rowBacks[i].SetActive(has);
                    _rowTexts[i].SetActive(has);
                    _rowButtons[i].SetActive(has);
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

        /// <summary>
        /// Lo que se muestra de cada invasion: el nombre del mundo en una linea; en la siguiente la
        /// version, la dificultad y el dueno; y debajo los problemas si los hay, o el detalle de su
        /// estado (password, diferencia de progreso) si es compatible.
        /// </summary>
        private string RowText(WorldListing result)
        {
            // Incompatible names use the same orange with an added alpha byte in the hex color.
            string dim = result.Compatible ? "#FFB75C" : "#FFB75C73";
            string header = "<b><color=" + dim + ">" + Escape(result.WorldName) + "</color></b>";

            string body = string.IsNullOrEmpty(result.OwnerVersion) ? "unknown version" : result.OwnerVersion;
            body += "  ·  " + result.TierText;
            if (!string.IsNullOrEmpty(result.OwnerName))
            {
                body += "  ·  " + Escape(result.OwnerName);
            }

            if (result.Compatible)
            {
                // Detail line cases: a password plus a tier gap gives "Password protected  ·
                // gap"; a gap alone is capitalized; a password alone gets the entry note; with
                // neither, no third line is added.
                string gap = TierGap.Describe(_worldOpen.CurrentTier, result.Tier);
                string detail = result.NeedsPassword ? "Password protected" : null;
                if (gap != null)
                {
                    detail = detail == null ? Capitalize(gap) : detail + "  ·  " + gap;
                }
                else if (detail != null)
                {
                    detail += ": you will be asked for it on entry";
                }
                if (detail != null)
                {
                    body += "\n" + detail;
                }
            }

            // Las incompatibles traen el porque detallado: merece su propia linea en rojo suave.
            if (!result.Compatible)
            {
                body += "\n<color=#FF8A80B0>" + Escape(result.Reason) + "</color>";
            }

            return header + "\n" + body;
        }

        private static string Capitalize(string value)
        {
            // Uppercases only the first character, using the invariant culture, and keeps the rest
            // as given.
            return string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value.Substring(1);
        }

        /// <summary>
        /// El texto del panel interpreta &lt; como el comienzo de una etiqueta de formato rica, y los nombres de
        /// mundo o jugador pueden traer uno haciendo que todo lo que siga sea erroneo.
        /// </summary>
        private static string Escape(string value)
        {
            // A zero-width space after each '<' stops the rich-text parser from reading a tag, so
            // "<b>" shows literally. A null or empty value becomes empty.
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
            // The line is visible only while it carries text, so passing null or empty both clears
            // and hides it.
            _statusText.SetActive(!string.IsNullOrEmpty(message));
        }

        /// <summary>
        /// Both handlers run through Click, so a throwing invade or search callback becomes a
        /// logged error and a status message.
        /// </summary>
        private void OnInvadeClicked() { Click("invadir un mundo al azar", _invade); }
        private void OnSearchClicked() { Click("buscar la lista de mundos", _search); }

        /// <summary>Al cambiar de escena el panel se cierra.</summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Only hides the panel and keeps the built objects; EnsureBuilt rebuilds them if the
            // Jotunn front canvas changed.
            Close();
        }
    }
}
