using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace InvasionMod.Infrastructure.Ui
{
    /// <summary>Pantalla de espera mientras conectas a un mundo invadido.</summary>
    /// <remarks>
    /// Cubre el tiempo entre confirmar el destino y estar en el mundo: oscurece
    /// la pantalla, anima niebla y brasas, y muestra el destino y el estado. Se
    /// dibuja sobre el panel de interfaz frontal de Jotunn.
    /// </remarks>
    public sealed class TravelOverlay
    {
        /// <summary>
        /// Shared by every overlay and built on first use. Destroy() only removes the panel, so
        /// these textures are reused when the panel is rebuilt.
        /// </summary>
        private static Texture2D? _softBlob;
        private static Texture2D? _riseGradient;

        /// <summary>Partículas de una capa de niebla baja.</summary>
        private const int FogCount = 8;
        /// <summary>Brasas ascendentes.</summary>
        private const int EmberCount = 36;

        /// <summary>
        /// Filled by BuildBackdrop each time the panel is rebuilt. Slots keep their old references
        /// between builds, and Move skips any that compare equal to null.
        /// </summary>
        private readonly RawImage[] _fog = new RawImage[FogCount];
        private readonly RawImage[] _embers = new RawImage[EmberCount];

        private RawImage? _glow;
        private Image? _background;
        private float _shownAt;

        // El fondo se oscurece de entrada, de la oscuridad inicial a la final.
        private const float DarkenSeconds = 1.2f;
        /// <summary>
        /// Alpha of the black backdrop while travelling. For example, 0.6 s after showing, phase is
        /// 0.5, giving 0.55 + 0.40 × 0.5 = 0.75.
        /// </summary>
        private const float StartDarkness = 0.55f;
        private const float EndDarkness = 0.95f;

        private readonly Color NameColor = Color.white;
        private readonly Color StatusColor = new Color(0.80f, 0.80f, 0.80f);
        private readonly Color ErrorColor = new Color(0.90f, 0.25f, 0.20f);
        private static readonly Color InvadingColor = new Color(0.90f, 0.16f, 0.10f);

        private bool _closes;
        private GameObject? _panel;
        private GameObject? _title;
        private GameObject? _name;
        private GameObject? _status;
        private GameObject? _parent;
        private string? _titleText;
        private string? _nameText;
        private string? _statusText;
        private bool _isError;
        private float _errorUntil;

        /// <summary>True mientras se deba ver la pantalla.</summary>
        public bool Active => !string.IsNullOrEmpty(_titleText);

        /// <summary>Muestra o actualiza la pantalla de espera.</summary>
        public void Set(string title, string worldName, string status)
        {
            // Restart the fade only when the screen opens fresh or leaves an error. Repeated
            // progress updates keep the running darkening instead of flashing back to light.
            if (!Active || _isError)
            {
                _shownAt = Time.unscaledTime;
            }

            _titleText = title;
            _nameText = worldName;
            _statusText = status;
            _isError = false;
            _closes = false;
        }

        /// <summary>
        /// Muestra el motivo del fracaso unos segundos antes de cerrarse sola.
        /// </summary>
        /// <remarks>
        /// No conviene salir de golpe: el jugador no sabria que paso.
        /// </remarks>
        public void ShowError(string worldName, string message, float seconds)
        {
            _titleText = "Could not join";
            _nameText = worldName;
            _statusText = message;
            _isError = true;
            _closes = true;
            // The deadline uses unscaled time, like the fade, so it also passes while the time scale
            // is zero.
            _errorUntil = Time.unscaledTime + seconds;
        }

        /// <summary>Oculta la pantalla.</summary>
        public void Clear()
        {
            _titleText = null;
            _nameText = null;
            _statusText = null;
            _isError = false;
            _closes = false;
            // The panel is torn down here. The next Set is rebuilt by Tick through EnsureBuilt.
            Destroy();
        }

        /// <summary>
        /// Se llama cada frame desde el ciclo del mod.
        /// </summary>
        public void Tick()
        {
            if (!Active)
            {
                return;
            }

            // Only ShowError sets _closes. A progress screen stays until Clear is called.
            if (_closes && Time.unscaledTime >= _errorUntil)
            {
                Clear();
                return;
            }

            // The panel is built lazily because the front GUI may not exist yet. Apply and Animate
            // both return quietly while nothing is built.
            EnsureBuilt();
            Apply();
            Animate();
        }

        /// <summary>Vida continua en el fondo y en las particulas de niebla y brasa.</summary>
        private void Animate()
        {
            if (_background == null)
            {
                return;
            }

            float now = Time.unscaledTime;
            // Phase runs from 0 to 1 over DarkenSeconds. It drives both the backdrop darkness and
            // how visible the glow and particles are.
            float phase = Mathf.Clamp01((now - _shownAt) / DarkenSeconds);
            _background.color = new Color(0f, 0f, 0f,
                _isError ? 0.80f : Mathf.Lerp(StartDarkness, EndDarkness, phase));

            // In error mode, glow and particles drop to zero alpha and the backdrop holds at 0.80.
            float live = _isError ? 0f : phase;
            if (_glow != null)
            {
                _glow.color = new Color(0.75f, 0.13f, 0.05f,
                    live * (0.42f + 0.10f * Mathf.Sin(now * 0.9f)));
            }

            // _panel is set and cleared together with _background, so it is non-null once the
            // check above passes.
            Rect bounds = ((RectTransform)_panel!.transform).rect;

            for (int i = 0; i < FogCount; i++)
            {
                float seed = Seed(i);
                // Rise loops from 0 to 1 at a speed set by each seed, offset so the blobs don't
                // move in step. Alpha sin(rise·π) is zero at both ends, so the wrap from top to
                // bottom can't be seen.
                float rise = (now * (0.012f + 0.012f * seed) + seed) % 1f;
                float x = (seed - 0.5f) * bounds.width * 1.1f
                    + Mathf.Sin(now * 0.12f + i) * 90f;
                float y = (rise - 0.5f) * bounds.height * 1.2f;
                Move(_fog[i], x, y,
                    new Color(0.42f, 0.40f, 0.40f,
                        live * Mathf.Sin(rise * Mathf.PI) * 0.14f));
            }

            for (int i = 0; i < EmberCount; i++)
            {
                float seed = Seed(i);
                // The seed × 7 offset scatters the start points. Alpha (1 − t) reaches zero at the
                // top, so an ember jumps back to the bottom while invisible.
                float t = (now * (0.05f + 0.09f * seed) + seed * 7f) % 1f;
                // Seed(i + EmberCount) is a second, different value, so horizontal spread is not
                // tied to speed.
                float x = (Seed(i + EmberCount) - 0.5f) * bounds.width
                    + Mathf.Sin(now * 0.8f + i) * 18f;
                float y = (t - 0.5f) * bounds.height * 1.05f;
                float flicker = 0.75f + 0.25f * Mathf.Sin(now * (3f + 5f * seed) + i);
                Move(_embers[i], x, y,
                    new Color(1f, 0.42f + 0.25f * seed, 0.12f,
                        live * (1f - t) * flicker));
            }
        }

        /// <summary>Valor estable y repartido de forma barata, sin random de estado.</summary>
        private static float Seed(int index)
        {
            // Fractional multiples of 0.61803 spread evenly over [0, 1) and repeat every frame.
            // For example, indices 0, 1, 2 give 0.618, 0.236, 0.854.
            return (index + 1) * 0.61803f % 1f;
        }

        private static void Move(RawImage image, float x, float y, Color color)
        {
            if (image != null)
            {
                ((RectTransform)image.transform).anchoredPosition = new Vector2(x, y);
                image.color = color;
            }
        }

        /// <summary>Crea las imágenes una vez; después solo se mueven y se colorean.</summary>
        private void BuildBackdrop()
        {
            // Created first so the fog and embers, added later as siblings, draw on top of it. The
            // glow covers the bottom half of the panel.
            _glow = NewImage("resplandor", RiseGradient());
            RectTransform glow = (RectTransform)_glow.transform;
            glow.anchorMin = Vector2.zero;
            glow.anchorMax = new Vector2(1f, 0.5f);
            glow.offsetMin = Vector2.zero;
            glow.offsetMax = Vector2.zero;

            for (int i = 0; i < FogCount; i++)
            {
                // Fog blobs range from 800 to 1500 units across, and embers from 5 to 14. The same
                // texture is scaled by the rect.
                float size = 800f + 700f * Seed(i);
                _fog[i] = NewCentered("niebla", size);
            }

            for (int i = 0; i < EmberCount; i++)
            {
                _embers[i] = NewCentered("brasa", 5f + 9f * Seed(i));
            }
        }

        /// <summary>Imagen centrada y luminosa; el tamaño vive en el tablero, no en la textura.</summary>
        private RawImage NewCentered(string name, float size)
        {
            RawImage image = NewImage(name, SoftBlob());
            RectTransform rect = (RectTransform)image.transform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(size, size);
            return image;
        }

        private RawImage NewImage(string name, Texture texture)
        {
            GameObject go = new GameObject(name, typeof(RectTransform),
                typeof(CanvasRenderer), typeof(RawImage));
            go.transform.SetParent(_panel!.transform, false);
            RawImage image = go.GetComponent<RawImage>();
            image.texture = texture;
            // Only the backdrop should catch clicks. Decorations created from here never do.
            image.raycastTarget = false;
            image.color = Color.clear;
            return image;
        }

        /// <summary>Punto luminoso, blando, que se desvanece solo.</summary>
        private static Texture2D SoftBlob()
        {
            if (_softBlob != null)
            {
                return _softBlob;
            }

            const int size = 128;
            // Cached before filling, so later calls return this texture without rebuilding it.
            _softBlob = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };
            float centre = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - centre) / centre;
                    float dy = (y - centre) / centre;
                    float r = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy));
                    // Alpha exp(−4r²)·(1 − r) is 1 at the centre, about 0.18 at half radius, and 0
                    // at the edge. Clamp wrap keeps the edge from bleeding.
                    float alpha = Mathf.Exp(-r * r * 4f) * (1f - r);
                    _softBlob.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }

            _softBlob.Apply();
            return _softBlob;
        }

        /// <summary>Gradiente para el resplandor de la parte baja, estirado por el tablero.</summary>
        private static Texture2D RiseGradient()
        {
            if (_riseGradient != null)
            {
                return _riseGradient;
            }

            const int rows = 64;
            _riseGradient = new Texture2D(1, rows, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };
            for (int y = 0; y < rows; y++)
            {
                float t = y / (float)(rows - 1);
                // Row 0 is the bottom row. Alpha (1 − t)² is opaque at the bottom, 0.25 halfway up
                // and 0 at the top.
                _riseGradient.SetPixel(0, y, new Color(1f, 1f, 1f,
                    (1f - t) * (1f - t)));
            }

            _riseGradient.Apply();
            return _riseGradient;
        }

        private void EnsureBuilt()
        {
            // The front GUI can be missing or replaced. The panel is rebuilt whenever the parent
            // differs from the one it was built on.
            GameObject? parent = GUIManager.CustomGUIFront;
            if (parent == null)
            {
                return;
            }

            if (_panel != null && parent == _parent)
            {
                return;
            }

            // Any old panel is removed before building on the new parent, so two panels never
            // coexist.
            Destroy();
            _parent = parent;

            // Raiz propia encima del canvas personalizado, estirada a toda la pantalla.
            _panel = new GameObject("viaje", typeof(RectTransform), typeof(CanvasRenderer),
                typeof(Image));
            _panel.transform.SetParent(parent.transform, false);
            RectTransform panel = (RectTransform)_panel.transform;
            panel.anchorMin = Vector2.zero;
            panel.anchorMax = Vector2.one;
            panel.offsetMin = Vector2.zero;
            panel.offsetMax = Vector2.zero;

            // Fondo oscuro sobre la raiz, que es hija de CustomGUIFront.
            Image background = _panel.GetComponent<Image>();
            // The backdrop takes raycasts so clicks don't reach the interface behind it.
            background.raycastTarget = true;
            _background = background;
            BuildBackdrop();

            GUIManager gui = GUIManager.Instance;
            // Without a GUIManager instance the panel has no text. The text fields stay null and
            // Put skips them.
            if (gui == null)
            {
                return;
            }

            // Titulo, destino y estado, centrados en pantalla.
            _title = Line(gui, 46, InvadingColor, 80f, 80f, TextAnchor.MiddleCenter);
            _name = Line(gui, 26, NameColor, 15f, 50f, TextAnchor.MiddleCenter);
            _status = Line(gui, 19, StatusColor, -60f, 90f,
                TextAnchor.UpperCenter);
        }

        private Color TitleColor(Color normal)
        {
            return _isError ? ErrorColor : normal;
        }

        private void Apply()
        {
            if (GUIManager.Instance == null)
            {
                return;
            }

            // Only the title pulses. Name and status stay at full alpha.
            Put(_title, _titleText!, TitleColor(InvadingColor), Blink());
            Put(_name, _nameText!, NameColor, 1f);
            Put(_status, _statusText!, StatusColor, 1f);
        }

        /// <summary>Latido suave del título, para que el acoso se vea vivo.</summary>
        private float Blink()
        {
            // Alpha swings between 0.45 and 1. |sin(4.4t)| repeats every π/4.4 ≈ 0.71 s.
            return Mathf.Lerp(0.45f, 1f, Mathf.Abs(Mathf.Sin(Time.time * 4.4f)));
        }

        private void Put(GameObject? go, string value, Color baseColor, float alphaScale)
        {
            if (go == null)
            {
                return;
            }

            Text? text = go.GetComponent<Text>();
            if (text == null)
            {
                return;
            }

            text.text = value ?? string.Empty;
            Color color = baseColor;
            color.a *= alphaScale;
            text.color = color;
        }

        private GameObject Line(GUIManager gui, int size, Color color, float y,
            float height, TextAnchor alignment)
        {
            GameObject go = gui.CreateText(string.Empty, _panel!.transform, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), Vector2.zero, gui.AveriaSerifBold, size, color,
                true, Color.black, width: 1200f, height: height, addContentSizeFitter: false);

            // Consigue el texto en todo el ancho util con un margen de respiro y,
            // sobre todo, partido en varias lineas: el nombre del destino suele ser
            // largo y una sola linea lo cortaba por los lados.
            RectTransform rect = (RectTransform)go.transform;
            // Anchors span 5% to 95% of the width, and sizeDelta.x of 0 makes the rect exactly
            // that span. This overrides the 1200 width passed to CreateText.
            rect.anchorMin = new Vector2(0.05f, 0.5f);
            rect.anchorMax = new Vector2(0.95f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(0f, height);
            rect.anchoredPosition = new Vector2(0f, y);

            Text? text = go.GetComponent<Text>();
            if (text != null)
            {
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                // Wrapped lines may grow past the given height instead of being dropped.
                text.verticalOverflow = VerticalWrapMode.Overflow;
                text.resizeTextForBestFit = false;
                text.alignment = alignment;
            }

            return go;
        }

        private void Destroy()
        {
            if (_panel != null)
            {
                // Unity destroys at the end of the frame. The fields are nulled at once, so this
                // frame no longer touches the old objects.
                UnityEngine.Object.Destroy(_panel);
            }

            _panel = null;
            _background = null;
            _glow = null;
            _title = null;
            _name = null;
            _status = null;
            _parent = null;
        }
    }
}
