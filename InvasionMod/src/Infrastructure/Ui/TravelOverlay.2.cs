using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InvasionMod.Infrastructure.Ui
{
    /// <summary>
    /// El velo a pantalla completa que muestra el viaje en curso: titulo, nombre del mundo y estado.
    /// Se asienta en la GUI de Jotunn y se reconstruye si esta cambia.
    /// </summary>
    public sealed class TravelOverlay
    {
        private GameObject _panel;
        private GameObject _title;
        private GameObject _name;
        private GameObject _status;
        private GameObject _parent;

        private readonly Color NameColor = Color.white;
        private readonly Color StatusColor = new Color(0.8f, 0.8f, 0.8f, 1f);
        private readonly Color ErrorColor = new Color(0.9f, 0.25f, 0.2f, 1f);

        private string _titleText;
        private string _nameText;
        private string _statusText;
        private bool _isError;
        private float _errorUntil;

        /// <summary>Si sigue habiendo algo que pintar: un viaje en curso o un error que no ha caducado.</summary>
        public bool Active
        {
            // Clear sets the title to null, and an expired error calls Clear, so the title alone
            // decides whether anything is shown.
            get { return !string.IsNullOrEmpty(_titleText); }
        }

        /// <summary>El proceso en curso (anuncio, conexion, transferencia...).</summary>
        public void Set(string title, string worldName, string status)
        {
            _titleText = title;
            _nameText = worldName;
            _statusText = status;
            _isError = false;
        }

        /// <summary>
        /// La invasion no ha podido salir. Se queda solo unos segundos y se borra sola: a diferencia del
        /// viaje, no depende de que nadie la recoja.
        /// </summary>
        public void ShowError(string worldName, string message, float seconds)
        {
            _titleText = "Could not join";
            _nameText = worldName;
            _statusText = message;
            _isError = true;
            // The deadline uses Time.time, which is scaled game time. A paused or slowed time
            // scale stretches how long the error stays.
            _errorUntil = Time.time + seconds;
        }

        public void Clear()
        {
            _titleText = null;
            _nameText = null;
            _statusText = null;
            _isError = false;
            Destroy();
        }

        private Color TitleColor(Color normal)
        {
            return _isError ? ErrorColor : normal;
        }

        /// <summary>Se llama cada frame.</summary>
        public void Tick()
        {
            if (!Active)
            {
                return;
            }

            // An expired error is cleared before anything is built, so it never draws one more
            // frame.
            if (_isError && Time.time >= _errorUntil)
            {
                Clear();
                return;
            }

            EnsureBuilt();
            Apply();
        }

        private void EnsureBuilt()
        {
            GameObject front = Jotunn.Managers.GUIManager.CustomGUIFront;
            if (front == null)
            {
                return;
            }
            // The overlay is rebuilt only when Jotunn's front object is replaced, for example
            // after a scene change.
            if (_panel != null && _parent == front)
            {
                return;
            }

            Destroy();
            _parent = front;

            _panel = new GameObject("viaje", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            _panel.transform.SetParent(front.transform, false);
            RectTransform rect = (RectTransform)_panel.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            Image image = _panel.GetComponent<Image>();
            // The veil darkness is fixed when the panel is built. Switching between progress and
            // error later does not change it until the next rebuild.
            image.color = new Color(0f, 0f, 0f, _isError ? 0.8f : 0.55f);
            // The veil catches raycasts, so clicks do not reach the menus behind it during travel.
            image.raycastTarget = true;

            Jotunn.Managers.GUIManager gui = Jotunn.Managers.GUIManager.Instance;
            // If the GUI manager is missing, the veil is shown with no text lines. Put skips the
            // null lines.
            if (gui == null)
            {
                return;
            }

            _title = Line(gui, 30, gui.ValheimOrange, 190f);
            _name = Line(gui, 24, new Color(1f, 1f, 1f, 1f), 20f);
            _status = Line(gui, 17, new Color(0.8f, 0.8f, 0.8f, 1f), -150f);
        }

        private void Apply()
        {
            Jotunn.Managers.GUIManager gui = Jotunn.Managers.GUIManager.Instance;
            if (gui == null)
            {
                return;
            }

            Put(_title, _titleText, TitleColor(gui.ValheimOrange), Blink());
            Put(_name, _nameText, NameColor, 1f);
            Put(_status, _statusText, StatusColor, 1f);
        }

        /// <summary>El titulo parpadea todo el rato, para que se vea que el juego sigue trabajando.</summary>
        private float Blink()
        {
            // The title alpha swings between 0.45 and 1. |sin(4.4t)| repeats every pi / 4.4, which
            // is about 0.71 s.
            return Mathf.Lerp(0.45f, 1f, Mathf.Abs(Mathf.Sin(Time.time * 4.4f)));
        }

        private void Put(GameObject go, string value, Color baseColor, float alphaScale)
        {
            if (go == null)
            {
                return;
            }
            Text text = go.GetComponent<Text>();
            if (text == null)
            {
                return;
            }
            text.text = value ?? string.Empty;
            Color c = baseColor;
            c.a *= alphaScale;
            text.color = c;
        }

        /// <summary>Una linea del panel, centrada en la pantalla a la altura indicada.</summary>
        private GameObject Line(Jotunn.Managers.GUIManager gui, int size, Color color, float y)
        {
            GameObject go = gui.CreateText(string.Empty, _panel.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                gui.AveriaSerifBold, size, color, true, Color.black, 1200f, 70f, true);
            RectTransform rect = (RectTransform)go.transform;
            rect.anchoredPosition = new Vector2(0f, y);

            Text text = go.GetComponent<Text>();
            if (text != null)
            {
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                // Vertical overflow is allowed, so long error messages spill past the 70 px box
                // and are not cut.
                text.verticalOverflow = VerticalWrapMode.Overflow;
                text.resizeTextForBestFit = false;
                text.alignment = TextAnchor.MiddleCenter;
            }
            return go;
        }

        private void Destroy()
        {
            if (_panel != null)
            {
                // Destroying the panel also destroys its child lines, so clearing these references
                // only drops handles to dead objects.
                Object.Destroy(_panel);
            }
            _panel = null;
            _title = null;
            _name = null;
            _status = null;
            _parent = null;
        }
    }
}
