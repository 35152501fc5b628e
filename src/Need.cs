/*
 * Holds one input requirement as a label, an amount and a list of item names.
 */
namespace ValheimAnno
{
    public class Need
    {
        public string Label;
        public string[] Items;
        public int Amount;

        public Need(string label, int amount, params string[] items)
        {
            Label = label; Amount = amount; Items = items;
        }
    }
}
