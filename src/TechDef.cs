using System.Collections.Generic;

namespace ValheimAnno
{
    // One entry of the research tree.
    public class TechDef
    {
        public string Id;
        public string Name;
        public string Desc;
        public string Branch;
        public string Icon;
        public int Row;
        public int Cost;
        /// <summary>
        /// Goods needed for this research, by item name and amount.
        /// </summary>
        public Dictionary<string, int> Goods = new Dictionary<string, int>();
        /// <summary>
        /// Entries start selectable; set false to show one that cannot be chosen yet.
        /// </summary>
        public bool Ready = true;      // false = not selectable yet
    }
}
