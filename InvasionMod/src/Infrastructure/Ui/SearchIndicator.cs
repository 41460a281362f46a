/*
 * Shows a pulsing orange message centered near the top of Jotunn's front custom GUI layer. Each
 * Tick with a non-empty message builds the text object if needed, then sets its text and an alpha
 * that swings over time; a null or empty message destroys the object. Like the other labels, it
 * rebuilds when CustomGUIFront becomes a different object, and _text and _parent change together.
 */
namespace InvasionMod.Infrastructure.Ui
{
    public sealed class SearchIndicator
    {
        private const float Width = 420f;
        private const float Height = 56f;

        private readonly float _top;

        private UnityEngine.GameObject _text;
        private UnityEngine.GameObject _parent;

        /// <summary>
        /// Distance below the top edge of the layer; 70 by default, and PactWindow passes 110.
        /// </summary>
        public SearchIndicator(float top = 70f)
        {
            _top = top;
        }

        public void Tick(string message)
        {
            // With no message the object is destroyed rather than hidden, so callers pass null to
            // clear it.
            if (string.IsNullOrEmpty(message))
            {
                Destroy();
                return;
            }

            if (!EnsureBuilt()) { return; }

            UnityEngine.UI.Text text = _text.GetComponent<UnityEngine.UI.Text>();
            if (text == null) { return; }

            text.text = message;

            // Falls back to white if Jotunn's GUI instance is gone.
            UnityEngine.Color color = Jotunn.Managers.GUIManager.Instance != null
                ? Jotunn.Managers.GUIManager.Instance.ValheimOrange
                : UnityEngine.Color.white;
            // alpha = lerp(0.55, 1, |sin(2.2 t)|), repeating every π/2.2 ≈ 1.43 s: 0.55 at t = 0,
            // and 1 at about 0.71 s.
            color.a = UnityEngine.Mathf.Lerp(0.55f, 1f, UnityEngine.Mathf.Abs(UnityEngine.Mathf.Sin(UnityEngine.Time.time * 2.2f)));
            text.color = color;
        }

        private bool EnsureBuilt()
        {
            UnityEngine.GameObject parent = Jotunn.Managers.GUIManager.CustomGUIFront;
            Jotunn.Managers.GUIManager gui = Jotunn.Managers.GUIManager.Instance;
            if (parent == null || gui == null) { return false; }
            if (_text != null && _parent == parent) { return true; }

            Destroy();
            _parent = parent;

            // Anchored top-center and pushed down by _top, in a 420 by 56 box.
            _text = gui.CreateText(
                string.Empty,
                parent.transform,
                new UnityEngine.Vector2(0.5f, 1f),
                new UnityEngine.Vector2(0.5f, 1f),
                new UnityEngine.Vector2(0f, -_top),
                gui.AveriaSerifBold,
                20,
                gui.ValheimOrange,
                true,
                UnityEngine.Color.black,
                Width,
                Height,
                false);

            UnityEngine.UI.Text text = _text.GetComponent<UnityEngine.UI.Text>();
            if (text != null)
            {
                text.alignment = UnityEngine.TextAnchor.MiddleCenter;
                // Long messages wrap and are cut off at 56 high instead of growing, and
                // raycastTarget off keeps the text from catching clicks.
                text.horizontalOverflow = UnityEngine.HorizontalWrapMode.Wrap;
                text.verticalOverflow = UnityEngine.VerticalWrapMode.Truncate;
                text.raycastTarget = false;
            }

            return true;
        }

        private void Destroy()
        {
            // Fields are cleared at once, although Unity removes the object later in the frame.
            if (_text != null) { UnityEngine.Object.Destroy(_text); }
            _text = null;
            _parent = null;
        }
    }
}
