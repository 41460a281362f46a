/*
 * Keeps a single text label in the lower-left corner of the front GUI root while
 * FejdStartup.instance exists, and removes it once that instance is gone. Tick is meant to be
 * called repeatedly. EnsureBuilt reuses the label while the GUI root is the same object and
 * rebuilds it when the root changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace InvasionMod.Infrastructure.Ui
{
    /// <summary>
    /// One small line of text in the main menu's corner, shown only while
    /// the main menu is up.
    /// </summary>
    public sealed class MenuBadge
    {
        private readonly string _text;
        private GameObject _label;
        private GameObject _parent;

        public MenuBadge(string text)
        {
            // Null becomes empty so the label text is never null.
            _text = text ?? string.Empty;
        }

        public void Tick()
        {
            bool onMenu = FejdStartup.instance != null;

            if (!onMenu)
            {
                if (_label != null)
                {
                    Destroy();
                }
            }
            else
            {
                EnsureBuilt();
            }
        }

        private void EnsureBuilt()
        {
            Jotunn.Managers.GUIManager manager = Jotunn.Managers.GUIManager.Instance;
            GameObject parent = Jotunn.Managers.GUIManager.CustomGUIFront;
            // Without the manager or the root nothing is built, and the next Tick tries again.
            if (manager == null || parent == null)
            {
                return;
            }

            if (_label != null && ReferenceEquals(_parent, parent))
            {
                return;
            }

            Destroy();
            _parent = parent;

            // Anchor at the bottom-left corner with offset (14, 12) places the label just inside
            // that corner, in a 420 by 26 box.
            _label = manager.CreateText(
                string.Empty, parent.transform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(14f, 12f), manager.AveriaSerifBold, 14,
                new Color(0.75f, 0.75f, 0.75f, 0.85f), false, Color.black, 420f, 26f, false);

            Text text = _label.GetComponent<Text>();
            if (text != null)
            {
                text.alignment = TextAnchor.LowerLeft;
                // Overflow in both directions lets longer text spill past the 420 by 26 box
                // instead of wrapping or being cut.
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                text.verticalOverflow = VerticalWrapMode.Overflow;
                text.text = _text;
            }
        }

        private void Destroy()
        {
            if (_label != null)
            {
                UnityEngine.Object.Destroy(_label);
            }

            _label = null;
            _parent = null;
        }
    }
}
