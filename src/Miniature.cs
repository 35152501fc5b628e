/*
 * Turns a camera's post-processing profile into a tilt-shift miniature look and puts it back
 * afterwards. On its first call for a profile, Tick stores that profile's depth-of-field,
 * color-grading, vignette and bloom state. It then rebuilds those four effects from the stored
 * values, scaled by Strength and the blend factor, so repeated calls never compound. Restore
 * writes the stored state back once Tick has applied something, and a profile switch restores the
 * old profile before the new one is saved. ApplyForceOff runs at the end of every Tick, active or
 * not, to switch off the named effects and distance-based fog.
 */
using System;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.PostProcessing;

// Tilt-Shift-Diorama-Look: Schärfe nur um den Fokuspunkt, Rest weich; leicht gesättigt.
namespace ValheimAnno {
    public static class Miniature {
        public static bool Enabled = true;
        /// <summary>
        /// Scales the aperture, focal length and vignette of the depth-of-field part, and, clamped
        /// to 0..1.5, the grading share g.
        /// </summary>
        public static float Strength = 1f;
        // Effekte, die immer aus bleiben (Name = Feldname im PostProcessingProfile)
        public static readonly HashSet<string> ForceOff = new HashSet<string>();

        /// <summary>
        /// fogTouched is true while fog is being held off, and oFog keeps the fog flag from before
        /// that, so the original value is put back exactly once when the condition ends.
        /// </summary>
        static bool fogTouched; static bool oFog; // Fog-Zustand vor dem Abschalten in der Creator-Kamera
        static PostProcessingProfile profile;

        /// <summary>
        /// Returns each public profile field that holds a post-processing model as a
        /// space-separated "name=enabled" entry; these are the names ForceOff matches.
        /// </summary>
        public static string List(Camera cam) {
            PostProcessingProfile p = Profile(cam);
            if (p == null) return "no profile";
            StringBuilder sb = new StringBuilder();
            foreach (FieldInfo f in typeof(PostProcessingProfile).GetFields()) {
                PostProcessingModel m = f.GetValue(p) as PostProcessingModel;
                if (m != null) sb.Append(f.Name + "=" + m.enabled + " ");
            }
            return sb.ToString();
        }

        // Force-off-Effekte: immer aus; Fog nur in der Creator-Kamera über 420 m Abstand.
        static void ApplyForceOff(PostProcessingProfile p) {
            if (p == null) return;
            // Only the first call that meets the condition captures the fog flag, so later calls,
            // which keep fog off, never overwrite the capture with false.
            if (CrView.Applied > 0 && AnnoMode.Creator && AnnoMode.CamDist > 420f) { if (!fogTouched) { oFog = p.fog.enabled; fogTouched = true; } p.fog.enabled = false; }
            else if (fogTouched) { p.fog.enabled = oFog; fogTouched = false; }
            if (ForceOff.Count == 0) return;
            // Names are matched against the profile's public field names by reflection, and
            // unknown names or fields that are not models are ignored.
            foreach (FieldInfo f in typeof(PostProcessingProfile).GetFields()) {
                if (!ForceOff.Contains(f.Name)) continue;
                PostProcessingModel m = f.GetValue(p) as PostProcessingModel;
                if (m != null) m.enabled = false;
            }
        }

        static PostProcessingProfile Profile(Camera cam) {
            PostProcessingBehaviour b = cam != null ? cam.GetComponent<PostProcessingBehaviour>() : null;
            return b != null ? b.profile : null;
        }

