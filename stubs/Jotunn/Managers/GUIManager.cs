// Stand-in for Jotunn.Managers.GUIManager: builds the stand-in UI objects (UnityEngine.UI
// components on RectTransform game objects) under a front UI root made on first use. A panel is a
// game object with an Image; a text holds a Text; a button holds a Button and an Image, with its
// label in a child Text. Outlines and content fitting are drawing details and are left out.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager _instance;
        private static GameObject _front;

        public static GUIManager Instance => _instance ?? (_instance = new GUIManager());

        /// <summary>The root the mods' front UI hangs from, made again once destroyed.</summary>
        public static GameObject CustomGUIFront => _front != null ? _front : (_front = new GameObject("CustomGUIFront", typeof(RectTransform)));

        public Color ValheimOrange = new Color(1f, 0.63f, 0.24f, 1f);

        public Font AveriaSerif { get; } = new Font { name = "AveriaSerifLibre-Regular" };

        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject panel = Element("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            panel.AddComponent<Image>();
            return panel;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter = false)
        {
            GameObject go = Element("Text", parent, anchorMin, anchorMax, position, width, height);
            Text label = go.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject go = Element("Button", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Button>().targetGraphic = go.AddComponent<Image>();
            GameObject label = CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, ValheimOrange, true, Color.black, 0f, 0f);
            label.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            return go;
        }

        private static GameObject Element(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
