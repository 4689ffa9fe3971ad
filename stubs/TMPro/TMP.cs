// Stand-in for TextMeshPro's TMP_Text and TMP_InputField: stored text settings and focus.
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
    }

    public class TMP_InputField : Selectable
    {
        public string text { get; set; } = "";
        public bool isFocused => Selected;
    }
}
