/*
 * Flies the camera from the pose saved by Begin toward a target pose that the caller passes to
 * Blend on every frame, and ends the flight once elapsed time reaches the duration. Begin stores
 * the start position, rotation, field of view and focus in static state. Blend eases focus, yaw,
 * pitch and log-distance separately, and arches the pitch upward mid-flight. It also pulls the
 * camera in front of blocking geometry and lifts it above ground or water.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    /// Camera flight between the third person view and the free aerial view.
    public static class ViewFlight
    {
        public enum Dir
        {
            None,
            /// Third person -> free aerial.
            Up,
            /// Free aerial -> third person, onto the player.
            Down
        }
        /// <summary>
        /// Extra pitch in degrees, scaled by sin² of T: zero at both ends, the full 16 at T = 0.5.
        /// </summary>
        private const float Arc = 16f;

        public static Dir Mode { get; private set; } = Dir.None;
        public static bool Flying => Mode != Dir.None;
        public static float T { get; private set; }
        public static float Ease { get; private set; }
        public static float Dist { get; private set; }

        /// <summary>
        /// Negative dur and pull mean unset: the first Blend computes dur, and pull takes the first
        /// wall distance as it is.
        /// </summary>
        private static float dur = -1f, pull = -1f, lift = 0f, elapsed = 0f;
        private static float maxDt = 0f;
        private static int frames = 0, lastFrame = 0;
        private static int blockMask;
        private static Vector3 aPos, aFocus;
        private static Quaternion aRot;
        private static float aFov;

        /// Layers that block the camera.
        private static int BlockMask
        {
            get
            {
                // The first access always stores a nonzero mask, so if no camera instance exists
                // then, the fallback layers are kept.
                if (blockMask != 0) return blockMask;
                try
                {
                    var f = AccessTools.Field(typeof(GameCamera), "m_blockCameraMask");
                    if (f != null && GameCamera.instance != null) blockMask = (int)(LayerMask)f.GetValue(GameCamera.instance);
                }
                catch { }
                if (blockMask == 0)
                    blockMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
                return blockMask;
            }
        }

        public static bool Enabled => Plugin.ViewTransition == null || Plugin.ViewTransition.Value;

        public static float Look
        {
            get { return Mode == Dir.Up ? Ease : (Mode == Dir.Down ? 1f - Ease : 0f); }
        }

        public static void Begin(Dir d, Transform cam, Vector3 focus)
        {
            Mode = Dir.None;
            if (!Enabled || cam == null || Cine.Active) return;
            var c = cam.GetComponent<Camera>();
            aPos = cam.position; aRot = cam.rotation;
            aFov = c != null ? c.fieldOfView : 60f;
            aFocus = focus;
            // A focus closer than one unit gives no usable orbit, so a point 1.5 units ahead of
            // the camera is used instead.
            if ((aFocus - aPos).sqrMagnitude < 1f) aFocus = aPos + aRot * Vector3.forward * 1.5f;
            pull = -1f;
            lift = 0f;
            elapsed = 0f;
            Features.Use("viking.flight");
            Dist = (aFocus - aPos).magnitude;
            dur = -1f;
            frames = 0;
            maxDt = 0f;
            lastFrame = 0;
            T = 0f;
            Ease = 0f;
            Mode = d;
        }

        public static void Stop() { Mode = Dir.None; }

        public static bool Blend(ref Vector3 pos, ref Quaternion rot, ref float fov, Vector3 bFocus)
        {
            if (Mode == Dir.None) return false;
            if ((bFocus - pos).sqrMagnitude < 1f) bFocus = pos + rot * Vector3.forward * 1.5f;
            Orbit(aFocus - aPos, out var aDist, out var aYaw, out var aPitch);
            Orbit(bFocus - pos, out var bDist, out var bYaw, out var bPitch);

            // Duration grows with the zoom ratio and the focus travel, clamped to 0.7–1.7 s; 5 to
            // 50 units with no travel gives 0.55 + 0.22 × ln 10 ≈ 1.06 s.
            if (dur < 0f)
            {
                var between = Vector3.Distance(aFocus, bFocus);
                dur = Mathf.Clamp(0.55f + 0.22f * Mathf.Abs(Mathf.Log(bDist / aDist)) + between / 450f, 0.7f, 1.7f);
            }
            // Time advances once per new frame, by at most 1/30 s, so a long frame skips little of
            // the flight; the first call after Begin adds none.
            if (lastFrame != Time.frameCount && lastFrame != 0)
                elapsed += Mathf.Min(Time.unscaledDeltaTime, 1f / 30f);
            float raw = elapsed / dur;
            if (raw >= 1f || float.IsNaN(raw))
            {
                Plugin.Log("[Flight] " + Mode + " " + dur.ToString("0.00") + " s, " + frames + " frames, slowest " + (maxDt * 1000f).ToString("0") + " ms");
                Mode = Dir.None; T = 1f; Ease = 1f;
                // Returning false on completion leaves the caller's own target pose in place.
                return false;
            }
            if (lastFrame != Time.frameCount)
            {
                lastFrame = Time.frameCount;
                frames++;
                if (frames > 1) maxDt = Mathf.Max(maxDt, Time.unscaledDeltaTime);
            }
            T = Mathf.Max(0f, raw);
            float r = Mode == Dir.Up ? Launch(T) : InOutCubic(T);
            // Pitch runs 35% ahead of T on Up, and on Down starts only at T = 0.2.
            float rot2 = Mode == Dir.Up ? Launch(Mathf.Clamp01(T * 1.35f)) : InOutCubic(Mathf.Clamp01((T - 0.2f) / 0.8f));
            float arc = Mathf.Sin(Mathf.PI * T);
            arc *= arc;

            Ease = r;
            var focus = Vector3.LerpUnclamped(aFocus, bFocus, r);
            float yaw = Mathf.LerpAngle(aYaw, bYaw, r);
            float pitch = Mathf.Min(82f, Mathf.Lerp(aPitch, bPitch, rot2) + Arc * arc);
            // Distance is eased in log space, so zoom feels even: 5 to 50 at r = 0.5 gives √250 ≈
            // 15.8, not 27.5.
            float distBase = Mathf.Exp(Mathf.Lerp(Mathf.Log(aDist), Mathf.Log(bDist), r));

            var rotAim = Quaternion.Euler(pitch, yaw, 0f);
            var back = -(rotAim * Vector3.forward);
            // Weight of wall avoidance: on Up it is full until T = 0.45 and gone by 0.9, and on
            // Down it starts at 0.1 and is full by 0.5.
            float dampen = Mode == Dir.Up ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 0.9f, T)) : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.1f, 0.5f, T));
            var pivot = focus;
            pivot.y = Mathf.Max(pivot.y, Util.Ground(pivot) + 1.4f);
            float wall = distBase;
            if (dampen > 0.001f && Physics.SphereCast(pivot, 0.3f, back, out var hit, distBase, BlockMask, QueryTriggerInteraction.Ignore))
                wall = Mathf.Max(0.4f, hit.distance - 0.25f);
            float dt = Mathf.Max(0.0001f, Time.unscaledDeltaTime);
            // Pull-in jumps at once when a wall comes closer, and eases back out at rate 7 per
            // second.
            pull = wall < pull || pull < 0f ? wall : Mathf.Lerp(pull, wall, 1f - Mathf.Exp(-7f * dt));
            float d = Mathf.Lerp(distBase, Mathf.Min(distBase, pull), dampen);
            var cam = focus + back * d;

            // qA and qB are each rotation relative to its pure orbit aim; slerping them onto
            // rotAim carries any extra tilt or roll across the flight.
            var qA = Quaternion.Inverse(Quaternion.Euler(aPitch, aYaw, 0f)) * aRot;
            var qB = Quaternion.Inverse(Quaternion.Euler(bPitch, bYaw, 0f)) * rot;
            var qLook = Mode == Dir.Up ? Launch(Mathf.Clamp01(T / 0.6f)) : InOutCubic(Mathf.Clamp01((T - 0.35f) / 0.65f));
            var look = rotAim * Quaternion.Slerp(qA, qB, qLook);

            // The floor starts at water level (or -999 with no zone system) and then rises to the
            // highest hit of a downward cast that spans from 80 above the camera to 40 below it.
            float floor = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -999f;
            var castFrom = new Vector3(cam.x, cam.y + 80f, cam.z);
            if (Physics.SphereCast(castFrom, 0.9f, Vector3.down, out var hit2, 120f, BlockMask, QueryTriggerInteraction.Ignore))
                floor = Mathf.Max(floor, hit2.point.y);
            else
                floor = Mathf.Max(floor, Util.Ground(cam));
            float want = Mathf.Max(0f, floor + 1.4f - cam.y);
            // Lift rises fast (rate 16) and falls slowly (rate 3), and the arc scales it to zero
            // at both ends of the flight.
            lift = want > lift
                ? Mathf.Lerp(lift, want, 1f - Mathf.Exp(-16f * dt))
                : Mathf.Lerp(lift, want, 1f - Mathf.Exp(-3f * dt));
            cam.y += lift * arc;

            pos = cam;
            rot = look;
            fov = Mathf.Lerp(aFov, fov, r);
            Dist = d;
            return true;
        }

        private static void Orbit(Vector3 d, out float dist, out float yaw, out float pitch)
        {
            dist = Mathf.Max(0.5f, d.magnitude);
            yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            pitch = -Mathf.Asin(Mathf.Clamp(d.y / dist, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public static float Launch(float t)
        {
            t = Mathf.Clamp01(t);
            float u = 1f - t;
            // This ease-out has zero slope at both ends; t = 0.5 gives 1 − 0.125 × 2.5 = 0.6875.
            return 1f - u * u * u * (1f + 3f * t);
        }

        public static float InCubic(float t) { t = Mathf.Clamp01(t); return t * t * t; }
        public static float OutQuart(float t) { t = 1f - Mathf.Clamp01(t); return 1f - t * t * t * t; }
        public static float OutCubic(float t) { t = 1f - Mathf.Clamp01(t); return 1f - t * t * t; }

        public static float InOutCubic(float t)
        {
            t = Mathf.Clamp01(t);
            return t < .5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) / 2f;
        }

        public static float OutBack(float t)
        {
            t = Mathf.Clamp01(t) - 1f;
            // Goes from 0 at t = 0 to 1 at t = 1, rising above 1 after about t = 0.35 before it
            // settles.
            return 1f + 2.9f * t * t * t + 1.9f * t * t;
        }

        public static float InBack(float t)
        {
            t = Mathf.Clamp01(t);
            // Dips below 0 before it rises; t = 0.3 gives 0.0702 − 0.144 ≈ −0.074, and t = 1 gives
            // 1.
            return 2.6f * t * t * t - 1.6f * t * t;
        }
    }
}
