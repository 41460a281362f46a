/*
 * Draws a full-screen black overlay with a centered title and subtitle whose opacity follows the
 * alpha passed to Tick on each call. Tick builds the UI lazily through EnsureBuilt and removes it
 * through Destroy once alpha reaches zero, so the objects exist only while the overlay is visible.
 * EnsureBuilt rebuilds everything when the front GUI root object changes, comparing the stored
 * parent by reference. Destroy clears every cached reference so the next build starts from
 * nothing.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace InvasionMod.Infrastructure.Ui
{
    public sealed class ExitCurtain
    {
        /// <summary>
        /// The panel is the parent of the background image and both texts, so destroying it removes
        /// all of them; _parent records which GUI root it was built under.
        /// </summary>
        private GameObject _panel;
        private GameObject _parent;
        private Image _background;
        private Text _title;
        private Text _subtitle;

        public void Tick(float alpha, string title, string subtitle)
        {
            // Zero or negative alpha means hidden: the objects are destroyed rather than left
            // transparent, and the strings are ignored.
            if (alpha <= 0f)
            {
                Destroy();
                return;
            }

            EnsureBuilt();
            // Still null when no GUI root exists yet; the call does nothing and building is
            // retried on the next Tick.
            if (_background == null)
            {
                return;
            }

            // The background stays pure black and only its alpha varies, so alpha 0.5 dims the
            // screen by half.
            _background.color = new Color(0f, 0f, 0f, alpha);
            if (_title != null)
            {
                _title.text = title ?? string.Empty;
                // Color is a struct, so it is copied, changed and assigned back; the text keeps
                // the RGB set by CreateText and only its alpha changes.
                Color color = _title.color;
                color.a = alpha;
                _title.color = color;
            }

            if (_subtitle != null)
            {
                _subtitle.text = subtitle ?? string.Empty;
                Color color = _subtitle.color;
                color.a = alpha;
                _subtitle.color = color;
            }
        }

        private void EnsureBuilt()
        {
            GameObject parent = Jotunn.Managers.GUIManager.CustomGUIFront;
            if (parent == null)
            {
                return;
            }

            if (_panel != null && ReferenceEquals(_parent, parent))
            {
                return;
            }

            Destroy();
            _parent = parent;
            _panel = new GameObject("cortina", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            _panel.transform.SetParent(parent.transform, false);

            var rect = (RectTransform)_panel.transform;
            // Anchors from 0 to 1 with zero offsets stretch the panel over the whole parent.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            _background = _panel.GetComponent<Image>();
            // With raycastTarget off, clicks pass through the overlay to the UI beneath.
            _background.raycastTarget = false;

            Jotunn.Managers.GUIManager manager = Jotunn.Managers.GUIManager.Instance;
            if (manager == null)
            {
                return;
            }

            // The title is anchored at the center in a 1200 by 90 box; the subtitle below uses the
            // same anchor, sits 64 units lower and uses a smaller font.
            GameObject titleObject = manager.CreateText(
                string.Empty, _panel.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, manager.AveriaSerifBold, 48, manager.ValheimOrange,
                true, Color.black, 1200f, 90f, false);
            _title = titleObject.GetComponent<Text>();
            if (_title != null)
            {
                _title.alignment = TextAnchor.MiddleCenter;
                _title.raycastTarget = false;
            }

            GameObject subtitleObject = manager.CreateText(
                string.Empty, _panel.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -64f), manager.AveriaSerif, 24, Color.white,
                true, Color.black, 1200f, 44f, false);
            _subtitle = subtitleObject.GetComponent<Text>();
            if (_subtitle != null)
            {
                _subtitle.alignment = TextAnchor.MiddleCenter;
                _subtitle.raycastTarget = false;
            }
        }

        private void Destroy()
        {
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
            }

            _panel = null;
            _parent = null;
            _background = null;
            _title = null;
            _subtitle = null;
        }
    }
}
