/*
 * Builds lightweight visual copies of the game's ship prefabs so that computed ship positions
 * become visible in the world: own ships, remote multiplayer ships, raid ships, circling fishing
 * rafts and plank piers at harbour sites. Update uses mark-and-sweep: it clears every view's Seen
 * flag, each Show call marks its key, and afterwards every unmarked view is destroyed. Make clones
 * a prefab with network initialisation suppressed and physics, scripts, audio and particles turned
 * off, and both Show and BuildPier rely on it. SimDist reads and writes the game's
 * m_simulationDistance through reflection, whether it is a plain number or a struct of near, far
 * and classic fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>Leichte Schiffs-Ansichten (ohne ZNetView/Save) – zeigen die berechneten Schiffe.</summary>
    public static class ShipViews
    {
        /// <summary>
        /// Yaw starts as NaN so that the first Show snaps to the target heading instead of turning
        /// towards it. SailUp starts true, so the first Show for a ship at rest hides its sail.
        /// Seed shifts the bobbing phase per view.
        /// </summary>
        class View { public GameObject Go; public int Kind; public bool Seen; public float Yaw = float.NaN; public float Seed; public string Prefab; public GameObject Sail; public GameObject Cloth; public bool SailUp = true; }
        /// <summary>
        /// Keys carry a source prefix ("own:", "mp:", "raid:", "fish:"), so ids from different
        /// sources cannot collide.
        /// </summary>
        static readonly Dictionary<string, View> views = new Dictionary<string, View>();
        /// <summary>
        /// Filled by Show for every shown key, even beyond Range, and emptied at the start of each
        /// Update, so it only holds the latest pass.
        /// </summary>
        public static readonly Dictionary<string, Vector3> Positions = new Dictionary<string, Vector3>();

        /// <summary>
        /// Horizontal distance from the eye beyond which no view object is kept.
        /// </summary>
        const float Range = 650f;
        static FieldInfo fForce, fCloth;

        /// <summary>Transform der sichtbaren Schiffs-Ansicht oder null.</summary>
        public static Transform Find(string key)
        {
            // Returns null both when the key is unknown and when Unity has already destroyed its
            // GameObject.
            View v; return views.TryGetValue(key, out v) && v.Go != null ? v.Go.transform : null;
        }
        public static string KeyList { get { return string.Join(",", views.Keys.ToArray()); } }
        public static void Clear()
        {
            // Also empties noPier, so sites where a pier could not be built are tried again
            // afterwards.
            foreach (View v in views.Values) if (v.Go != null) UnityEngine.Object.Destroy(v.Go);
            views.Clear();
            foreach (GameObject p in piers.Values) if (p != null) UnityEngine.Object.Destroy(p);
            piers.Clear(); noPier.Clear(); Positions.Clear();
        }

        static Vector3 Eye
        {
            get
            {
                // In AnnoMode the camera focus stands in for the player, so ships near the viewed
                // area are shown.
                if (AnnoMode.Active) return AnnoMode.Focus;
                Player p = Player.m_localPlayer; return p != null ? p.transform.position : Vector3.zero;
            }
        }

        public static void Update()
        {
            if (!AnnoWorld.Loaded || ZNetScene.instance == null || Player.m_localPlayer == null) return;
            // Start of the mark phase; only views that get a Show call in this pass survive the
            // sweep at the end.
            foreach (View v in views.Values) v.Seen = false;
            Positions.Clear();
            Vector3 eye = Eye;

            // eigene Schiffe
            foreach (ShipData d in Ships.All)
            {
                Vector3 dock; float dyaw; Ships.DockOf(d, out dock, out dyaw);
                // A ship in phase 7 with no path and no dock has no place to be drawn, so it gets
                // no view.
                if (d.Phase == 7 && d.Path.Count == 0 && dock == Vector3.zero) continue;
                float yaw; Vector3 pos;
                // Only phases for which HasPath is true get a path; the others are posed from the
                // dock alone.
                List<Vector2> path = Ships.HasPath(d.Phase) ? Ships.PathOf(d.Path) : null;
                Ships.Pose(d.Phase, d.T, d.Dur, path, dock, dyaw, out pos, out yaw);
                Show("own:" + d.Id, Ships.Kind(d.Kind).Prefab, d.Kind, pos, yaw, Ships.Moving(d.Phase), eye);
            }
            // fremde Schiffe (Multiplayer) — extrapoliert mit der eingebauten Uhr zwischen den Positionsnachrichten
            foreach (KeyValuePair<string, Ships.RemoteShip> kv in Ships.Remote)
            {
                Ships.RemoteShip r = kv.Value;
                float yaw; Vector3 pos;
                // Remote poses move forward by the seconds since the message arrived: with T = 10
                // and a message received 2 s ago, the ship is posed at T = 12.
                Ships.Pose(r.Phase, r.T + (Time.time - r.Recv), r.Dur, r.Path, r.Dock, r.DockYaw, out pos, out yaw);
                Show("mp:" + kv.Key, Ships.Kind(r.Kind).Prefab, r.Kind, pos, yaw, Ships.Moving(r.Phase), eye);
            }
            // Raid-Schiff
            foreach (ExpeditionData e in Expeditions.All)
            {
                Vector3 pos; float yaw; bool moving;
                if (!Expeditions.RaidShip(e, out pos, out yaw, out moving)) continue;
                // The raid ship's kind depends on the current age: kind 2 from age 2 on, kind 1
                // before.
                int k = Ages.Current >= 2 ? 2 : 1;
                Show("raid:" + e.Id, Ships.Kind(k).Prefab, k, pos, yaw, moving, eye);
            }
            // Angler-Flöße: kurze Kreiskurve vor dem Fischer
            FishingBoats(eye);
            // Stege an den Hafen-Standorten
            try { Piers(eye); }
            catch (Exception e) { Plugin.Warn("[Schiffe] Steg: " + e.Message); }
            // The keys are copied with ToList first, because removing entries while enumerating
            // the dictionary would throw.
            foreach (string k in views.Where(kv => !kv.Value.Seen).Select(kv => kv.Key).ToList())
            {
                if (views[k].Go != null) UnityEngine.Object.Destroy(views[k].Go);
                views.Remove(k);
            }
        }

        /// <summary>Kreisende Angler-Flöße vor eigenen (besetzten) und fremden Fischern.</summary>
        static void FishingBoats(Vector3 eye)
        {
            // Own buildings and those of other players are handled the same way apart from the
            // worker check below.
            foreach (List<AnnoBuilding> pool in new[] { AnnoBuilding.All, AnnoBuilding.Others })
                foreach (AnnoBuilding b in pool)
                {
                    if (b == null || !b.Valid || b.Type != BType.Fischer) continue;
                    // An own fisher needs a worker before its raft appears; a foreign fisher
                    // always gets one.
                    if (!b.Foreign && !b.HasWorker) continue;
                    Vector3 q; float yaw;
                    if (!Coast.GetBerth(b.NV.GetZDO(), out q, out yaw)) continue;
                    // Turns the berth yaw by -90° to get the direction out to sea; the fishing
                    // spot lies 16 m further that way.
                    Vector3 seaward = Quaternion.Euler(0, yaw - 90f, 0) * Vector3.forward;
                    Vector3 c = q + seaward * 16f;                    // Angelplatz: etwas weiter draußen, ruhig
                    // Gives each fisher its own phase from its id: id 200 gives 200 % 97 = 6,
                    // times 0.37 = 2.22.
                    float seed = (b.Id.ID % 97) * 0.37f;
                    float tt = Time.time * 0.05f + seed;
                    // tt grows by 0.05 per second, so one base lap takes about 20 s, and the sine
                    // term speeds up and slows down the angle by up to ±0.6 rad.
                    float a = tt * Mathf.PI * 2f + Mathf.Sin(tt * 5f) * 0.6f;
                    Vector3 p = c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 9f;
                    // If the point on the 9 m circle lies on terrain higher than 0.8 below the
                    // water level, the raft falls back to the berth.
                    if (Coast.H(p.x, p.z) > AnnoWorld.Water - 0.8f) p = q; // nie auf die Wiese tauchen
                    float heading = -a * Mathf.Rad2Deg;
                    // Kind 0 supplies the raft's height offset in Show.
                    Show("fish:" + b.Id, "Raft", 0, p, heading, true, eye);
                }
        }

        /// <summary>Stege bauen: Brett-Brücke vom Land zum Wasser mit Holzpfosten (Vanilla-Bauteile, ohne Physik-Logs).</summary>
        static readonly Dictionary<int, GameObject> piers = new Dictionary<int, GameObject>();
        /// <summary>
        /// Sites whose pier could not be built; they are skipped until Clear empties this set.
        /// </summary>
        static readonly HashSet<int> noPier = new HashSet<int>();
        /// <summary>
        /// Only discovered clan, trader and Dvergr sites with a port within 520 m of the eye get a
        /// pier. Each pier is built once and kept while its site stays in range. Piers for sites
        /// that leave the wanted set are destroyed in the loop at the end.
        /// </summary>
        static void Piers(Vector3 eye)
        {
            HashSet<int> want = new HashSet<int>();
            foreach (SiteData s in Sites.All)
            {
                if (!s.Discovered || (s.Kind != Sites.Clan && s.Kind != Sites.Trader && s.Kind != Sites.Dvergr)) continue;
                Vector3 port;
                if (!Coast.Port(s, out port)) continue;
                Vector3 d = port - eye; d.y = 0;
                if (d.magnitude > 520f) continue;
                want.Add(s.Id);
                if (!piers.ContainsKey(s.Id) && !noPier.Contains(s.Id))
                {
                    GameObject pier = BuildPier(port);
                    if (pier == null) noPier.Add(s.Id); else piers[s.Id] = pier;
                }
            }
            // Removes piers that were not wanted in this pass; noPier entries stay.
            foreach (int k in piers.Keys.Where(k => !want.Contains(k)).ToList())
            {
                if (piers[k] != null) UnityEngine.Object.Destroy(piers[k]);
                piers.Remove(k);
            }
        }
        /// <summary>Brücke vom Ufer bis aufs Wasser, mit Pfählen bis unters Wasser — kein schwebender Steg.</summary>
        static GameObject BuildPier(Vector3 port)
        {
            // The port is taken to lie on water; the pier runs from the nearest land back towards
            // it.
            float water = AnnoWorld.Water;
            // nächstes Ufer rund um den Hafen suchen
            Vector3 dir = Vector3.zero; float shore = float.MaxValue;
            // Casts 24 rays 15° apart and walks each outward in 2 m steps from 4 m to 70 m. The
            // first point higher than 0.4 m above the water counts as shore for that ray, and the
            // shortest such distance wins.
            for (int a = 0; a < 24; a++)
            {
                float ang = a * Mathf.PI * 2f / 24f;
                Vector3 dd = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                for (float r = 4f; r <= 70f; r += 2f)
                {
                    Vector3 p = port + dd * r;
                    if (Coast.H(p.x, p.z) > water + 0.4f)
                    {
                        if (r < shore) { shore = r; dir = dd; }
                        break;
                    }
                }
            }
            // No land found within 70 m in any direction, so no pier.
            if (shore == float.MaxValue) return null;
            // Start: 2 m hinter der Uferlinie an Land
            Vector3 start = port + dir * shore + dir * 2f;
            Vector3 en = port + dir * 7f;                      // Steg geht etwas aufs Wasser
            float len = Vector3.Distance(new Vector3(start.x, 0, start.z), new Vector3(en.x, 0, en.z));
            if (len < 4f) return null;
            GameObject go = new GameObject("AnnoPier");
            // Faces from the shore back towards the port; local x of this rotation is the pier's
            // width.
            Quaternion f = Quaternion.LookRotation(-dir);
            // The deck sits 1.1 m above the water level, not on the terrain.
            float deckY = water + 1.1f;
            int segs = Mathf.CeilToInt(len / 2f);              // 2-m-Segmente, oberflächennah
            for (int i = 0; i < segs; i++)
            {
                // Segment centres lie 1, 3, 5 … metres seaward of the start point.
                Vector3 p = start - dir * (1f + i * 2f);
                foreach (float o in new[] { -1f, 1f })
                    Part(go, "wood_floor", p + f * new Vector3(o, 0, 0) + Vector3.up * deckY, f);
                // Piles go on even segments only, 2 m to each side, three stacked at 1, 3 and 5 m
                // below the deck.
                if (i % 2 == 0)                                 // Pfähle nur alle 4 m (Performance)
                    foreach (float o in new[] { -2f, 2f })
                        for (int j = 0; j < 3; j++)             // 3 Pfähle tief – reichen bis unter das Wasser
                            Part(go, "wood_pole2", p + f * new Vector3(o, 0, 0) + Vector3.up * (deckY - 1f - j * 2f),
                                Quaternion.identity);
            }
            return go;
        }
        static void Part(GameObject root, string prefab, Vector3 pos, Quaternion rot)
        {
            // Parts keep their colliders (solid = true), so the pier can be walked on.
            GameObject g = Make(prefab, true); if (g == null) return;   // solid: Steg/Pfahl sind Colliders
            // Parenting without keeping the world position; the world pose is set right after, so
            // the parent's transform does not matter.
            g.transform.SetParent(root.transform, false);
            g.transform.SetPositionAndRotation(pos, rot);
        }

        /// <summary>Vanilla-Prefab kinematisch & ohne Physik klonen.</summary>
        static GameObject Make(string prefab, bool solid = false)
        {
            // Returns null for prefab names the scene does not know; callers skip the piece.
            GameObject p = ZNetScene.instance.GetPrefab(prefab);
            if (p == null) return null;
            if (fForce == null) fForce = AccessTools.Field(typeof(ZNetView), "m_forceDisableInit");
            // The static flag is only set for the Instantiate call and cleared in finally, so a
            // failing Instantiate cannot leave it on for other objects.
            if (fForce != null) fForce.SetValue(null, true);            // ZNetView.Awake bricht sonst ab
            GameObject go;
            try { go = UnityEngine.Object.Instantiate(p); }
            finally { if (fForce != null) fForce.SetValue(null, false); }
            go.name = "AnnoShip_" + prefab;
            // Rigidbodies become kinematic without collisions, so physics does not move the
            // copies.
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true)) { rb.isKinematic = true; rb.detectCollisions = false; }
            // Kollider aus — außer solid (Steg/Pfahl)
            if (!solid) foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            // Disables every script, including the Ship component, so the copy does no game logic
            // of its own.
            foreach (MonoBehaviour m in go.GetComponentsInChildren<MonoBehaviour>(true)) m.enabled = false;
            foreach (AudioSource a in go.GetComponentsInChildren<AudioSource>(true)) a.enabled = false;
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // emission is a struct wrapper; setting enabled on it still changes the particle
                // system.
                var em = ps.emission; em.enabled = false;
            }
            return go;
        }

        static float WaterAt(Vector3 p)
        {
            // Falls back to the world water level when the lookup throws or returns a value at or
            // below -1000.
            try { float w = Floating.GetWaterLevel(p, ref wv); if (w > -1000f) return w; }
            catch (Exception e) { Plugin.Quiet(e, "Ships.cs:1006"); }
            return AnnoWorld.Water;
        }
        /// <summary>
        /// Passed by ref to GetWaterLevel and kept between calls.
        /// </summary>
        static WaterVolume wv;

        static void Show(string key, string prefab, int kind, Vector3 pos, float yaw, bool moving, Vector3 eye)
        {
            // A zero position means no usable pose, so neither a view nor an entry in Positions is
            // made.
            if (pos == Vector3.zero) return;
            Vector3 d = pos - eye; d.y = 0;
            // Stored before the range check so that callers can see ships that are too far away to
            // draw.
            Positions[key] = pos;
            if (d.magnitude > Range) return;
            View v; GameObject go;
            // A view is rebuilt when it is missing, destroyed, or its prefab changed, such as a
            // raid ship switching kind with the age.
            if (!views.TryGetValue(key, out v) || v.Go == null || v.Prefab != prefab)
            {
                if (v != null && v.Go != null) UnityEngine.Object.Destroy(v.Go);
                go = Make(prefab); if (go == null) return;
                // A random seed between 0 and 10 keeps neighbouring ships from bobbing in step.
                v = new View { Go = go, Kind = kind, Seed = UnityEngine.Random.Range(0f, 10f), Prefab = prefab };
                Ship sh = go.GetComponent<Ship>();
                // Rafts have no sail; the cloth object is kept only if it is a different object
                // from the sail.
                if (sh != null && prefab != "Raft")
                {
                    v.Sail = sh.m_sailObject;
                    try
                    {
                        if (fCloth == null) fCloth = AccessTools.Field(typeof(Ship), "m_sailCloth");
                        Component c = fCloth != null ? fCloth.GetValue(sh) as Component : null;
                        if (c != null && c.gameObject != v.Sail) v.Cloth = c.gameObject;
                    }
                    catch (Exception e) { Plugin.Quiet(e, "Ships.cs:1033"); }
                }
                views[key] = v;
            }
            v.Seen = true;
            // Segel nur während der Fahrt
            if (v.SailUp != moving)
            {
                v.SailUp = moving;
                if (v.Sail != null) v.Sail.SetActive(moving);
                if (v.Cloth != null) v.Cloth.SetActive(moving);
            }
            if (float.IsNaN(v.Yaw)) v.Yaw = yaw;
            // Turns towards the target heading at 25°/s while moving and 40°/s at rest.
            v.Yaw = Mathf.MoveTowardsAngle(v.Yaw, yaw, (moving ? 25f : 40f) * Time.deltaTime);
            float t = Time.time + v.Seed;
            // Height is the water level at the position plus the kind's offset, with a 0.06 m sine
            // bob.
            float wave = WaterAt(pos) + Ships.Kind(kind).YOff + Mathf.Sin(t * 0.9f) * 0.06f;
            // Rolls up to 2.2° while moving and 1.2° at rest; pitch uses 1.4° and 0.6° with its
            // own frequency.
            float roll = Mathf.Sin(t * 0.7f) * (moving ? 2.2f : 1.2f);
            float pitch = Mathf.Sin(t * 0.53f + 1f) * (moving ? 1.4f : 0.6f);
            v.Go.transform.SetPositionAndRotation(new Vector3(pos.x, wave, pos.z), Quaternion.Euler(pitch, v.Yaw, roll));
        }

        /// <summary>Diag: Segel-Zustand je Schiff (Name, im Strukturbaum gesucht, aktiv).</summary>
        public static string SailInfo()
        {
            // One line per live view, listing every child whose name contains "sail" with + or -
            // for whether it is active in the hierarchy.
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, View> kv in views)
            {
                if (kv.Value.Go == null) continue;
                sb.Append(kv.Key + " " + kv.Value.Prefab + " up=" + kv.Value.SailUp
                    + " sail=" + (kv.Value.Sail != null ? kv.Value.Sail.name + ":" + kv.Value.Sail.activeSelf : "-")
                    + " cloth=" + (kv.Value.Cloth != null ? kv.Value.Cloth.name + ":" + kv.Value.Cloth.activeSelf : "-")
                    + " parts=");
                foreach (Transform t in kv.Value.Go.GetComponentsInChildren<Transform>(true))
                    if (t.name.ToLowerInvariant().Contains("sail")) sb.Append(t.name + (t.gameObject.activeInHierarchy ? "+" : "-") + ",");
                sb.Append("\n");
            }
            return sb.ToString();
        }

        /// <summary>Modus „Schiff/Boot": klickbare Schiffe (eigene). Rückgabe key (own:&lt;id&gt;) oder null.</summary>
        public static string Pick(Camera cam, Vector2 mouse, float px = 40f)
        {
            // Compares squared pixel distances; with the default 40 px only clicks within 40 px of
            // a ship count, and the nearest one wins.
            string best = null; float bd = px * px;
            foreach (KeyValuePair<string, View> kv in views)
            {
                // Only own ships can be picked.
                if (kv.Value.Go == null || !kv.Key.StartsWith("own:")) continue;
                // Aims 2 m above the ship's pivot; a negative z means the point is behind the
                // camera.
                Vector3 s = In.WorldToScreen(cam, kv.Value.Go.transform.position + Vector3.up * 2f);
                if (s.z < 0f) continue;
                float d = (new Vector2(s.x, s.y) - mouse).sqrMagnitude;
                if (d < bd) { bd = d; best = kv.Key; }
            }
            return best;
        }
    }

    /// <summary>
    /// Simulationsbereich (m_simulationDistance von ZoneSystem und ZNet) per Reflection auslesen und setzen.
    /// </summary>
    public static class SimDist
    {
        /// <summary>
        /// Includes non-public instance fields, because the simulation distance fields are accessed
        /// here regardless of visibility.
        /// </summary>
        const BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>Diag: m_simulationDistance von ZoneSystem und ZNet als Text.</summary>
        public static string Describe()
        {
            // A primitive value is printed directly; a struct value is printed as each of its
            // fields with its value.
            StringBuilder sb = new StringBuilder();
            foreach (object t in new object[] { ZoneSystem.instance, ZNet.instance })
            {
                if (t == null) continue;
                FieldInfo f = t.GetType().GetField("m_simulationDistance", BF);
                if (f == null) { sb.Append(t.GetType().Name + ": no field; "); continue; }
                object v = f.GetValue(t);
                sb.Append(t.GetType().Name + ".m_simulationDistance (" + f.FieldType.Name + ") = ");
                if (v == null) { sb.Append("null; "); continue; }
                if (v.GetType().IsPrimitive) { sb.Append(v + "; "); continue; }
                foreach (FieldInfo inner in v.GetType().GetFields(BF))
                    sb.Append(inner.Name + "=" + inner.GetValue(v) + " ");
                sb.Append("; ");
            }
            return sb.ToString();
        }
        /// <summary>
        /// Raises the near and far values but never lowers them, and switches classic off. A
        /// primitive field is simply set to near.
        /// </summary>
        public static void Set(int near, int far)
        {
            foreach (object t in new object[] { ZoneSystem.instance, ZNet.instance })
            {
                if (t == null) continue;
                FieldInfo f = t.GetType().GetField("m_simulationDistance", BF);
                if (f == null) continue;
                object v = f.GetValue(t);
                if (v == null) continue;
                if (v.GetType().IsPrimitive) { f.SetValue(t, Convert.ChangeType(near, v.GetType())); continue; }
                foreach (FieldInfo inner in v.GetType().GetFields(BF))        // {m_near,m_far,m_classic}
                {
                    string n = inner.Name.ToLowerInvariant();
                    if (n.Contains("classic") && inner.FieldType == typeof(bool)) { inner.SetValue(v, false); continue; }
                    int want = n.Contains("near") ? near : n.Contains("far") ? far : -1;
                    // With far at 3 and 5 wanted the field becomes 5; at 6 it stays 6.
                    if (want >= 0 && inner.FieldType.IsPrimitive && Convert.ToInt32(inner.GetValue(v)) < want)
                        inner.SetValue(v, Convert.ChangeType(want, inner.FieldType));
                }
                // GetValue returns a boxed copy of a struct, so the changes only reach the game
                // object when the box is written back.
                if (v.GetType().IsValueType) f.SetValue(t, v);               // Struct wieder zurückschreiben
            }
        }
        /// <summary>Aktuelle Werte auslesen: ZoneSystem.m_simulationDistance ist Int32, bei anderen Ständen {m_near,m_far}.</summary>
        public static void Get(out int near, out int far)
        {
            // -1 means not found; a struct source with a near value stops the search, while a
            // primitive source can still be overwritten by a later one.
            near = -1; far = -1;
            foreach (object t in new object[] { ZoneSystem.instance, ZNet.instance })
            {
                if (t == null) continue;
                FieldInfo f = t.GetType().GetField("m_simulationDistance", BF);
                if (f == null) continue;
                object v = f.GetValue(t);
                if (v == null) continue;
                if (v.GetType().IsPrimitive) { near = Convert.ToInt32(v); }
                else
                {
                    foreach (FieldInfo inner in v.GetType().GetFields(BF))
                    {
                        if (!inner.FieldType.IsPrimitive || inner.FieldType == typeof(bool)) continue;
                        string n = inner.Name.ToLowerInvariant();
                        if (n.Contains("near")) near = Convert.ToInt32(inner.GetValue(v));
                        else if (n.Contains("far")) far = Convert.ToInt32(inner.GetValue(v));
                    }
                    if (near >= 0) break;
                }
            }
            // Sources without a far value get near + 1, the same gap Ensure uses.
            if (near >= 0 && far < 0) far = near + 1;
        }
        /// <summary>Exakt setzen (auch runter) — zum sauberen Eingrenzen.</summary>
        public static void SetExact(int near, int far)
        {
            // Unlike Set, writes both values even when they are lower and leaves the classic flag
            // alone.
            foreach (object t in new object[] { ZoneSystem.instance, ZNet.instance })
            {
                if (t == null) continue;
                FieldInfo f = t.GetType().GetField("m_simulationDistance", BF);
                if (f == null) continue;
                object v = f.GetValue(t);
                if (v == null) continue;
                if (v.GetType().IsPrimitive) { f.SetValue(t, Convert.ChangeType(near, v.GetType())); continue; }
                foreach (FieldInfo inner in v.GetType().GetFields(BF))
                    if (inner.FieldType.IsPrimitive && inner.FieldType != typeof(bool))
                    {
                        string n = inner.Name.ToLowerInvariant();
                        int want = n.Contains("near") ? near : n.Contains("far") ? far : -1;
                        if (want >= 0) inner.SetValue(v, Convert.ChangeType(want, inner.FieldType));
                    }
                if (v.GetType().IsValueType) f.SetValue(t, v);
            }
        }

        /// <summary>
        /// Reading looks at ZoneSystem only and is false when no classic flag exists; writing
        /// changes it on both objects.
        /// </summary>
        public static bool Classic
        {
            get
            {
                ZoneSystem z = ZoneSystem.instance; if (z == null) return false;
                FieldInfo f = z.GetType().GetField("m_simulationDistance", BF);
                object v = f != null ? f.GetValue(z) : null; if (v == null) return false;
                foreach (FieldInfo inner in v.GetType().GetFields(BF))
                    if (inner.FieldType == typeof(bool) && inner.Name.ToLowerInvariant().Contains("classic")) return (bool)inner.GetValue(v);
                return false;
            }
            set
            {
                foreach (object t in new object[] { ZoneSystem.instance, ZNet.instance })
                {
                    if (t == null) continue;
                    FieldInfo f = t.GetType().GetField("m_simulationDistance", BF);
                    object v = f != null ? f.GetValue(t) : null; if (v == null) continue;
                    foreach (FieldInfo inner in v.GetType().GetFields(BF))
                        if (inner.FieldType == typeof(bool) && inner.Name.ToLowerInvariant().Contains("classic")) inner.SetValue(v, value);
                    if (v.GetType().IsValueType) f.SetValue(t, v);                                          // Struct wieder zurückschreiben
                }
            }
        }
        /// <summary>
        /// Clamps the setting to 1–4 and raises to near = a, far = a + 1: a setting of 3 gives
        /// Set(3, 4). The result is then logged.
        /// </summary>
        public static void Ensure() { int a = Mathf.Clamp(Plugin.ActiveArea.Value, 1, 4); Set(a, a + 1); Plugin.Log("Simulationsbereich: " + Describe()); }
    }
}
