using System;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    // Settings wirken auf alle Kolonie-Bauteile und alle Stuecke, die dazukommen.
    public static class RenderTweaks
    {
        /// <summary>
        /// True only while both shadows and smoke are on; then no piece needs touching and pieces
        /// are left at their prefab settings.
        /// </summary>
        public static bool Default
        {
            get { return Plugin.BuildingShadows.Value && Plugin.FireSmoke.Value; }
        }

        // Gehoert das Stueck zur Kolonie?
        static readonly int HGroup = "anno_grp".GetStableHashCode();

        /// <summary>
        /// A piece counts as colony only if its network object is valid and carries a non-zero
        /// group id; null or unsynced objects are never touched.
        /// </summary>
        static bool IsAnnoPiece(GameObject go)
        {
            var nv = go != null ? go.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() && nv.GetZDO().GetInt(HGroup, 0) != 0;
        }

        // Fremde Bauteile bleiben ungeruehrt. Wir veraendern Einstellungen auf
        // ihren lokalen Komponenten, nicht auf ZDOs.
        public static void ApplyIfNeeded(GameObject piece)
        {
            if (Default) return;       // alles an - kein Bauteil wird angeruehrt
            if (!IsAnnoPiece(piece)) return;
            Apply(piece);
        }

        // Ein dazugekommenes Stueck, mit dem aktuellen Stand.
        public static void Fresh(GameObject piece)
        {
            // Unlike ApplyIfNeeded, no colony check here; the caller must pass only colony pieces.
            if (!Default) Apply(piece);
        }

        // Schaltet Schatten und Rauch des Stuecks; die alten Schattenwerte merkt
        // sich ShadowKeep, damit sie beim Wiedereinschalten zurueckkommen.
        public static void Apply(GameObject piece)
        {
            if (piece == null) return;
            try
            {
                var keep = piece.GetComponent<ShadowKeep>();
                if (!Plugin.BuildingShadows.Value)
                {
                    if (keep == null)
                    {
                        // Original modes are captured once, on the first switch-off, so a second
                        // Apply never overwrites them with already-off values.
                        keep = piece.AddComponent<ShadowKeep>();
                        // Particle renderers are skipped so fire and smoke particles keep their
                        // own shadow mode.
                        keep.R = piece.GetComponentsInChildren<Renderer>(true)
                            .Where(r => !(r is ParticleSystemRenderer)).ToArray();
                        keep.M = keep.R.Select(r => r.shadowCastingMode).ToArray();
                    }
                    foreach (var r in keep.R)
                        if (r != null) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                else if (keep != null)
                {
                    // R and M are filled together, so index i of M always belongs to renderer i;
                    // destroyed renderers are skipped.
                    for (int i = 0; i < keep.R.Length; i++)
                        if (keep.R[i] != null) keep.R[i].shadowCastingMode = keep.M[i];
                }
                // Smoke follows the setting on every call, independent of the shadow branch.
                foreach (var s in piece.GetComponentsInChildren<SmokeSpawner>(true))
                    s.enabled = Plugin.FireSmoke.Value;
            }
            catch (Exception ex) { Plugin.Quiet(ex, "RenderTweaks.Apply"); }
        }

        // Der Schalter steht auch an Stuecken bereit, die schon stehen.
        public static void ApplyAll()
        {
            int n = 0;
            // Only pieces registered as WearNTear instances are reached; n counts the colony
            // pieces among them for the log.
            foreach (var wnt in WearNTear.GetAllInstances())
                if (wnt != null && IsAnnoPiece(wnt.gameObject))
                {
                    Apply(wnt.gameObject);
                    n++;
                }
            Plugin.Log("[Leistung] Schatten " + (Plugin.BuildingShadows.Value ? "an" : "aus") +
                ", Rauch " + (Plugin.FireSmoke.Value ? "an" : "aus") + " fuer " + n + " Bauteile");
        }
    }

    // Merkt sich je Renderer den Wert von vor dem Abschalten.
    public class ShadowKeep : MonoBehaviour
    {
        public Renderer[] R = new Renderer[0];
        public UnityEngine.Rendering.ShadowCastingMode[] M = new UnityEngine.Rendering.ShadowCastingMode[0];
    }
}
