/*
 * Places a blueprint as a house and draws the road choices panel. CrPlaceHouse does all its work
 * inside one edit session opened by EdBegin and closed by EdCommit: it can clear the rotated
 * footprint, it can level and blend the terrain, and then it spawns each part with a shared group
 * tag. CrRoadOptions lays out its widgets top to bottom and moves the caller's y down past each
 * one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        public string CrPlaceHouse(Vector3 p)
        {
            if (crBp == null) return "no blueprint";
            Blueprint b = crBp.BP;
            if (b == null) return "blueprint not readable";
            Quaternion r = Quaternion.Euler(0f, crBpYaw, 0f);
            Quaternion inv = Quaternion.Inverse(r);
            // Each half extent is at least 1 and then gets 1 more as margin, so HalfW 1.5 becomes
            // 2.5.
            float hw = Mathf.Max(1f, b.HalfW) + 1f, hd = Mathf.Max(1f, b.HalfD) + 1f;
            float h = Util.Ground(p);

            EdBegin(crBp.Name);

            // Undoes the yaw before the box test, so the test follows the rotated house and not an
            // axis-aligned box.
            Func<Vector3, bool> inF = world => { Vector3 c = inv * (world - p); return Mathf.Abs(c.x) <= hw && Mathf.Abs(c.z) <= hd; };

            // clear out first: everything that was standing where the pieces go.
            if (crBpClear) EdClear(p, Mathf.Max(hw, hd) * 1.42f, inF, true, 400);

            // level the ground under the footprint and blend it out around the edge
            if (crBpLevel)
            {
                // 1.42 is just over the square root of two, so the square scan reaches the
                // footprint's corners at any yaw, plus the 4-unit blend ring.
                float reach = Mathf.Max(hw, hd) * 1.42f + 4f;
                var cols = new List<Vector2Int>();
                for (int x = Mathf.FloorToInt(p.x - reach); x <= Mathf.CeilToInt(p.x + reach); x++)
                    for (int z = Mathf.FloorToInt(p.z - reach); z <= Mathf.CeilToInt(p.z + reach); z++) cols.Add(new Vector2Int(x, z));
                EdWrite(cols, delegate (int x, int z, float cur)
                {
                    Vector3 c = inv * new Vector3(x - p.x, 0f, z - p.z);
                    float e = Mathf.Max(Mathf.Abs(c.x) - hw, Mathf.Abs(c.z) - hd);   // how far past the footprint
                    // Columns 4 or more units past the footprint return NaN instead of a height.
                    if (e >= 4f) return float.NaN;
                    // Full weight inside the footprint, falling linearly across the ring and then
                    // smoothstepped: e = 1 gives 0.75, which becomes 0.84375.
                    float w = e <= 0f ? 1f : 1f - e / 4f;
                    w = w * w * (3f - 2f * w);
                    return Mathf.Lerp(cur, h, w);
                });
            }

            // then the house, same pivot on the ground, all sharing one group and one yaw
            Vector3 origin = new Vector3(p.x, h, p.z);
            // One random 10-character tag is shared by every piece placed here.
            string group = "H" + System.Guid.NewGuid().ToString("N").Substring(0, 10);
            int n = 0;
            long creator = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
            foreach (BPPart part in b.Parts)
            {
                GameObject pre = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(part.Prefab) : null;
                if (pre == null) continue;                            // a prefab this install lacks
                GameObject go = UnityEngine.Object.Instantiate(pre, origin + r * part.Pos, r * part.Rot);
                ZNetView view = go.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                ZDO z = view.GetZDO();
                if (creator != 0) z.Set(ZDOVars.s_creator, creator);
                z.Set(DecoKey, group);
                // Blueprint stem and yaw are stored only when the blueprint came from a file.
                if (crBp.File != null)
                {
                    z.Set(BpKey, crBp.Stem);
                    z.Set(BpYawKey, crBpYaw);
                }
                // Each spawned id is recorded in the open edit session before EdCommit.
                edCur.Made.Add(z.m_uid);
                n++;
            }

            EdCommit();
            Features.Use("creator.houses");
            Toast(crBp.Name + ": " + n + " pieces placed  ·  Ctrl+Z removes it");
            return "house " + crBp.Name + " " + n;
        }

        private void CrRoadOptions(float x, ref float y, float w)
        {
            CrPathKindChips(x, ref y, w);

            CrLabel(x, ref y, w, "Path type");
            foreach (Roads.RDef r in Roads.All)
            {
                if (r.Area) continue;
                Rect cell = new Rect(x, y, w, RowH);
                // A chip is highlighted only while the road tool is active with this definition
                // selected.
                bool on = tool == Tool.Road && road == r;
                if (EdChip(cell, r.Name, on, "crroad:" + r.Name.ToLowerInvariant().Replace(" ", "_"), r.Desc))
                {
                    SelectRoad(r); Features.Use("creator.roads");
                }
                y += RowH + 4f;
            }

            y += 4f;
            UI.Text(new Rect(x, y, w, 60f), "<color=#b3b0a3>Free in World Edit. Grid on (G): click start and end. Grid off: hold the mouse and paint, " + In.SizeKeys + " width. Right click stops.</color>", UI.TinyWrap);
            // Skips the fixed 60-unit help block so the next widget starts below it.
            y += 60f;
        }
    }
}
