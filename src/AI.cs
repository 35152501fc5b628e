using UnityEngine;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;

namespace ValheimAnno
{
    // Route — Handelseinstellungen einer Stadt.
    [Serializable] public class RouteData
    {
        public int Site;
        public string Sell = "";
        public string Buy = "";
        public int N = 10;
        public float NextT;
    }

    // Memo für die Ferne — letzter bekannter Stand eines anderen Volks.
    // Die Ids werden als STRING gesichert, damit long-Werte beim Speichern
    // nicht verloren gehen.
    [Serializable] public class PeerMemo
    {
        public string C = "", P = "", Name = "", Owner = "";
        public float X, Z, Radius;
        public int Buildings;
        public List<int> Land = new List<int>();
        public int LandSig;
        public long Colony { get { long v; return long.TryParse(C, out v) ? v : 0L; } }
        public long Player { get { long v; return long.TryParse(P, out v) ? v : 0L; } }
    }
}
