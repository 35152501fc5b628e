using System;
using System.Collections.Generic;

namespace ValheimAnno
{
    // ---------------------------------------------------------------------------------------------
    // Going to get things back.
    //
    // A volunteer is sent into a dungeon and comes back with what he found.
    // ---------------------------------------------------------------------------------------------
    [Serializable]
    public class DelveData
    {
        public int   Id;
        public int   Hall;
        public int   Dungeon;
        /// <summary>
        /// Set to 1 once he leaves; Packed is filled for that way home.
        /// </summary>
        public int   State;           // 0 inside, 1 on his way home
        public float T, Dur;          // time spent, and how long he stays
        public float X, Y, Z, Yaw;    // where he is now
        public int   Sent;            // what he carried out with him
        public float Power;           // his fight rating, in raid units
        public bool  Recalled;        // called back early
        public bool  Reached;
        /// <summary>
        /// A share of the loot he keeps, starting at all of it.
        /// </summary>
        public float LootFrac = 1f;
        public List<KV> Packed = new List<KV>();        // what he has with him on the way home
    }
}
