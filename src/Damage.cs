/*
 * Counts destroyed colony pieces on the ZDO of the buildings in their group. Destroying counts a
 * WearNTear being destroyed, and Hook subscribes Gone to ZDO destruction for pieces owned by other
 * peers; both go through Count. Of reads the counter, Set writes it to a building and its whole
 * group, and IsPiece caches a per-prefab check.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    // Zaehlt zerstoerte Bauteile je Gebaeudegruppe am ZDO des Gebaeudes.
    public static class Damage
    {
        static readonly int HGroup = "anno_grp".GetStableHashCode();
        static readonly int HBuilding = StringExtensionMethods.GetStableHashCode("anno_bld");
        static readonly int HBroken = StringExtensionMethods.GetStableHashCode("anno_broken");
        public static int Of(AnnoBuilding b)
        {
            if (b == null || !b.Valid) return 0;
            // Returns 0 both for an invalid building and for one without a counter yet.
            return b.NV.GetZDO().GetInt(HBroken, 0);
        }

        public static void Set(AnnoBuilding b, int n)
        {
            if (b == null || !b.Valid) return;
            foreach (var o in AnnoBuilding.All)
                if (o != null && o.Valid && (o == b || (b.Group != 0 && o.Group == b.Group)))
                {
                    // Only the owner can write, so every member of the group is claimed by this
                    // peer first.
                    if (!o.NV.IsOwner()) o.NV.ClaimOwnership();
                    var z = o.NV.GetZDO();
                    if (z.GetInt(HBroken, 0) != n) z.Set(HBroken, n); // sonst grundlos ein Sendezyklus
                }
        }

        static ZDOMan hooked;
        public static void Hook()
        {
            var z = ZDOMan.instance;
            // Prevents a second subscription on the same ZDOMan; a new instance gets hooked again.
            if (z == null || z == hooked) return;
            z.m_onZDODestroyed += Gone;
            hooked = z;
        }

        public static void Destroying(WearNTear w, HitData hit)
        {
            if (hit == null || w == null) return;
            var nv = w.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            Count(nv.GetZDO());
        }

        static void Gone(ZDO z)
        {
            try
            {
                if (z == null || z.GetInt(HGroup, 0) == 0) return;
                // ZDOs owned by this session are skipped, so Gone counts only pieces owned by
                // another peer.
                if (z.GetOwner() == ZDOMan.GetSessionID()) return;
                Count(z);
            }
            catch (Exception ex) { Plugin.Quiet(ex, "Damage.Gone"); }
        }

        // Nur Bauteile einer Siedlung zaehlen, nicht das Gebaeude selbst.
        static void Count(ZDO piece)
        {
            int g = piece.GetInt(HGroup, 0);
            // Needs a group and a colony piece prefab, and must not be a building itself.
            if (g == 0 || piece.GetInt(HBuilding, 0) != 0 || !Col.IsColonyObject(piece) || !IsPiece(piece.GetPrefab())) return;
            int k = 0;
            // Every owned building of the group is incremented; two owned buildings in group 5
            // each gain 1, and k becomes 2.
            foreach (var l in new List<AnnoBuilding>[] { AnnoBuilding.All, AnnoBuilding.Others })
                foreach (var b in l)
                    if (b != null && b.Valid && b.Group == g && b.NV.IsOwner())
                    {
                        var z = b.NV.GetZDO(); z.Set(HBroken, z.GetInt(HBroken, 0) + 1);
                        k++;
                    }
            // With no owned loaded building, only the first owned Ledger entry of the group is
            // counted.
            if (k == 0)
                foreach (var e in Ledger.Buildings)
                    if (e.Group == g && e.Z.IsOwner()) { e.Z.Set(HBroken, e.Z.GetInt(HBroken, 0) + 1); return; }
        }

        // WNT nur ueber Prefabs, nicht ueber die Instanz - eingelagerte Objekte
        // tragen keine WNT-Instanz.
        static readonly Dictionary<int, bool> pieces = new Dictionary<int, bool>();
        public static bool IsPiece(int prefab)
        {
            if (pieces.TryGetValue(prefab, out var p)) return p;
            var g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            // Unresolved prefabs aren't cached, so they are checked again later.
            if (g == null) return false; // noch nicht geladen - nichts gemerkt
            p = g.GetComponent<WearNTear>() != null && g.GetComponent<Piece>() != null
             && g.GetComponent<Plant>() == null && g.GetComponent<Pickable>() == null;
            pieces[prefab] = p;
            return p;
        }
    }
}
