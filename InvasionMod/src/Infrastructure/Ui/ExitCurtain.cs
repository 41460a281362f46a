/*
 * Shows a full-screen black curtain with a centred title and subtitle on Jotunn's front custom GUI
 * layer. Callers drive it by calling Tick with an alpha value. Each Tick lazily builds the panel
 * through EnsureBuilt, then fades the background and both texts to that one alpha. An alpha of
 * zero or less tears everything down through Destroy. The panel is rebuilt whenever
 * GUIManager.CustomGUIFront becomes a different object, so the curtain follows the current UI
 * container.
 */
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace InvasionMod.Infrastructure.Ui
{
    /// <summary>
    /// Cortina negra a pantalla completa con titulo y subtitulo. Se
    /// destruye sola cuando el alfa llega a cero.
    /// </summary>
    public sealed class ExitCurtain
    {
        /// <summary>
        /// The panel owns the whole hierarchy, and the parent field records which CustomGUIFront it
        /// was built under so that a changed container can be detected.
        /// </summary>
        private GameObject _panel;
        private GameObject _parent;
        private Image _background;
        private Text _title;
        private Text _subtitle;

        public void Tick(float alpha, string title, string subtitle)
        {
            // A zero or negative alpha ends the curtain, and the next positive Tick builds a fresh
            // one.
            if (alpha <= 0f)
            {
                Destroy();
                return;
            }

            EnsureBuilt();
            // The background stays null while CustomGUIFront is missing, so nothing is drawn on
            // that frame and the next Tick tries again.
            if (_background == null) return;

            // Pure black carrying the given alpha: for example, 0.5 gives half-transparent black.
            _background.color = new Color(0f, 0f, 0f, alpha);
            if (_title != null)
            {
                _title.text = title ?? string.Empty;
                // Color is a struct, so it is copied, its alpha changed and the copy assigned
                // back, which keeps the text's own RGB.
                var color = _title.color;
                color.a = alpha;
                _title.color = color;
            }
            if (_subtitle != null)
            {
                _subtitle.text = subtitle ?? string.Empty;
                var color = _subtitle.color;
                color.a = alpha;
                _subtitle.color = color;
            }
        }

        private void EnsureBuilt()
        {
            var parent = GUIManager.CustomGUIFront;
            if (parent == null) return;
            // The existing panel is reused only while the container is the same object by
            // reference.
            if (_panel != null && ReferenceEquals(_parent, parent)) return;

            // Any panel built under an earlier container is removed before a new one is built.
            Destroy();
            _parent = parent;
            _panel = new GameObject("cortina", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            _panel.transform.SetParent(parent.transform, false);

            var rect = (RectTransform)_panel.transform;
            // Anchors spanning 0 to 1 with zero offsets make the panel fill its parent.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            _background = _panel.GetComponent<Image>();
            // Turning off raycasts keeps the curtain from catching clicks meant for the UI
            // underneath.
            _background.raycastTarget = false;

            var gui = GUIManager.Instance;
            // Without a GUIManager instance the panel has only its background, and Tick skips the
            // null texts.
            if (gui == null) return;

            // The title is anchored at the centre in a 1200 by 90 box, at 48 points in bold orange
            // with a black outline.
            var titleGo = gui.CreateText(
                string.Empty, _panel.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                gui.AveriaSerifBold, 48, gui.ValheimOrange,
                true, Color.black, 1200f, 90f, false);
            _title = titleGo.GetComponent<Text>();
            if (_title != null)
            {
                _title.alignment = TextAnchor.MiddleCenter;
                _title.raycastTarget = false;
            }

            // The subtitle sits 64 units below the centre, at 24 points in white.
            var subtitleGo = gui.CreateText(
                string.Empty, _panel.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -64f),
                gui.AveriaSerif, 24, Color.white,
                true, Color.black, 1200f, 44f, false);
            _subtitle = subtitleGo.GetComponent<Text>();
            if (_subtitle != null)
            {
                _subtitle.alignment = TextAnchor.MiddleCenter;
                _subtitle.raycastTarget = false;
            }
        }

        private void Destroy()
        {
            // Unity removes the object at the end of the frame, but the fields are cleared at once
            // so the class treats the curtain as gone straight away.
            if (_panel != null) Object.Destroy(_panel);
            _panel = null;
            _parent = null;
            _background = null;
            _title = null;
            _subtitle = null;
        }
    }
}