        // blend ist der Blendwert 0..1.
        public static void Tick(Camera cam, bool annoActive, float focusDist, float blend = 1f) {
            blend = Mathf.Clamp01(blend);
            bool dof = annoActive && Plugin.AnnoLight.Value;
            bool tint = annoActive && Enabled;
            // With both parts off, the profile goes back to its stored state, but force-off still
            // applies to whatever profile the camera has.
            if (!dof && !tint) { Restore(); ApplyForceOff(Profile(cam)); return; }
            PostProcessingProfile p = Profile(cam);
            if (p == null) return;
            // A different profile means the stored originals belong to the old one, so that one is
            // restored first and the new one's state is stored.
            if (p != profile) { Restore(); profile = p; saved = false; }
            if (!saved) Save();
            // g exists only when Enabled is set and k only when Plugin.AnnoLight is on. For
            // example, Strength 1 and blend 0.5 give g = 0.5 and k = 0.5.
            float g = tint ? Mathf.Clamp(Strength, 0f, 1.5f) * blend : 0f; // 0=aus
            float k = dof ? blend : 0f;                                      // Anteil der Diorama-Optik

            if (tint) {
                // Schärfe-Verlauf um den Fokuspunkt
                p.depthOfField.enabled = true;
                DepthOfFieldModel.Settings ds = oDofS;
                ds.focusDistance = Mathf.Max(1f, focusDist);
                // Aperture eases by blend squared from a nearly sharp 32 toward 2.8..0.9. With
                // Strength 1 and blend 0.5 it is 32 + (0.9 - 32) * 0.25 ≈ 24.2.
                ds.aperture = Mathf.Lerp(32f, Mathf.Lerp(2.8f, 0.9f, Mathf.Clamp01(Strength)), blend * blend);
                // Focal length grows with the square root of the focus distance. At 100 m with
                // Strength 1 it is 26 * 10 * 1.2 = 312, inside the 30..450 clamp.
                ds.focalLength = Mathf.Clamp(26f * Mathf.Sqrt(Mathf.Max(1f, focusDist)) * Mathf.Lerp(0.6f, 1.5f, Mathf.Clamp01(Strength / 1.5f)), 30f, 450f);
                ds.useCameraFov = false;
                ds.kernelSize = DepthOfFieldModel.KernelSize.VeryLarge;
                p.depthOfField.settings = ds;
            } else {
                p.depthOfField.enabled = oDof;
                p.depthOfField.settings = oDofS;
            }

            p.colorGrading.enabled = true;
            { ColorGradingModel.Settings cg = oGradeS; ColorGradingModel.BasicSettings b = cg.basic;
              // Grading always starts from the stored values, so with k and g both 1 saturation is
              // 1.32 times the original and exposure rises by 0.16, however many ticks ran.
              b.saturation = oGradeS.basic.saturation * (1f + 0.12f * k + 0.20f * g);
              b.contrast = oGradeS.basic.contrast * (1f + 0.05f * k + 0.08f * g);
              b.postExposure = oGradeS.basic.postExposure + 0.10f * k + 0.06f * g;
              b.temperature = oGradeS.basic.temperature + 6f * k;
              cg.basic = b; p.colorGrading.settings = cg; }

            if (dof) { try {
                p.bloom.enabled = true;
                BloomModel.Settings bs = oBloomS;
                BloomModel.BloomSettings bm = bs.bloom;
                // If bloom was originally off, it counts as zero intensity, so it fades in from
                // nothing toward 0.35 as k rises.
                float o = oBloom ? bm.intensity : 0f;
                bm.intensity = Mathf.Lerp(o, Mathf.Max(o, 0.35f), k);
                bm.threshold = 1.1f; bm.softKnee = 0.5f; bm.radius = Mathf.Max(bm.radius, 4f);
                bs.bloom = bm; p.bloom.settings = bs;
            } catch (Exception e) { Plugin.Quiet(e, "Miniature.cs:81"); } }
            else { p.bloom.enabled = oBloom; p.bloom.settings = oBloomS; }

            if (tint) {
                p.vignette.enabled = true;
                VignetteModel.Settings vs = oVigS;
                // The vignette works the same way; its target grows with Strength, so Strength 1.5
                // aims at 0.42.
                float o2 = oVig ? oVigS.intensity : 0f;
                vs.intensity = Mathf.Lerp(o2, Mathf.Max(o2, 0.28f * Strength), blend);
                vs.smoothness = 0.45f;
                p.vignette.settings = vs;
            } else {
                p.vignette.enabled = oVig;
                p.vignette.settings = oVigS;
            }
            ApplyForceOff(p);
            // Marks the profile as differing from its stored state; Restore writes nothing back
            // until this is set.
            applied = true;
        }

        /// <summary>
        /// saved means the o* fields hold the current profile's original state; applied means Tick
        /// has changed that profile since.
        /// </summary>
        static bool saved, applied;
        static bool oDof, oGrade, oVig, oBloom;
        static DepthOfFieldModel.Settings oDofS;
        static ColorGradingModel.Settings oGradeS;
        static VignetteModel.Settings oVigS;
        static BloomModel.Settings oBloomS;
        static void Save() {
            oDof = profile.depthOfField.enabled; oDofS = profile.depthOfField.settings;
            oGrade = profile.colorGrading.enabled; oGradeS = profile.colorGrading.settings;
            oVig = profile.vignette.enabled; oVigS = profile.vignette.settings;
            oBloom = profile.bloom.enabled; oBloomS = profile.bloom.settings;
            saved = true;
        }
        public static void Restore() {
            // Without a stored state there is nothing to write back, but applied is still cleared;
            // fog is left to ApplyForceOff.
            if (!applied || profile == null || !saved) { applied = false; return; }
            profile.depthOfField.enabled = oDof; profile.depthOfField.settings = oDofS;
            profile.colorGrading.enabled = oGrade; profile.colorGrading.settings = oGradeS;
            profile.vignette.enabled = oVig; profile.vignette.settings = oVigS;
            profile.bloom.enabled = oBloom; profile.bloom.settings = oBloomS;
            applied = false;
        }
    }
}
