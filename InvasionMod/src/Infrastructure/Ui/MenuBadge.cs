/*
 * Shows a fixed, dim grey text label in the lower-left corner of Jotunn's front custom GUI layer,
 * but only while FejdStartup.instance exists. Tick is meant to be called repeatedly: it builds the
 * label the first time, rebuilds it when CustomGUIFront becomes a different object, and tears it
 * down once the menu instance is gone. _label and _parent always change together, and Destroy
 * clears both so the next build starts fresh.
 */
namespace InvasionMod.Infrastructure.Ui
{
    public sealed class MenuBadge
    {
        private readonly string _text;
        private UnityEngine.GameObject _label;
        private UnityEngine.GameObject _parent;

        public MenuBadge(string text)
        {
            // A null text becomes an empty string, so the label text is never assigned null.
            _text = text ?? string.Empty;
        }

        public void Tick()
        {
            // Outside the menu, any existing label is destroyed rather than hidden, so nothing is
            // left over in game.
            if (FejdStartup.instance == null)
            {
                if (_label != null) { Destroy(); }
                return;
            }

            EnsureBuilt();
        }

        private void EnsureBuilt()
        {
            Jotunn.Managers.GUIManager gui = Jotunn.Managers.GUIManager.Instance;
            UnityEngine.GameObject parent = Jotunn.Managers.GUIManager.CustomGUIFront;
            if (gui == null || parent == null) { return; }
            // The label is reused only while it sits under the current CustomGUIFront; if that
            // object was replaced, the old label is dropped and a new one made under the new
            // parent.
            if (_label != null && _parent == parent) { return; }

            Destroy();
            _parent = parent;
            // Anchored bottom-left (anchor 0,0) and offset 14 right and 12 up, in a 420 by 26 box
            // with size 14, 85 percent opaque grey, and no outline.
            _label = gui.CreateText(
                string.Empty,
                parent.transform,
                new UnityEngine.Vector2(0f, 0f),
                new UnityEngine.Vector2(0f, 0f),
                new UnityEngine.Vector2(14f, 12f),
                gui.AveriaSerifBold,
                14,
                new UnityEngine.Color(0.75f, 0.75f, 0.75f, 0.85f),
                false,
                UnityEngine.Color.black,
                420f,
                26f,
                false);

            // En el menu lo queremos anclado al borde inferior, alineado a la izquierda
            // y sin recortar el texto.
            UnityEngine.UI.Text text = _label.GetComponent<UnityEngine.UI.Text>();
            // If the text component is missing, the label stays with its empty string.
            if (text != null)
            {
                text.alignment = UnityEngine.TextAnchor.LowerLeft;
                text.horizontalOverflow = UnityEngine.HorizontalWrapMode.Overflow;
                text.verticalOverflow = UnityEngine.VerticalWrapMode.Overflow;
                text.text = _text;
            }
        }

        private void Destroy()
        {
            // Unity destroys the object later in the frame, but the fields are cleared at once so
            // EnsureBuilt sees no label.
            if (_label != null) { UnityEngine.Object.Destroy(_label); }
            _label = null;
            _parent = null;
        }
    }
}
