/*
 * Aligns the build placement ghost with the rotation of a nearby placed piece. Patch installs a
 * Harmony transpiler on Player.UpdatePlacementGhost unless a plugin with "gizmo" in its GUID is
 * loaded. The transpiler redirects one Quaternion.Euler call to Euler here, which adds the value
 * from Offset. Offset raycasts from the game camera, picks the piece that was hit or the nearest
 * usable one, and reduces that piece's yaw to a signed remainder of the 22.5 degree step. It
 * caches the result and the piece's name once per frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // When the camera aims at or near a placed building piece, the placement ghost's
    // rotation is offset so it lines up with that piece's own 22.5 grad grid. The
    // player's own R/T turn stays on top of it.
    // Done by swapping the Quaternion.Euler call that follows m_placeRotationDegrees
    // in Player.UpdatePlacementGhost. With a gizmo mod installed, which turns the
    // ghost itself, the feature stays off.
    public static class HammerAlign
    {
        private static int pieceMask;
        private static int rayMask;
        /// <summary>
        /// off and frame cache Offset's result for the frame number stored in frame; the starting
        /// value of -1 forces the first call to compute.
        /// </summary>
        private static float off;
        private static int frame = -1;
        /// <summary>
        /// Reused overlap buffer; colliders in the sphere beyond the first 64 are not seen.
        /// </summary>
        private static readonly Collider[] buf = new Collider[64];
        public static string LastPiece = "";

        public static float LastOffset => off;

        public static void Patch(Harmony h)
        {
            try
            {
                // Any loaded plugin whose GUID contains "gizmo", in any letter case, skips the
                // patch entirely.
                foreach (BepInEx.PluginInfo p in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                {
                    if (p == null || p.Metadata == null) continue;
                    if ((p.Metadata.GUID ?? "").ToLowerInvariant().Contains("gizmo"))
                    {
                        Plugin.Log("[Hammer] " + p.Metadata.GUID + " dreht selbst - Ausrichtung am Gebaeude bleibt aus");
                        return;
                    }
                }
                MethodInfo m = AccessTools.Method(typeof(Player), "UpdatePlacementGhost");
                if (m == null)
                {
                    Plugin.Warn("[Hammer] UpdatePlacementGhost nicht gefunden");
                    return;
                }
                // Priority.Last runs this transpiler after the others on the same method.
                h.Patch(m, transpiler: new HarmonyMethod(typeof(HammerAlign), "Transpiler") { priority = Priority.Last });
            }
            catch (Exception ex) { Plugin.Warn("[Hammer] Ausrichtung: " + ex.Message); }
        }

        // The first Quaternion.Euler after the rotation field is read becomes our Euler.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            FieldInfo deg = AccessTools.Field(typeof(Player), "m_placeRotationDegrees");
            MethodInfo euler = AccessTools.Method(typeof(Quaternion), "Euler", new[] { typeof(float), typeof(float), typeof(float) });
            MethodInfo mine = AccessTools.Method(typeof(HammerAlign), "Euler");
            bool seen = false;
            int n = 0;
            foreach (CodeInstruction ci in code)
            {
                // seen is set by any read of the rotation field, and n limits the swap to the
                // first matching Euler call after it.
                if (deg != null && ci.LoadsField(deg)) seen = true;
                if (seen && n == 0 && ci.Calls(euler))
                {
                    n++;
                    seen = false;
                    // The replacement has the same float, float, float signature and return type,
                    // so the stack is unchanged; labels and exception blocks move with it, so
                    // branches into the old call still land on the new one.
                    yield return new CodeInstruction(OpCodes.Call, mine).MoveLabelsFrom(ci).MoveBlocksFrom(ci);
                }
                else yield return ci;
            }
            Plugin.Log("[Hammer] Drehung am Gebaeude ausrichten: " + (n > 0 ? "an" : "Stelle nicht gefunden, bleibt wie in Valheim"));
        }

        // Only a plain turn around the vertical axis gets the offset.
        public static Quaternion Euler(float x, float y, float z)
        {
            // Tilted rotations pass through unchanged; for example, y 45 with an offset of 10
            // becomes 55.
            if (x == 0f && z == 0f) y += Offset();
            return Quaternion.Euler(x, y, z);
        }

        // The turn to the nearest grid slot of the aimed-at piece, within +-11.25 grad;
        // worked out once per frame.
        private static float Offset()
        {
            if (frame == Time.frameCount) return off;
            frame = Time.frameCount;
            // Resetting here first means every early return below leaves 0 as the cached value for
            // this frame.
            off = 0f;
            LastPiece = "";
            try
            {
                GameCamera cam = GameCamera.instance;
                if (cam == null || Player.m_localPlayer == null) return 0f;
                if (pieceMask == 0) pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
                if (rayMask == 0) rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
                if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 60f, rayMask, QueryTriggerInteraction.Ignore)) return 0f;
                Piece piece = Usable(hit.collider);
                if (piece == null)
                {
                    // nothing hit directly: the closest piece within 2.5 m of the aim point
                    float best = float.MaxValue;
                    int count = Physics.OverlapSphereNonAlloc(hit.point, 2.5f, buf, pieceMask, QueryTriggerInteraction.Ignore);
                    for (int i = 0; i < count; i++)
                    {
                        Piece pc = Usable(buf[i]);
                        if (pc == null) continue;
                        // Pieces are ranked by the squared distance from the aim point to the
                        // nearest point on each collider.
                        float d = (buf[i].ClosestPoint(hit.point) - hit.point).sqrMagnitude;
                        if (d < best) { best = d; piece = pc; }
                    }
                }
                if (piece == null) return 0f;
                // Example: a yaw of 100 gives 100 mod 22.5 = 10, which is kept as +10; a yaw of 80
                // gives 12.5, which is above 11.25 and so becomes -10, the shorter way round.
                float by = Mathf.Repeat(piece.transform.eulerAngles.y, 22.5f);
                if (by > 11.25f) by -= 22.5f;
                // Less than 0.3 degrees counts as already aligned.
                if (Mathf.Abs(by) < 0.3f) return 0f;
                off = by;
                LastPiece = Util.PrefabName(piece.gameObject);
                Features.Use("build.hammer_align");
            }
            catch (Exception ex) { Plugin.Quiet(ex, "HammerAlign.Offset"); }
            return off;
        }

        // A placed, networked, upright building piece.
        private static Piece Usable(Collider c)
        {
            // GetComponentInParent lets a child collider stand for its piece; requiring WearNTear
            // and a valid ZNetView limits the match to placed, networked objects.
            Piece p = c != null ? c.GetComponentInParent<Piece>() : null;
            if (p == null || p.GetComponent<WearNTear>() == null) return null;
            ZNetView nv = p.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return null;
            // A dot product of 0.99 allows a tilt of about 8 degrees from upright.
            if (Vector3.Dot(p.transform.up, Vector3.up) < 0.99f) return null;
            return p;
        }
    }
}
