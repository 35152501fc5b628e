/*
 * Serializable plain data: four X and Z floats, two more floats, two integer counters and two
 * flags.
 */
using System;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ValheimAnno
{
    [Serializable]
    public class ZoneData
    {
        public float X0, X1, Z0, Z1, H, B;
        public int Next, Total;
        public bool Done, Cleared;
    }
}
