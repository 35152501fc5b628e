/*
 * Works out which progression age the world has reached from boss-kill global keys, and how late a
 * piece is from its recipe items and crafting station, or from its name when it has no recipe. A
 * blueprint that is later than a target age is turned into a plan for that age: each too-late part
 * gets the closest-sized buildable piece of the same kind, or is dropped. A plan that loses too
 * much framework comes back empty. Piece ages, substitutions and adapted plans are cached in
 * static dictionaries for the rest of the session.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno;

// Ages follow the game's boss kills. A piece's age comes from its requirement
// list and crafting station. A blueprint that needs a later age is adapted:
// its pieces are swapped for buildable ones of the same kind, or dropped.
public static class Ages
{
    /// <summary>
    /// Index is the age. Slot 0 has no key because age 0 needs no boss, and Current's loop starts
    /// at 1.
    /// </summary>
    public static readonly string[] Keys =
    {
        null,
        "defeated_eikthyr",
        "defeated_gdking",
        "defeated_bonemass",
        "defeated_dragon",
        "defeated_goblinking",
        "defeated_queen",
    };

    /// <summary>
    /// Both arrays are indexed by age 0..Max and must stay as long as Keys.
    /// </summary>
    public static readonly string[] Roman = { "I", "II", "III", "IV", "V", "VI", "VII" };
    public static readonly string[] Lands = { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands" };

    public const int Max = 6;

    /// <summary>
    /// cur and curT cache Current for two seconds of Time.time. cur is -1 until the first lookup.
    /// </summary>
    static int cur = -1;
    static float curT;
    public static int Override = -1; // -1 = follow the game advancing. Otherwise the test age.

    // A building's age: at least the world's, or the highest for one with its own look.
    public static int ForBuilding(BDef d)
    {
        // With no definition the building simply follows the world.
        if (d == null) return Current;
        if (d.OwnLook) return Max;
        // For example, world at 2 and Tier 4 gives 4, and world at 3 and Tier 1 gives 3.
        return Mathf.Clamp(Mathf.Max(Current, d.Tier), 0, Max);
    }

    public static string Name(int a)
    {
        // Out-of-range ages are clamped, so 9 names Age VII. Name(2) gives "Age III – Swamp".
        a = Mathf.Clamp(a, 0, Max);
        return $"Age {Roman[a]} – {Lands[a]}";
    }

    // What the user has beaten. 0 = none.
    public static int Current
    {
        get
        {
            // A test override wins even when it is above Max; it is capped at Max.
            if (Override >= 0) return Mathf.Min(Override, Max);
            if (cur >= 0 && Time.time < curT) return cur;
            int a = 0;
            // Don't stop at the first one not beaten - a boss further along
            // may be beaten out of order.
            for (int i = 1; i < Keys.Length; i++) if (Defs.GlobalKey(Keys[i])) a = i;
            // The result is cached for two seconds so the global keys aren't read on every access.
            cur = a; curT = Time.time + 2f;
            return a;
        }
    }

    // items not listed count as 0; an unlisted one is collected in UnknownItems.
    static readonly Dictionary<string, int> ItemAge = new();

    /// <summary>
    /// A station only raises a piece's age. An unlisted station adds nothing.
    /// </summary>
    static readonly Dictionary<string, int> StationAge = new()
    {
        { "piece_workbench", 0 }, { "forge", 1 }, { "piece_stonecutter", 2 }, { "piece_cauldron", 1 },
        { "piece_artisanstation", 4 }, { "blackforge", 5 }, { "piece_magetable", 5 }, { "piece_preptable", 4 },
    };

    static readonly Dictionary<string, int> pieceAge = new();
    public static readonly HashSet<string> UnknownItems = new();

    // --- what you can build, for matching ---------------------------------
    static List<string> buildable;

    // --- age math ----------------------------------------------------------
    static void Items(int age, params string[] items)
    {
        // A later call overwrites an earlier one, so when an item appears in more than one list,
        // the last Items call decides its age.
        foreach (var i in items) ItemAge[i] = age;
    }

    static Ages()
    {
        Items(0, "Wood", "Stone", "Flint", "Resin", "LeatherScraps", "DeerHide", "Feathers",
            "Raspberry", "Mushroom", "Dandelion", "Honey", "Coins", "QueenBee", "HardAntler", "TrophyDeer",
            "TrophyBoar", "TrophyNeck", "NeckTail", "RawMeat", "DeerMeat");
        Items(1, "FineWood", "RoundLog", "Copper", "CopperOre", "Tin", "TinOre", "Bronze", "BronzeNails",
            "TrollHide", "GreydwarfEye", "SurtlingCore", "Coal", "Thistle", "Blueberries",
            "BoneFragments", "Carrot", "AncientSeed", "Amber", "AmberPearl", "Ruby", "TrophyEikthyr",
            "TrophyGreydwarf", "TrophyFrostTroll", "TrophySkeleton", "Bronze", "BeltStrength");
        Items(2, "Iron", "IronNails", "IronScrap", "ElderBark", "Chain", "Guck", "Bloodbag", "Entrails", "Ooze", "Turnip", "WitheredBone",
            "TrophyTheElder", "TrophyDraugr", "CryptKey", "Thunderstone");
        Items(3, "Silver", "SilverOre", "Obsidian", "WolfPelt", "WolfFang", "WolfClaw", "Crystal", "FreezeGland",
            "DragonEgg", "Onion", "JuteRed", "TrophyBonemass", "TrophyWolf", "TrophyHatchling");
        Items(4, "BlackMetal", "BlackMetalScrap", "LinenThread", "Flax", "Barley", "Needle", "LoxPelt", "Tar", "GoblinTotem", "DragonTear",
            "TrophyDragonQueen", "TrophyGoblin", "TrophyLox");
        Items(5, "BlackMarble", "YggdrasilWood", "Eitr", "Sap", "Carapace", "Mandible", "JuteBlue", "Wisp", "BlackCore",
            "DvergrNeedle", "Softtissue", "ScaleHide", "Bilebag", "RoyalJelly", "MechanicalSpring", "CopperScrap",
            "TrophyGoblinKing", "DvergrKeyFragment", "BlackMarbleWall");
        Items(1, "PineCone", "FirCone", "BeechSeeds", "BirchSeeds", "Acorn", "CarrotSeeds",
            "MushroomYellow", "FeastBlackforest_Material");
        Items(2, "Ectoplasm", "TurnipSeeds", "FeastSwamps_Material", "FeastOceans_Material");
        Items(3, "FeastMountains_Material", "SilverNecklace");
        Items(4, "Cloudberry", "CandleWick", "BarleyWine", "YagluthDrop", "FeastPlains_Material", "OnionSeeds");
        Items(5, "Lantern", "BarrelRings", "SharpeningStone", "ShieldCore", "QueenDrop",
            "MushroomJotunPuffs", "MushroomMagecap", "FeastMistlands_Material");
        Items(6, "Frostwood", "MooseHide", "NornThread", "Ice", "BjornHide", "SealHide", "Gold", "SulfurStone", "CeramicPlate", "Charredskull", "Pot_Shard_Green", "Pot_Shard_Red",
            "FaderDrop", "FrostCore", "FeastAshlands_Material", "FeastDeepNorth_Material",
            "TrophyMoose", "TrophyBjorn", "BjornPaw", "MooseSinew");
        Items(6, "Grausten", "Blackwood", "FlametalNew", "Flametal", "FlametalOre", "CharredBone",
            "CelestialFeather", "AskHide", "AskBladder", "MoltenCore", "ProustitePowder", "CharcoalResin",
            "BellFragment", "CharredCogwheel", "MorgenSinew", "MorgenHeart", "TrophySeekerQueen",
            "GemstoneRed", "GemstoneBlue", "GemstoneGreen",
            "Vineberry", "Fiddleheadfern");
    }

    /// <summary>
    /// The age is the highest of its station's age and its ingredients' ages. For example, a
    /// stonecutter piece (2) made of Wood (0) and Iron (2) is 2, and one that also takes Silver (3)
    /// is 3.
    /// </summary>
    public static int PieceAge(string prefab)
    {
        // Each answer is cached per prefab name for the session, including a name-based fallback.
        if (pieceAge.TryGetValue(prefab, out int cached)) return cached;
        int age = 0;
        var pf = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
        var piece = pf ? pf.GetComponent<Piece>() : null;
        bool known = false;
        if (piece)
        {
            if (piece.m_craftingStation && StationAge.TryGetValue(Util.PrefabName(piece.m_craftingStation.gameObject), out int sa))
                age = Mathf.Max(age, sa);
            if (piece.m_resources != null)
                foreach (var r in piece.m_resources)
                    if (r != null && r.m_resItem)
                    {
                        // Any ingredient with an item counts as a readable recipe. That includes
                        // an unlisted item, which contributes 0 and skips the name fallback.
                        known = true;
                        var res = Util.PrefabName(r.m_resItem.gameObject);
                        if (ItemAge.TryGetValue(res, out int ia)) age = Mathf.Max(age, ia);
                        else UnknownItems.Add(res);
                    }
        }
        // No recipe to read - fall back to the name.
        if (!known) age = Mathf.Max(age, AgeByName(prefab));
        pieceAge[prefab] = age;
        return age;
    }

    /// <summary>
    /// Groups are tested from the highest age down, so the first match wins. For example,
    /// "blackmarble_tip" gives 5 and "goblin_roof" gives 4.
    /// </summary>
    static int AgeByName(string n)
    {
        n = n.ToLowerInvariant();
        if (n.Contains("ashland") || n.Contains("charred") || n.Contains("grausten") || n.Contains("ashwood") ||
            n.Contains("flametal") || n.Contains("blackwood")) return 6;
        if (n.Contains("dvergr") || n.Contains("blackmarble") || n.Contains("yggdrasil") || n.Contains("mistlands")) return 5;
        if (n.Contains("goblin") || n.Contains("darkwood") || n.Contains("blackmetal")) return 4;
        if (n.Contains("crystal") || n.Contains("mountain")) return 3;
        if (n.Contains("sunken") || n.Contains("swamp") || n.Contains("iron")) return 2;
        return 0;
    }

    /// <summary>
    /// Test order matters. "stone_stair" is a stair, not a wall, and "wood_wall_roof" is a roofwall
    /// because roof is checked before wall. "wood_roof_icorner" gives roof_ic, any other corner
    /// gives roof_oc, and a name containing "top" gives rooftop before corners are checked.
    /// </summary>
    public static string Kind(string prefab)
    {
        var n = prefab.ToLowerInvariant();
        if (n.Contains("stair") || n.Contains("ladder") || n.Contains("ramp")) return "stair";
        if (n.Contains("door") || n.Contains("gate")) return "door";
        if (n.Contains("window")) return "window";
        if (n.Contains("roof")) return n.Contains("top") ? "rooftop"
            : n.Contains("corner") ? (n.Contains("icorner") ? "roof_ic" : "roof_oc")
            : n.Contains("wall") ? "roofwall" : "roof";
        if (n.Contains("floor")) return "floor";
        if (n.Contains("wall")) return "wall";
        if (n.Contains("beam") || n.Contains("pole") || n.Contains("log") ||
            n.Contains("pillar") || n.Contains("column") || n.Contains("arch")) return "beam";
        if (n.Contains("fence") || n.Contains("stake")) return "fence";
        return "decor";
    }

    // pillars and walls are the framework, so those are what a building lost
    // is counted from
    public static bool Structural(string kind)
        => kind != "decor" && kind != "door" && kind != "window" && kind != "fence";


    // --- substitution ---------------------------------------------------
    // A piece aged out of this area is replaced by a buildable piece of the same
    // kind that the area has reached, found by bounds match. Pieces that can't
    // be matched are dropped.

    static List<string> Buildable()
    {
        // The candidate list is built on the first call and then reused. It holds every prefab
        // with a Piece that lists at least one resource.
        if (buildable != null) return buildable;
        buildable = new List<string>();
        if (!ZNetScene.instance) return buildable;
        foreach (var pf in ZNetScene.instance.m_prefabs)
        {
            if (!pf) continue;
            var p = pf.GetComponent<Piece>();
            if (p && p.m_resources != null && p.m_resources.Length > 0) buildable.Add(pf.name);
        }
        return buildable;
    }

    static readonly Dictionary<long, string> subs = new();
    public static string Substitute(string prefab, int maxAge)
    {
        // The cache key packs the prefab hash above an 8-bit age field, so each piece and age pair
        // is looked up once.
        long k = ((long)prefab.GetStableHashCode() << 8) | (uint)maxAge;
        if (subs.TryGetValue(k, out var cached)) return cached;
        string best = null;
        var kind = Kind(prefab);
        var own = PieceInfo.Get(prefab);
        // Acts as the acceptance limit, so a candidate must score below 0.30 to be used. If none
        // does, null is cached and the part is dropped.
        float bestScore = 0.30f;
        foreach (var cand in Buildable())
        {
            if (cand == prefab || PieceAge(cand) > maxAge || Kind(cand) != kind) continue;
            var cm = PieceInfo.Get(cand);
            float score; // bounds difference, lower is better
            if (own.Snaps.Count >= 2 && cm.Snaps.Count >= 2)
            {
                score = (own.SMin - cm.SMin).magnitude + (own.SMax - cm.SMax).magnitude;
                // Example: snap bounds differing by 0.1 at each end give 0.2. A different snap
                // count adds 0.08 for 0.28, which is still accepted. A "wood_" or "stone_" name
                // then brings it to 0.26.
                if (own.Snaps.Count != cm.Snaps.Count) score += 0.08f;
            }
            else if (own.HasMesh && cm.HasMesh)
            {
                // Used only when either piece has fewer than two snap points. Size and centre
                // differences are weighted half each.
                score = (own.Mesh.size - cm.Mesh.size).magnitude * 0.5f +
                        (own.Mesh.center - cm.Mesh.center).magnitude * 0.5f;
            }
            else continue; // no metric - don't guess
            // prefer the plain wood and stone pieces
            if (cand.StartsWith("wood_") || cand.StartsWith("stone_")) score -= 0.02f;
            if (score < bestScore) { bestScore = score; best = cand; }
        }
        subs[k] = best;
        return best;
    }

    public static int NativeAge(Blueprint bp)
    {
        int age = 0;
        // Tagged parts don't count toward the blueprint's own age.
        foreach (var p in bp.Parts) if (p.Tag == BType.None) age = Mathf.Max(age, PieceAge(p.Prefab));
        return age;
    }

    public class Result
    {
        public Blueprint Plan;
        public int Native, Swapped, Dropped;
    }
    static readonly Dictionary<Blueprint, Dictionary<int, Result>> cache = new();

    /// <summary>
    /// Results are cached per blueprint and age, including an empty plan. If the blueprint's native
    /// age is already within the target, the original blueprint is returned unchanged.
    /// </summary>
    public static Result Adapt(Blueprint bp, int age)
    {
        if (!cache.TryGetValue(bp, out var byAge)) cache[bp] = byAge = new();
        if (byAge.TryGetValue(age, out var cached)) return cached;

        var r = new Result { Native = NativeAge(bp) };
        if (r.Native <= age) { r.Plan = bp; byAge[age] = r; return r; }

        var plan = new Blueprint { Type = bp.Type, HalfW = bp.HalfW, HalfD = bp.HalfD };
        int structs = 0, lost = 0;
        foreach (var p in bp.Parts)
        {
            var kind = Kind(p.Prefab);
            bool struc = Structural(kind);
            if (struc) structs++;
            // Tagged parts and parts already within the target age are copied unchanged.
            if (p.Tag != BType.None || PieceAge(p.Prefab) <= age) { plan.Parts.Add(Copy(p, p.Prefab)); continue; }
            // Decor is never substituted. A too-late decor part is always dropped.
            var sub = kind == "decor" ? null : Substitute(p.Prefab, age);
            if (sub != null) { plan.Parts.Add(Copy(p, sub)); r.Swapped++; }
            else { r.Dropped++; if (struc) lost++; }
        }
        // Pillars and walls are what holds a building up: losing too many of
        // them leaves no plan
        r.Plan = structs > 0 && lost > Mathf.Max(2f, structs * 0.08f) ? null : plan;
        byAge[age] = r;
        return r;
    }

    /// <summary>
    /// Everything except the prefab is carried over from the source part.
    /// </summary>
    static BPPart Copy(BPPart p, string prefab) => new()
    { Prefab = prefab, Pos = p.Pos, Rot = p.Rot, Yaw = p.Yaw, Tag = p.Tag, Bid = p.Bid, Residents = p.Residents };

    // The lowest age a blueprint can be adapted to, found without placing.
    public static int MinAge(Blueprint bp)
    {
        // Each try fills the Adapt cache. If no age gives a plan, Max is still returned.
        for (int a = 0; a <= Max; a++) if (Adapt(bp, a).Plan != null) return a;
        return Max;
    }

    // A placed building's age, from the pieces in its group that the builder
    // did not fill in itself.
    public static int BuildingAge(AnnoBuilding b)
    {
        int age = 0;
        foreach (var v in HouseGen.GroupViews(b.gameObject, b.Group, 60f))
        {
            // Pieces whose ZDO has a nonzero "anno_bld" are skipped, so they don't raise the
            // building's age.
            if (v.GetZDO().GetInt("anno_bld", 0) != 0) continue; // the builder's own fill
            age = Mathf.Max(age, PieceAge(Util.PrefabName(v.gameObject)));
        }
        return age;
    }
}
