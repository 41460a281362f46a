/*
 * Shows a message near the top center of the screen while Tick receives a non-empty string, and
 * removes it when the string is null or empty. EnsureBuilt creates the text under the front GUI
 * root and reports whether it is usable, so Tick does nothing when the root or the manager is
 * missing. Each Tick rewrites the text and recomputes its color from the current time.
 */
using UnityEngine;
using UnityEngine.UI;

namespace InvasionMod.Infrastructure.Ui
{
    /// <summary>
    /// A pulsing caption at the top center of the screen. Rebuilt whenever
    /// the GUI parent changes, using the same parent-identity check
    /// <see cref="ExitCurtain"/> uses.
    /// </summary>
    public sealed class SearchIndicator
    {
        /// <summary>
        /// Width and Height size the text box; Top is its distance down from the top edge and is
        /// negated as the y offset.
        /// </summary>
        private const float Width = 420f;
        private const float Height = 56f;
        private const float Top = 70f;
        private GameObject _text;
        private GameObject _parent;

        public void Tick(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                Destroy();
                return;
            }

            if (!EnsureBuilt())
            {
                return;
            }

            var text = _text.GetComponent<Text>();
            if (text == null)
            {
                return;
            }

            text.text = message;

            // The alpha breathes between 0.55 and 1 with a rectified sine.
            Color color = Jotunn.Managers.GUIManager.Instance != null
                ? Jotunn.Managers.GUIManager.Instance.ValheimOrange
                : Color.white;
            // The value of |sin(2.2 t)| repeats every π/2.2 ≈ 1.43 s. At t = 0 the alpha is 0.55,
            // and near t ≈ 0.71 s the sine peaks and the alpha is 1.
            color.a = Mathf.Lerp(0.55f, 1f, Mathf.Abs(Mathf.Sin(Time.time * 2.2f)));
            text.color = color;
        }

        private bool EnsureBuilt()
        {
            GameObject parent = Jotunn.Managers.GUIManager.CustomGUIFront;
            Jotunn.Managers.GUIManager manager = Jotunn.Managers.GUIManager.Instance;
            if (parent == null || manager == null)
            {
                return false;
            }

            if (_text != null && ReferenceEquals(_parent, parent))
            {
                return true;
            }

            Destroy();
            _parent = parent;

            _text = manager.CreateText(
                string.Empty, parent.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -Top), manager.AveriaSerifBold, 20, manager.ValheimOrange,
                true, Color.black, Width, Height, false);

            var component = _text.GetComponent<Text>();
            if (component != null)
            {
                component.alignment = TextAnchor.MiddleCenter;
                component.horizontalOverflow = HorizontalWrapMode.Wrap;
                // Long messages wrap onto more lines, and lines past the 56-unit height are cut
                // off.
                component.verticalOverflow = VerticalWrapMode.Truncate;
                component.raycastTarget = false;
            }

            return true;
        }

        private void Destroy()
        {
            if (_text != null)
            {
                UnityEngine.Object.Destroy(_text);
            }

            _text = null;
            _parent = null;
        }
    }
}
