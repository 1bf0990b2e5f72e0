// Stand-in for Unity's UI Dropdown: the option list and the chosen index.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData(string text) { this.text = text; }

            public string text { get; set; }
        }

        int chosen;

        public List<OptionData> options { get; set; } = new List<OptionData>();

        // Kept within the option list, as Unity does.
        public int value { get => chosen; set => chosen = options.Count == 0 ? 0 : Mathf.Clamp(value, 0, options.Count - 1); }
    }
}
