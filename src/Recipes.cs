using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    // Selectable recipes. A building can declare alternative input/output sets in BDef.Recipes;
    // the player picks one and the choice follows the building (ZDO). With "Auto" the sim cycles
    // to whichever recipe's inputs are available.
    public class Recipe
    {
        public string Name;
        public int Age;
        public List<Need> In = new List<Need>();
        public Dictionary<string, int> Out = new Dictionary<string, int>();
        public int OutCap = -1;   // per-recipe stock cap override; -1 = BDef.OutCap
    }

    public static class Recipes
    {
        public const string Key = "anno_recipe";     // 0 = Auto, n = Recipes[n-1]
        static readonly Dictionary<ZDOID, int> current = new Dictionary<ZDOID, int>();

        // A recipe is open once the current Age reaches its own Age. DevTools.AllTiers opens
        // them all.
        public static bool Open(Recipe r) { return DevTools.AllTiers || Ages.Current >= r.Age; }

        public static int Choice(ZDO z, BDef d)
        {
            if (d.Recipes == null || z == null) return 0;
            // 0 is also what an unset key reads as, so a new building starts on Auto.
            int c = z.GetInt(Key, 0);
            // Out of range, or a recipe not open yet: Auto does the work instead of pinning to
            // a recipe the building cannot use.
            if (c < 0 || c > d.Recipes.Count || (c > 0 && !Open(d.Recipes[c - 1]))) return 0;
            return c;
        }

        public static void SetChoice(AnnoBuilding b, int c)
        {
            if (b == null || !b.Valid) return;
            // Ownership is claimed before writing so the value is set by the owner.
            b.NV.ClaimOwnership();
            b.NV.GetZDO().Set(Key, c);
            // Dropping the remembered Auto recipe means a later switch back to Auto starts from
            // the first recipe.
            current.Remove(b.Id);
        }

        // Same write for a building named only by id. Foreign ZDOs get taken over.
        public static void SetChoice(ZDOID uid, ZDO z, int c)
        {
            if (z == null || !z.IsValid()) return;
            if (z.GetOwner() != ZDOMan.GetSessionID()) z.SetOwner(ZDOMan.GetSessionID());
            z.Set(Key, c);
            current.Remove(uid);
        }

        // Next choice in the cycling order. Auto first, then recipes the current Age has
        // reached - locked recipes never enter the cycle.
        public static int NextChoice(BDef d, int c)
        {
            // With 2 recipes, n is 3 and c cycles through 0, 1, 2, 0, skipping locked recipes. The
            // loop ends at k == n back on c itself.
            int n = d.Recipes.Count + 1;          // choices 0..n-1, 0 = Auto
            for (int k = 1; k <= n; k++)
            {
                int i = (c + k) % n;
                if (i == 0 || Open(d.Recipes[i - 1])) return i;
            }
            return 0;
        }

        public static string ChoiceName(BDef d, int c)
        {
            return c == 0 ? "Auto" : d.Recipes[c - 1].Name;
        }

        public static int CapOf(BDef d, Recipe r)
        {
            return r == null || r.OutCap < 0 ? d.OutCap : r.OutCap;
        }

        // Every recipe output at its cap.
        public static bool Capped(BDef d, Recipe r)
        {
            int cap = CapOf(d, r);
            if (cap <= 0) return false;
            // A recipe with no outputs counts as capped, because All is true on an empty set.
            return r.Out.All(kv => Economy.Count(kv.Key) >= cap);
        }

        public static bool CanRun(BDef d, Recipe r)
        {
            return Open(r) && Economy.Has(r.In, 1) && !Capped(d, r);
        }

        // Recipe in effect now: the explicit choice, or - on Auto - the remembered recipe, switching
        // to the next one whenever it cannot run. The remembered recipe lives for this session only.
        public static Recipe Active(ZDOID uid, ZDO z, BDef d)
        {
            if (d.Recipes == null || d.Recipes.Count == 0) return null;
            int c = Choice(z, d);
            if (c > 0) return d.Recipes[c - 1];
            int cur;
            current.TryGetValue(uid, out cur);
            int n = d.Recipes.Count;
            // Clamps an index remembered under a different recipe count.
            cur = Mathf.Clamp(cur, 0, n - 1);
            // Starting at the remembered index makes Auto rotate fairly instead of always
            // preferring the first runnable recipe.
            for (int k = 0; k < n; k++)
            {
                int i = (cur + k) % n;
                if (CanRun(d, d.Recipes[i]))
                {
                    current[uid] = i;
                    return d.Recipes[i];
                }
            }
            // Nothing runnable right now. Fall back to the first recipe the current Age has
            // reached so the panel shows that era's set.
            return d.Recipes.FirstOrDefault(Open) ?? d.Recipes[0];
        }

        // Recipe ran: advance Auto to the next one for the next tick.
        public static void Done(ZDOID uid, ZDO z, BDef d)
        {
            if (d.Recipes != null && Choice(z, d) == 0)
            {
                int cur;
                current.TryGetValue(uid, out cur);
                // Advances past the recipe just run. Active then skips forward again if that
                // recipe cannot run.
                current[uid] = (cur + 1) % d.Recipes.Count;
            }
        }

        // Forgets the remembered Auto recipes.
        public static void Reset() { current.Clear(); }

        // Missing inputs of the recipe shown. On Auto, "missing" is listed per open recipe,
        // joined with "or".
        public static string Missing(ZDO z, BDef d, Recipe r)
        {
            // With an explicit choice, or with no recipe given, only one recipe is listed. A
            // missing r falls back to the first recipe.
            var scope = Choice(z, d) != 0 || r == null ? new List<Recipe> { r ?? d.Recipes[0] }
                : d.Recipes.Where(Open).ToList();
            return string.Join(" or ", scope
                .Select(x => string.Join(", ", x.In.Where(n => Economy.CountAny(n.Items) < n.Amount)
                    .Select(n => n.Label).ToArray()))
                .Where(s => s.Length > 0).Distinct().ToArray());
        }

        public static IEnumerable<Need> AllIn(BDef d)
        {
            // Buildings without recipe sets fall back to their single In/Out.
            return d.Recipes == null ? d.In : d.Recipes.SelectMany(r => r.In);
        }

        // Every item the building can produce under any recipe (whitelist for cart skipping etc.).
        public static IEnumerable<string> AllOut(BDef d)
        {
            return d.Recipes == null ? d.Out.Keys : d.Recipes.SelectMany(r => r.Out.Keys);
        }
    }

    // In-world cutscene: a sequence of captured camera poses (position, look point, vertical
    // FOV), played back over time with Catmull-Rom interpolation.
    public static class Cine
    {
        public struct Key { public float T; public Vector3 Pos, Look; public float Fov; }

        public static readonly List<Key> Keys = new List<Key>();
        static bool ease = true;
        public static bool Active;
        static float start, length;
        // Depth of field override for the current cutscene: <=0 leaves the distance fog alone,
        // >0 is the fog end in metres.
        public static float Dof = -1f;
        // Where the last frame pointed the camera.
        public static Vector3 LastPos, LastLook;
        public static float LastFov = 50f;
        // Look-down: blend between framing the last keyframe (0) and an overhead view (1).
        // LookMode forces it; on auto it follows the camera's height above the ground,
        // smoothed between LookH0 and LookH1.
        public static int LookMode = -1;       // -1: auto (height), 0: keyframe, 1: overhead
        public static float LookH0 = 6f, LookH1 = 40f;
        public static float LookBlend()
        {
            if (!Active) return 0f;
            if (LookMode >= 0) return LookMode;
            float a = LastPos.y - Util.Ground(LastPos);
            float t = Mathf.InverseLerp(LookH0, LookH1, a);
            // Smoothstep of the height fraction. For example, 23 m sits halfway between 6 and 40,
            // so t is 0.5 and the blend is 0.5.
            return t * t * (3f - 2f * t);
        }

        public static void Clear() { Keys.Clear(); Active = false; Target = null; }
        /// <summary>
        /// Only true while time remains. Active itself stays set after the end until Clear.
        /// </summary>
        public static bool Playing { get { return Active && Time.time - start < length; } }

        // Optional moving anchor: when set, the whole rig shifts with this transform from
        // where it was when playback began.
        public static Transform Target;
        static Vector3 targetStart, shift;

        public static void Add(float t, float px, float pz, float hy, float lx, float lz, float ly, float fov)
        {
            var p = new Vector3(px, 0f, pz);
            // Heights are given relative to the ground at each x/z, so keys stay above the
            // terrain.
            p.y = Util.Ground(p) + hy;
            var l = new Vector3(lx, 0f, lz); l.y = Util.Ground(l) + ly;
            Keys.Add(new Key { T = t, Pos = p, Look = l, Fov = fov });
            // Keys are kept sorted by time because Play and Apply assume ascending T.
            Keys.Sort((a, b) => a.T.CompareTo(b.T));
        }

        // Keyframe the camera where it stands, looking 12 m ahead; fov <= 0 takes the
        // camera's own.
        public static void AddFromCamera(float t, float fov)
        {
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null) return;
            var cc = cam.GetComponent<Camera>();
            Keys.Add(new Key
            {
                T = t, Pos = cam.position,
                Look = cam.position + cam.forward * 12f,
                Fov = fov > 0f ? fov : (cc != null ? cc.fieldOfView : 60f)
            });
            Keys.Sort((a, b) => a.T.CompareTo(b.T));
        }

        public static IEnumerator Play(bool smooth)
        {
            // Catmull-Rom needs at least two keys.
            if (Keys.Count < 2) yield break;
            ease = smooth;
            start = Time.time;
            shift = Vector3.zero;
            if (Target != null) targetStart = Target.position;
            // Time is measured from the first key, so key times need not start at 0.
            length = Keys[Keys.Count - 1].T - Keys[0].T;
            Active = true;
            while (Active && Time.time - start < length) yield return null;
        }

        // Catmull-Rom interpolation between the four keys around the current time.
        static Vector3 CR(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * ((2f * p1) + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        public static void Apply(Transform cam)
        {
            if (!Active || Keys.Count < 2) return;
            // Max keeps a zero-length path from dividing by zero.
            float u = Mathf.Clamp01((Time.time - start) / Mathf.Max(0.01f, length));
            if (ease) u = u * u * (3f - 2f * u);
            float t = Keys[0].T + u * length;
            int i = 0;
            while (i < Keys.Count - 2 && t > Keys[i + 1].T) i++;
            Key k1 = Keys[i], k2 = Keys[i + 1];
            // At the ends the neighbour key repeats the endpoint, which flattens the curve there.
            Key k0 = Keys[Mathf.Max(0, i - 1)], k3 = Keys[Mathf.Min(Keys.Count - 1, i + 2)];
            // Keys that share the same time get a 0.001 floor instead of a zero divisor.
            float seg = Mathf.Clamp01((t - k1.T) / Mathf.Max(0.001f, k2.T - k1.T));
            Vector3 pos = CR(k0.Pos, k1.Pos, k2.Pos, k3.Pos, seg);
            Vector3 look = CR(k0.Look, k1.Look, k2.Look, k3.Look, seg);
            if (Target != null)
            {
                // Ease the offset toward the target's displacement so a jumpy path is
                // smoothed rather than copied frame to frame.
                shift = Vector3.Lerp(shift, Target.position - targetStart,
                    1f - Mathf.Exp(-Time.deltaTime * 6f));
                pos += shift;
                look += shift;
            }
            float fov = Mathf.Lerp(k1.Fov, k2.Fov, seg * seg * (3f - 2f * seg));
            Vector3 dir = look - pos;
            // Keeps LookRotation from getting a zero vector when the look point sits on the
            // camera.
            if (dir.sqrMagnitude < 0.0001f) dir = cam.forward;
            cam.SetPositionAndRotation(pos, Quaternion.LookRotation(dir, Vector3.up));
            var c = cam.GetComponent<Camera>();
            if (c != null)
            {
                c.fieldOfView = fov;
                if (c.farClipPlane < 900f) c.farClipPlane = 900f;   // settlements are wide
            }
            LastPos = pos;
            LastLook = look;
            LastFov = fov;
        }
    }
}
