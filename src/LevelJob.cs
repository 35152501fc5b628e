/*
 * Serializable data holder with an id, a Y value, X and Z lists initialised empty, a Viking flag,
 * a total and X/Z bounds.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace ValheimAnno
{
    [Serializable]
    public class LevelJob
    {
        public int Id;
        public float Y;
        public List<float> X = new List<float>();
        public List<float> Z = new List<float>();
        public bool Viking;
        public int Total;
        public float MinX, MaxX, MinZ, MaxZ;
    }
}
