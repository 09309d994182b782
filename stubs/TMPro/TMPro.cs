// Stand-ins for the text library (TMPro) and the outline effect (Outline): they hold their state.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text;
    }

    public class TextMeshPro : TMP_Text { }
}

public class Outline : MonoBehaviour { }
