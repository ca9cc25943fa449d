// Stand-in for the TextMesh Pro text library (TMPro namespace): plain working replacement written from
// the plug-in's calls.
namespace TMPro
{
    using UnityEngine;

    // The one alignment the plug-in sets.
    public enum TextAlignmentOptions
    {
        TopLeft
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
