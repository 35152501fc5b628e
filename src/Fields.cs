using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// Farm fields. A field is a square of FieldSize metres beside a farm, kept on the farm's ZDO
    /// (anno_fx, anno_fz = centre, anno_fs = side, anno_fyaw = turn), its ground cultivated. The
    /// farmer plants the crop on a 1.5 m grid of spots (Spots) where nothing grows yet (Free).
    /// Field plants carry anno_field (so other workers and roads leave them alone) and grow in
    /// Plugin.FieldGrow seconds (Tune).
    /// </summary>
    public static class Fields
    {
        public const float Spacing = 1.5f;
        const float FreeRadius = 0.6f;

        /// <summary>
        /// Lays out the field of farm b: writes its place on the farm's ZDO and cultivates the
        /// ground under it.
        /// </summary>
        public static void Create(BDef d, AnnoBuilding b, Vector3 pos, Quaternion rot, float size, int group)
        {
            if (b == null || !b.Valid || size <= 0f) return;
            var z = b.NV.GetZDO();
            z.Set("anno_fx", pos.x); z.Set("anno_fz", pos.z); z.Set("anno_fs", size); z.Set("anno_fyaw", rot.eulerAngles.y);
            var op = TerrainTools.Find("cultivate_v2", "cultivate");
            if (op == null) return;
            // Paint discs of 2.5 m every 3 m cover the square with a little overlap.
            float half = size / 2f;
            for (float x = -half + 1.5f; x < half + 1.4f; x += 3f)
                for (float zz = -half + 1.5f; zz < half + 1.4f; zz += 3f)
                {
                    Vector3 p = pos + rot * new Vector3(Mathf.Min(x, half - 0.5f), 0f, Mathf.Min(zz, half - 0.5f));
                    p.y = Util.Ground(p);
                    TerrainTools.PaintOnly(op, p, 2.5f);
                }
        }

        /// <summary>
        /// The planting spots of a field: a grid of Spacing metres centred in the square of side
        /// size around center, turned by rot, row by row, each on the ground.
        /// </summary>
        public static IEnumerable<Vector3> Spots(Vector3 center, Quaternion rot, float size)
        {
            int n = Mathf.FloorToInt(size / Spacing);
            if (n <= 0) yield break;
            float off = (n - 1) * Spacing / 2f;
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    Vector3 p = center + rot * new Vector3(i * Spacing - off, 0f, j * Spacing - off);
                    p.y = Util.Ground(p);
                    yield return p;
                }
        }

        /// <summary>Nothing planted or ripe (a Plant or a Pickable) within 0.6 m of p.</summary>
        public static bool Free(Vector3 p)
        {
            foreach (Collider c in Physics.OverlapSphere(p + Vector3.up * 0.3f, FreeRadius, -1, QueryTriggerInteraction.Collide))
                if (c != null && (c.GetComponentInParent<Plant>() != null || c.GetComponentInParent<Pickable>() != null)) return false;
            return true;
        }

        /// <summary>
        /// Plants crop (a plant prefab) at p: marked as a field plant of farm group group, stamped
        /// as the colony's, with the field grow time.
        /// </summary>
        public static void Plant(string crop, Vector3 p, int group)
        {
            if (string.IsNullOrEmpty(crop) || ZNetScene.instance == null) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(crop);
            if (prefab == null) { Plugin.Warn("[Feld] Prefab fehlt: " + crop); return; }
            GameObject go = Object.Instantiate(prefab, p, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            var nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                var z = nv.GetZDO();
                z.Set("anno_field", true);
                if (group != 0) z.Set("anno_fgrp", group);
                Col.Stamp(nv);
            }
            Tune(go.GetComponent<Plant>());
        }

        /// <summary>
        /// A field plant (anno_field) grows in Plugin.FieldGrow seconds, a regrown sapling
        /// (anno_regrow) in Plugin.RegrowTime, at least one; any other plant, and null, is left as
        /// it is.
        /// </summary>
        public static void Tune(Plant plant)
        {
            if (plant == null || Plugin.FieldGrow == null) return;
            var nv = plant.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            bool field = nv.GetZDO().GetBool("anno_field", false);
            if (!field && !nv.GetZDO().GetBool("anno_regrow", false)) return;
            float t = Mathf.Max(1f, field ? Plugin.FieldGrow.Value : Plugin.RegrowTime.Value);
            plant.m_growTime = t;
            plant.m_growTimeMax = t;
        }
    }
}
