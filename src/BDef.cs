/*
 * Describes one kind of building: its labels and tier, the anchor piece it is placed by, its build
 * cost, the job, inputs, outputs and recipes it runs, and its house tier. Capacity for houses is
 * derived on each read, and Prefab and Icon both come from Anchor.
 */
using System.Collections.Generic;

namespace ValheimAnno
{
    public class BDef
    {
        public BType Type;
        public string Name, Desc, Category;
        public int Tier;
        public string Anchor;
        public bool AnchorOutside;
        public bool OwnLook;
        public int HouseTier;
        private int capacity;             // Haeuser bekommen Tech.HouseBonus dazu
        public int Capacity
        {
            // The bonus is added on every read and never stored, so a change of Tech.HouseBonus
            // shows at once: a stored 4 with a bonus of 2 reads as 6 for a house and as 4
            // otherwise. The setter stores the raw value.
            get { return IsHouse ? capacity + ValheimAnno.Tech.HouseBonus : capacity; }
            set { capacity = value; }
        }
        /// <summary>
        /// Any HouseTier of 0 or below makes the building a non-house.
        /// </summary>
        public bool IsHouse { get { return HouseTier > 0; } }
        public int CostWood
        {
            // A Cost without a "Wood" key reads as 0.
            get { int v; return Cost.TryGetValue("Wood", out v) ? v : 0; }
        }
        public Dictionary<string,int> Cost = new Dictionary<string,int>();

        public string[] Variants = new string[0];

        public Job Job;
        public int WorkerTier = 1;
        public float Seconds;
        public List<Need> In = new List<Need>();
        public Dictionary<string,int> Out = new Dictionary<string,int>();
        public int OutCap;
        public List<Recipe> Recipes;
        public string Prefab { get { return Anchor; } }
        /// <summary>
        /// The icon of the anchor piece, as the build cards show it.
        /// </summary>
        public UnityEngine.Sprite Icon { get { return Icons.Piece(Anchor); } }

        public ImportedBP Import;
        public string Crop;
        public string CropItem;
        public float FieldSize;
        public string Tech;
        public bool Coastal;
    }
}
