/*
 * Declares the nested mode enums used by AnnoMode and a struct holding an object's prefab name,
 * transform, creator, extra string fields and a ZDOID.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        public enum BrushMode { Raise, Lower, Smooth, Flatten }
        /// <summary>
        /// Its first four names match BrushMode, but the two are separate types, so converting
        /// between them needs a cast or a name lookup.
        /// </summary>
        public enum Ed { Raise, Lower, Smooth, Flatten, Roughen, Terrace, Peak, Clear, Forest, Rocks, Paint, Select, Line, Fence, Veg, River, House, Road, Lake, Piece, Pick, Eyedrop, Biome }
        /// <summary>
        /// Has no access modifier, so it is private to AnnoMode; None is value 0 and so the
        /// default.
        /// </summary>
        enum Tool { None, Place, Road, Demolish, Paste, CopyArea, Wall, Zone, Brush, Editor }

        struct Removed
        {
            public string Prefab; public Vector3 Pos; public Quaternion Rot; public Vector3 Scale; public long Creator;
            public string Line; public string Def; public string Auto; public string Deco; public string Bp; public float BpYaw; public bool Tun;
            public ZDOID Was;
        }
    }
}
