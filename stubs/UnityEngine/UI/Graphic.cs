// Stand-in for Unity (UnityEngine.UI): Graphic, MaskableGraphic, Text and Image: what is set is kept; nothing is drawn.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;

        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Text : MaskableGraphic
    {
        private string _text = "";

        public virtual string text
        {
            get { return _text; }
            set { _text = value ?? ""; }
        }

        public int fontSize = 14;

        // Rough metrics with no font: a character is half the font size wide, a line is the font size high.
        public float preferredWidth
        {
            get
            {
                float widest = 0f;
                foreach (string line in _text.Split('\n'))
                    widest = Math.Max(widest, line.Length * fontSize * 0.5f);
                return widest;
            }
        }

        public float preferredHeight
        {
            get
            {
                RectTransform rt = rectTransform;
                float width = rt != null ? rt.rect.width : 0f;
                int lines = 0;
                foreach (string line in _text.Split('\n'))
                {
                    float lineWidth = line.Length * fontSize * 0.5f;
                    lines += width > 0f && lineWidth > width ? (int)Math.Ceiling(lineWidth / width) : 1;
                }
                return lines * fontSize;
            }
        }
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }

        // Sizes the rect to the sprite's pixel size.
        public void SetNativeSize()
        {
            RectTransform rt = rectTransform;
            if (sprite != null && rt != null)
                rt.sizeDelta = new Vector2(sprite.rect.width, sprite.rect.height);
        }
    }
}
