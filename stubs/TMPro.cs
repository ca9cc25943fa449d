// Stand-in for the TextMesh Pro text library (TMPro namespace): plain working replacement written from
// the plug-in's calls.
namespace TMPro
{
    using System;
    using UnityEngine;

    // Horizontal and vertical parts are separate bits, so Top | Left combines them.
    [Flags]
    public enum TextAlignmentOptions
    {
        Left = 1, Top = 0x100, TopLeft = Top | Left
    }

    // A text label; its object always carries a RectTransform.
    public class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        internal override bool UsesRectTransform => true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
}
