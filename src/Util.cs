using System;
using UnityEngine;

namespace ValheimAnno
{
    public static class Util
    {
        // --- choppable tree saplings ---

        // A growing sapling: it is Plant-based, carries a TreeBase in its grown form and is not
        // flagged as a field plant; self-sown saplings carry the anno_regrow flag
        public static bool IsTreeSapling(Piece p)
        {
            // A null piece, or one without a Plant component, is never a sapling.
            var plant = p != null ? p.GetComponent<Plant>() : null;
            if (plant == null) return false;
            var nv0 = p.GetComponent<ZNetView>();
            if (nv0 != null && nv0.IsValid())
            {
                var z0 = nv0.GetZDO();
                // The field flag is checked before the regrow flag, so a plant carrying both
                // counts as a field plant.
                if (z0.GetBool("anno_field", false)) return false;    // a field plant
                if (z0.GetBool("anno_regrow", false)) return true;    // self-sown by our regrowth rule
            }
            // Without grown prefabs it is a sapling only if it carries the regrow flag checked
            // above.
            if (plant.m_grownPrefabs == null) return false;
            foreach (var gp in plant.m_grownPrefabs)
                if (gp != null && gp.GetComponent<TreeBase>() != null) return true;
            return false;
        }

        public static GameObject Sapling(Collider c)
        {
            var p = c != null ? c.GetComponentInParent<Piece>() : null;
            return IsTreeSapling(p) ? p.gameObject : null;
        }

        // Returns true when we own the object; claims ownership when its owner is not a
        // connected player (or nobody owns it)
        public static bool OwnIfOrphan(ZNetView nv)
        {
            if (nv == null || !nv.IsValid()) return false;
            if (nv.IsOwner()) return true;
            long o = nv.GetZDO().GetOwner();
            try
            {
                // An owner id of 0 means nobody owns the object, so it is claimed. An owner that
                // is no longer a connected peer is also claimed.
                if (o != 0 && ZNet.instance != null && ZNet.instance.GetPeer(o) != null)
                    return false;   // owned by a live player
            }
            catch (Exception e) { Plugin.Quiet(e, "Plugin.cs:280"); }
            // The ownership check runs again after the claim, so the caller only gets true if the
            // claim actually took effect.
            nv.ClaimOwnership();
            return nv.IsOwner();
        }

        // Hierarchy path of a transform, shortened to its last 90 characters
        public static string Path(Transform t)
        {
            string s = t.name;
            for (var p = t.parent; p != null; p = p.parent) s = p.name + "/" + s;
            // The path is cut to 87 characters from the end plus "..." for 90 in all. For example,
            // a 120-character path keeps its last 87.
            return s.Length <= 90 ? s : "..." + s.Substring(s.Length - 87);
        }

        public static float Ground(Vector3 p)
        {
            try
            {
                if (ZoneSystem.instance != null) return ZoneSystem.instance.GetGroundHeight(p);
            }
            catch (Exception e) { Plugin.Quiet(e, "Plugin.cs:292"); }
            // Casts from 500 m above the point down 1000 m, so ground up to 500 m below the point
            // is found too.
            if (Physics.Raycast(p + Vector3.up * 500f, Vector3.down, out var hit, 1000f, GroundMask))
                return hit.point.y;
            // With no zone system and no hit, the point's own height is returned.
            return p.y;
        }

        // terrain-ish layers, built lazily because LayerMask.GetMask needs the running game
        static int groundMask;
        public static int GroundMask
        {
            get
            {
                // 0 marks "not built yet". The ~0 fallback is nonzero, so the mask is built only
                // once either way.
                if (groundMask == 0)
                {
                    groundMask = LayerMask.GetMask("terrain", "Default", "static_solid", "Default_small", "piece");
                    if (groundMask == 0) groundMask = ~0;   // names missing: hit everything
                }
                return groundMask;
            }
        }

        // Oval falloff for a point given in units of the oval's half axes: 1 at the centre, falling
        // to 0 at the rim as the square of the distance left, e.g. halfway out gives 0.25; 0
        // outside
        public static float OvalK(float u, float v)
        {
            float d = Mathf.Sqrt(u * u + v * v);
            return d >= 1f ? 0f : (1f - d) * (1f - d);
        }

        // Prefab stripped of the "(Clone)" suffix, for prefab lookups
        public static string PrefabName(GameObject go)
        {
            string n = go.name;
            // The name is cut at the first "(". For example, "Beech1(Clone)" becomes "Beech1". A
            // name that starts with "(" is kept whole.
            int i = n.IndexOf('(');
            if (i > 0) n = n.Substring(0, i);
            return n.Trim();
        }
    }
}
