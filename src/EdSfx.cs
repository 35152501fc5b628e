/*
 * Plays the game's own tool and splash sounds for editor actions by spawning existing effect
 * prefabs near the camera. Brush and Step map an editor brush or a step name to a sound kind. Play
 * rate-limits that kind and spawns one random prefab from its set. Get builds each set from the
 * game's piece, item, ship and player prefabs, trying fallbacks in order until one gives results.
 * A non-empty set is cached per kind, and an empty one is looked up again on each call, so sounds
 * start working once the scene and item database are loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    // The editor's sounds - one per tool, borrowed from Valheim itself so they sound
    // exactly like the game: hammer/hoe/pickaxe/cultivator/fishing rod/arrow/karve,
    // gated by Config. Resolved from the live prefabs at play time, because they
    // are only there after a scene load.
    public static class EdSfx
    {
        /// <summary>
        /// Cached prefab sets per kind; Get reuses only non-empty entries.
        /// </summary>
        private static readonly Dictionary<string, GameObject[]> sets = new Dictionary<string, GameObject[]>();
        /// <summary>
        /// Last play time per kind, used for the per-kind minimum gap.
        /// </summary>
        private static readonly Dictionary<string, float> lastT = new Dictionary<string, float>();
        private static readonly System.Random rng = new System.Random();
        public static int Played;

        /// <summary>
        /// If a config entry is missing, sounds are on at volume 0.6; a configured volume is
        /// clamped to 0..1.
        /// </summary>
        public static bool On => Plugin.EdSounds == null || Plugin.EdSounds.Value;
        private static float Vol => Plugin.EdSoundVol == null ? 0.6f : Mathf.Clamp01(Plugin.EdSoundVol.Value);

        // Play one sound (rate-limited per kind); gain is relative to the slider value.
        public static void Play(string kind, float gain = 1f, float minGap = 0.08f)
        {
            if (!On || string.IsNullOrEmpty(kind)) return;
            try
            {
                float now = Time.unscaledTime;
                // Example with a 0.5 s gap: calls at 0.0, 0.3 and 0.6 s play only at 0.0 and 0.6.
                if (lastT.TryGetValue(kind, out float t) && now - t < minGap) return;
                GameObject[] all = Get(kind);
                if (all == null || all.Length == 0) return;
                // The time is stored only after a set is found, so a kind with no sounds yet does
                // not block the next attempt.
                lastT[kind] = now;
                // one-shot spawn in front of the camera, a random one of the set,
                // destroyed after 6 s
                Camera cam = Camera.main;
                if (cam == null) return;
                // The prefab is spawned 1.5 m ahead of the camera, close to the listener, and is
                // picked at random from the set for variety.
                GameObject go = UnityEngine.Object.Instantiate(all[rng.Next(all.Length)],
                    cam.transform.position + cam.transform.forward * 1.5f, Quaternion.identity);
                float vol = Vol * gain;
                AudioSource[] srcs = go.GetComponentsInChildren<AudioSource>();
                // Each source keeps its own prefab volume, scaled by slider times gain; for
                // example, 0.6 × 0.7 = 0.42 for a hoe brush at the default slider.
                foreach (AudioSource src in srcs) src.volume *= vol;
                UnityEngine.Object.Destroy(go, 6f);
                // Counts only sounds that were actually spawned.
                Played++;
            }
            catch (Exception ex) { Plugin.Quiet(ex, "EdSfx"); }
        }

        // A sound for a brush, by what it does - the same tools as Valheim's own
        // (hoe for shaping, pickaxe to cut down, cultivator for plants...).
        public static void Brush(AnnoMode.Ed e)
        {
            // Brushes without a case here make no sound.
            switch (e)
            {
                case AnnoMode.Ed.Raise: case AnnoMode.Ed.Smooth: case AnnoMode.Ed.Flatten:
                case AnnoMode.Ed.Roughen: case AnnoMode.Ed.Terrace: case AnnoMode.Ed.Peak:
                case AnnoMode.Ed.Paint:
                    // Gaps of 0.3 to 0.5 s limit repeated brush calls to about two or three sounds
                    // a second.
                    Play("hoe", 0.7f, 0.5f); break;
                case AnnoMode.Ed.Lower:
                    Play("dig", 0.7f, 0.5f); break;
                case AnnoMode.Ed.Forest: case AnnoMode.Ed.Veg:
                    Play("plant", 0.8f, 0.3f); break;
                case AnnoMode.Ed.Rocks:
                    Play("stone", 0.6f, 0.4f); break;
                case AnnoMode.Ed.Clear:
                    Play("remove", 0.6f, 0.45f); break;
            }
        }

        // A sound for each editor step, by its action name - the tools get sounds,
        // brush steps and grouping stay silent here.
        public static void Step(string what)
        {
            if (string.IsNullOrEmpty(what)) return;
            // Matching uses the lowercased name: exact for fixed names, and by prefix or substring
            // for the rest.
            string w = what.ToLowerInvariant();
            // Brush steps return here so that Brush's sound is not played a second time; grouping
            // and sea water steps make no sound at all.
            if (w == "raise" || w == "lower" || w == "smooth" || w == "flatten" || w == "roughen"
                || w == "terrace" || w == "peak" || w == "paint" || w == "forest" || w == "rocks"
                || w == "vegetation" || w == "clear" || w.StartsWith("sea water") || w.StartsWith("group")
                || w.StartsWith("ungroup") || w.StartsWith("merge")) return; // handled by the brush / silent
            // Order matters: a name containing both "remove" and "lake" plays the remove sound,
            // because this test runs before the water one.
            if (w.Contains("delete") || w.Contains("remove") || w.Contains("split")) { Play("remove", 1f, 0.08f); return; }
            if (w.Contains("lake") || w.Contains("river")) { Play("water", 1f, 0.08f); return; }
            if (w == "trench" || w == "basin" || w == "crater") { Play("dig", 1f, 0.08f); return; }
            if (w == "mountain" || w == "hill" || w == "plateau" || w == "ridge" || w.Contains("landform"))
            { Play("hoe", 1f, 0.08f); return; }
            Play("build", 1f, 0.08f); // everything else sounds like the hammer
        }

        // The effect prefabs for one kind of sound, cached once the scene is up.
        // Sources: piece place effects, a tool item's effect lists, a tool's build
        // pieces, a pickaxe's terrain hit effects, projectile water-hit effects, then
        // a ship's and the player's water effects. Only prefabs with a ZSFX count.
        private static GameObject[] Get(string kind)
        {
            // An empty cached array fails the length check, so a kind with nothing found is
            // resolved again on the next call.
            if (sets.TryGetValue(kind, out GameObject[] cached) && cached.Length > 0) return cached;
            var list = new List<GameObject>();
            try
            {
                // Each case tries its sources in order and moves to a fallback only while the list
                // is still empty.
                switch (kind)
                {
                    case "build":
                        FromPiece(list, "woodwall");                         // wood sound
                        if (list.Count == 0) FromItem(list, "Hammer", d => d.m_buildEffect);
                        break;
                    case "stone":
                        FromPiece(list, "stone_wall_1x1");                   // stone sound
                        if (list.Count == 0) FromPiece(list, "woodwall");
                        break;
                    case "hoe":
                        FromToolPieces(list, "Hoe", "raise");
                        if (list.Count == 0) FromItem(list, "Hoe", d => d.m_buildEffect);
                        break;
                    case "dig":
                        // The loop stops at the first pickaxe that yields sounds; for each pickaxe
                        // the terrain-op crumble is preferred over the plain hit effect.
                        foreach (string it in new[] { "PickaxeAntler", "PickaxeBronze", "PickaxeIron" })
                        {
                            if (list.Count > 0) break;
                            ItemDrop.ItemData.SharedData d = Shared(it);
                            if (d == null) continue;
                            if (d.m_spawnOnHitTerrain != null)               // TerrainOp crumble
                            {
                                TerrainOp op = d.m_spawnOnHitTerrain.GetComponent<TerrainOp>();
                                if (op != null) Add(list, op.m_onPlacedEffect);
                            }
                            if (list.Count == 0) Add(list, d.m_hitTerrainEffect);   // pickaxe thud
                        }
                        if (list.Count == 0) FromToolPieces(list, "Hoe", "raise");
                        break;
                    case "plant":
                        FromToolPieces(list, "Cultivator", "sapling");
                        if (list.Count == 0) FromToolPieces(list, "Cultivator", "cultivate");
                        break;
                    case "remove":
                        FromItem(list, "Hammer", d => d.m_destroyEffect);
                        if (list.Count == 0)
                        {
                            GameObject wall = Prefab("woodwall");
                            // Fallback: the destroy effect of a wood wall's WearNTear.
                            WearNTear w = wall != null ? wall.GetComponent<WearNTear>() : null;
                            if (w != null) Add(list, w.m_destroyedEffect);
                        }
                        break;
                    case "water":
                        // Each item's attack projectile is checked for water-hit effects until one
                        // of them gives sounds.
                        foreach (string it in new[] { "FishingRod", "ArrowWood", "ArrowFlint" })
                        {
                            if (list.Count > 0) break;
                            ItemDrop.ItemData.SharedData d = Shared(it);
                            GameObject arrowP = d != null && d.m_attack != null ? d.m_attack.m_attackProjectile : null;
                            Projectile proj = arrowP != null ? arrowP.GetComponent<Projectile>() : null;
                            if (proj != null) Add(list, proj.m_hitWaterEffects);  // splash of the projectile
                        }
                        if (list.Count == 0)
                        {
                            GameObject karve = Prefab("Karve");                  // water splash
                            Ship ship = karve != null ? karve.GetComponent<Ship>() : null;
                            if (ship != null) Add(list, ship.m_waterImpactEffect);
                        }
                        if (list.Count == 0)
                        {
                            GameObject player = Prefab("Player");                // swim splash
                            Character c = player != null ? player.GetComponent<Character>() : null;
                            if (c != null) Add(list, c.m_waterEffects);
                        }
                        break;
                }
            }
            catch (Exception ex) { Plugin.Quiet(ex, "EdSfx.Get " + kind); }
            // Distinct drops a prefab reached through two sources, so the random pick is not
            // weighted toward it.
            GameObject[] arr = list.Distinct().ToArray();            // all sources, varied together
            // Before the scene exists, an empty result is not stored; after that it is, though Get
            // still retries it because of the length check above.
            if (arr.Length > 0 || ZNetScene.instance != null) sets[kind] = arr;
            return arr;
        }

        // A prefab from the loaded scene (null before the world is up).
        private static GameObject Prefab(string name)
            => ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;

        private static void Add(List<GameObject> l, EffectList el)
        {
            if (el == null || el.m_effectPrefabs == null) return;
            // Only enabled entries whose prefab carries a ZSFX, including on inactive children,
            // are taken, so effects without sound are skipped.
            foreach (EffectList.EffectData ed in el.m_effectPrefabs)
                if (ed != null && ed.m_enabled && ed.m_prefab != null && ed.m_prefab.GetComponentInChildren<ZSFX>(true) != null)
                    l.Add(ed.m_prefab);
        }

        private static void FromPiece(List<GameObject> l, string name)
        {
            GameObject p = Prefab(name);
            Piece piece = p != null ? p.GetComponent<Piece>() : null;
            if (piece != null) Add(l, piece.m_placeEffect);
        }

        private static ItemDrop.ItemData.SharedData Shared(string item)
        {
            // Returns null until ObjectDB exists, or when the item or its ItemDrop is missing.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            ItemDrop id = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return id != null ? id.m_itemData.m_shared : null;
        }

        private static void FromItem(List<GameObject> l, string item, System.Func<ItemDrop.ItemData.SharedData, EffectList> f)
        {
            ItemDrop.ItemData.SharedData d = Shared(item);
            if (d != null) Add(l, f(d));
        }

        // A tool's build pieces whose name holds the key; the first one with sounds wins.
        private static void FromToolPieces(List<GameObject> l, string item, string key)
        {
            ItemDrop.ItemData.SharedData d = Shared(item);
            PieceTable t = d != null ? d.m_buildPieces : null;
            if (t == null) return;
            foreach (GameObject o in t.m_pieces)
            {
                // The name match is a case-insensitive substring test.
                if (o == null || o.name.IndexOf(key, StringComparison.OrdinalIgnoreCase) < 0) continue;
                Piece p = o.GetComponent<Piece>();
                if (p != null) Add(l, p.m_placeEffect);
                TerrainOp op = o.GetComponent<TerrainOp>();
                if (op != null) Add(l, op.m_onPlacedEffect);
                // A matching piece without sounds does not stop the search; the first piece that
                // adds any does.
                if (l.Count > 0) break;
            }
        }

        // Names of the resolved sounds per kind, for diagnostics.
        public static string List()
        {
            // Calling Get here also resolves and caches any kind not yet looked up.
            string[] kinds = { "build", "stone", "hoe", "dig", "plant", "remove", "water" };
            return string.Join("  |  ", kinds.Select(k =>
                k + ": " + string.Join(",", (Get(k) ?? new GameObject[0]).Select(g => g.name).ToArray())).ToArray());
        }
    }
}
