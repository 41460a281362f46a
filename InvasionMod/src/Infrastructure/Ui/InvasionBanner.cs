using InvasionMod.Core.Domain.Visit;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace InvasionMod.Infrastructure.Ui
{
    /// <summary>
    /// Cartel en pantalla: franja negra de ancho completo con titulo y
    /// subtitulo al centro. Dura 3.9 s en tiempo real y se destruye solo; el
    /// alfa lo marca BannerTimeline y el titulo crece un poco durante el plano.
    /// </summary>
    public sealed class InvasionBanner
    {
        /// <summary>
        /// Height of the band in canvas units; its width follows the parent.
        /// </summary>
        private const float BandHeight = 230f;

        /// <summary>Alto de la textura de la franja: un degradado vertical,
        /// transparente en los bordes y mas opaco en el centro.</summary>
        private const int BandTextureHeight = 64;

        /// <summary>Cuánto crece el titular durante el plano.</summary>
        private const float TitleGrowth = 0.06f;

        /// <summary>La textura de la franja, 1x64, creada una vez.</summary>
        private static Texture2D _bandTexture;

        private GameObject _panel;
        private GameObject _parent;
        private CanvasGroup _group;
        private RectTransform _title;
        private float _shownAt;

        private static readonly Color ThreatColor = new Color(0.78f, 0.08f, 0.06f, 1f);
        private static readonly Color TriumphColor = new Color(0.95f, 0.76f, 0.34f, 1f);
        private static readonly Color SomberColor = new Color(0.85f, 0.82f, 0.75f, 1f);

        public bool Visible => _panel != null;

        /// <summary>Forma el cartel y lo arranca. false si no hay donde pintarlo.</summary>
        public bool Show(Banner banner)
        {
            // Replaces any banner already shown and restarts its clock.
            Destroy();
            if (!Build(banner)) return false;
            // Unscaled time, so a changed timeScale neither stretches nor stops the banner.
            _shownAt = Time.unscaledTime;
            // Ticked at once, so the first frame already uses the timeline alpha and not the 0 set
            // in Build.
            Tick();
            return true;
        }

        /// <summary>
        /// Avanza el cartel con tiempo sin escalar: aplica el alfa y el
        /// crecimiento del titulo.
        /// </summary>
        public void Tick()
        {
            if (_panel == null) return;
            // Se destruye al acabar o si cambia el contenedor de la interfaz.
            var elapsed = Time.unscaledTime - _shownAt;
            // BannerTimeline.Life is the length of the banner, and the growth below spans it too.
            if (elapsed >= BannerTimeline.Life || !ReferenceEquals(_parent, GUIManager.CustomGUIFront))
            {
                Destroy();
                return;
            }
            _group.alpha = BannerTimeline.Alpha(elapsed);
            // Grows linearly from 1 to 1.06; at 1.95 s the scale is 1.03.
            var scale = 1f + TitleGrowth * (elapsed / BannerTimeline.Life);
            _title.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>Monta el panel con su CanvasGroup, la franja como RawImage
        /// y los dos textos.</summary>
        private bool Build(Banner banner)
        {
            var parent = GUIManager.CustomGUIFront;
            var gui = GUIManager.Instance;
            if (parent == null || gui == null) return false;

            _parent = parent;
            _panel = new GameObject("cartel", typeof(RectTransform), typeof(CanvasGroup));
            _panel.transform.SetParent(parent.transform, false);
            _group = _panel.GetComponent<CanvasGroup>();
            // Starts hidden until the first Tick sets the alpha.
            _group.alpha = 0f;
            // Never takes raycasts or focus, so the banner does not block input.
            _group.blocksRaycasts = false;
            _group.interactable = false;

            var rect = (RectTransform)_panel.transform;
            // Anchored across the full width at the vertical centre, with a fixed height of
            // BandHeight.
            rect.anchorMin = new Vector2(0f, 0.5f);
            rect.anchorMax = new Vector2(1f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(0f, BandHeight);

            var bandGo = new GameObject("franja", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            bandGo.transform.SetParent(_panel.transform, false);
            var bandRect = (RectTransform)bandGo.transform;
            bandRect.anchorMin = Vector2.zero;
            bandRect.anchorMax = Vector2.one;
            bandRect.offsetMin = Vector2.zero;
            bandRect.offsetMax = Vector2.zero;
            var band = bandGo.GetComponent<RawImage>();
            // Shared static texture; every banner draws the same band.
            band.texture = BandTexture();
            band.raycastTarget = false;

            // Centro de la pantalla, encima de la franja.
            var titleGo = gui.CreateText(
                banner.Title, _panel.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 22f),
                gui.AveriaSerifBold, 76, TitleColor(banner.Style),
                true, Color.black, 1400f, 110f, false);
            // Only the title is kept, because it is the one that scales.
            _title = (RectTransform)titleGo.transform;
            Center(titleGo);
            Center(gui.CreateText(
                banner.Subtitle, _panel.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -54f),
                gui.AveriaSerif, 24, Color.white,
                true, Color.black, 1400f, 44f, false));
            return true;
        }

        /// <summary>Centra el texto y lo deja fuera de los raycasts.</summary>
        private static void Center(GameObject go)
        {
            var text = go.GetComponent<Text>();
            if (text != null)
            {
                text.alignment = TextAnchor.MiddleCenter;
                text.raycastTarget = false;
            }
        }

        private static Color TitleColor(BannerStyle style)
        {
            switch (style)
            {
                case BannerStyle.Triumph: return TriumphColor;
                case BannerStyle.Somber: return SomberColor;
                // Any other value, including unknown ones, falls back to threat red.
                default: return ThreatColor;
            }
        }

        /// <summary>Degradado vertical negro: alfa en seno, cero en los bordes
        /// y 0.82 en el centro.</summary>
        private static Texture2D BandTexture()
        {
            // Built once per process and shared by all banners; Destroy never frees it.
            if (_bandTexture != null) return _bandTexture;

            _bandTexture = new Texture2D(1, BandTextureHeight, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };
            for (var y = 0; y < BandTextureHeight; y++)
            {
                // With 64 rows, y = 0 and y = 63 give alpha 0, and the middle rows 31 and 32 give
                // about 0.82.
                var normalized = y / (float)(BandTextureHeight - 1);
                var alpha = 0.82f * Mathf.Sin(normalized * Mathf.PI);
                _bandTexture.SetPixel(0, y, new Color(0f, 0f, 0f, alpha));
            }
            // Apply uploads the pixels; the SetPixel calls do not show until it runs.
            _bandTexture.Apply();
            return _bandTexture;
        }

        private void Destroy()
        {
            // The references are cleared so Tick returns early and Visible reads false.
            if (_panel != null) Object.Destroy(_panel);
            _panel = null;
            _parent = null;
            _group = null;
            _title = null;
        }
    }
}
