/*
 * Holds the static catalogue of settlement buildings, the needs and tax of each house tier, the
 * boss-based unlock gates and the display names of items. The All array is built once in the
 * static initializer: C turns alternating name/count arguments into item dictionaries, R builds
 * recipes, and WithRecipes attaches several recipes to one building. Unlocked decides whether a
 * building may be offered. It checks a dev switch, then a tech requirement, then the building's
 * tier against either an age override or a world global key that GlobalKey reads through
 * reflection. Nice and CostText turn item IDs and cost dictionaries into readable text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno;

public static class Defs
{
    /// <summary>
    /// Index 0 is an empty placeholder, so indices 1 to 3 line up with the HouseTier values 1 to 3
    /// used by the residences in All.
    /// </summary>
    public static readonly string[] TierNames = { "", "Vikings", "Karls", "Jarls" };
    /// <summary>
    /// Indexed by BDef.Tier. Slot 0 is null and is never read, because Unlocked returns true for
    /// any Tier of 0 or below before it indexes this array. UnlockNames is the parallel text for
    /// the same indices.
    /// </summary>
    public static readonly string[] UnlockKeys = { null, "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen" };
    public static readonly string[] UnlockNames = { "", "after Eikthyr", "after The Elder", "after Bonemass", "after Moder", "after Yagluth", "after the Queen" };

    /// <summary>
    /// Meat and Mead are reused inside Needs. Static field initializers run in textual order, so
    /// these arrays must stay declared above Needs, or Needs would capture null.
    /// </summary>
    public static readonly string[] FoodT1 = { "Raspberry", "Blueberries", "Mushroom", "MushroomYellow", "Honey", "CookedMeat", "CookedDeerMeat", "Carrot", "FishCooked" };
    public static readonly string[] Meat = { "CookedMeat", "CookedDeerMeat" };
    public static readonly string[] Mead = { "MeadHealthMinor" };

    /// <summary>
    /// Keyed by house tier 1 to 3, matching HouseTier. Each Need pairs a label and a count with the
    /// item IDs accepted for it. Tier 3, for example, asks for four separate goods: meat, mead,
    /// coal and bread.
    /// </summary>
    public static readonly Dictionary<int, List<Need>> Needs = new()
    {
        [1] = new() { new Need("Food", 1, FoodT1) },
        [2] = new() { new Need("Meat/Fish/Honey", 1, new[] { "CookedMeat", "CookedDeerMeat", "FishCooked", "Honey" }), new Need("Mead", 1, Mead) },
        [3] = new() { new Need("Meat", 1, Meat), new Need("Mead", 1, Mead), new Need("Coal", 1, new[] { "Coal" }), new Need("Bread", 1, new[] { "Bread" }) },
    };
    /// <summary>
    /// Indexed like TierNames, with 0 at slot 0, so tier 1 gives 1 and tier 3 gives 8.
    /// </summary>
    public static readonly int[] Tax = { 0, 1, 3, 8 };

    /// <summary>
    /// Buildings with no Tier default to 0 and count as unlocked unless they set Tech. Smokehouse,
    /// Smelter and Silversmith get their In and Out from WithRecipes rather than from the
    /// initializer. The Category strings used here all come from the Categories list.
    /// </summary>
    public static readonly BDef[] All = new BDef[]
    {
        new BDef  { Type = BType.Lager, Category = "Residences", Name = "Warehouse", Desc = "Stores all goods of the settlement",
            Cost = C("Wood",10), Anchor = "piece_chest_wood",
            Variants = new[] { "anno_wh1_store", "anno_wh1_barn" } },
        new BDef  { Type = BType.Wohnhaus, Category = "Residences", Name = "Viking Hut", Desc = "Home for 2 Vikings",
            Cost = C("Wood",15), Anchor = "bed", HouseTier = 1, Capacity = 2,
            Variants = new[] { "anno_th1_thatched", "anno_th1_turf", "anno_th1_aframe", "anno_th1_woodshed", "anno_th1_stilt", "anno_th1_bee" } },
        new BDef  { Type = BType.KarlHaus, Category = "Residences", Name = "Karl House", Desc = "Home for 4 Karls",
            Cost = C("Wood",40, "Coins",30), Tier = 1, Anchor = "bed", HouseTier = 2, Capacity = 4,
            Variants = new[] { "anno_ka2_cabin", "anno_ka2_longhouse", "anno_ka2_timber", "anno_ka2_farm" } },
        new BDef  { Type = BType.JarlHalle, Category = "Residences", Name = "Jarl Hall", Desc = "Home for 6 Jarls",
            Cost = C("Wood",120, "Stone",60, "Coins",150), Tier = 2, Anchor = "piece_bed02", HouseTier = 3, Capacity = 6,
            Variants = new[] { "anno_ja3_hall", "anno_ja3_manor", "anno_ja3_palisade" } },
        new BDef  { Type = BType.Holzfaeller, Category = "Raw Materials", Name = "Lumberjack's Hut", Desc = "Fells trees for wood",
            Cost = C("Wood",12), Anchor = "piece_workbench_ext1", AnchorOutside = true, Job = Job.Holz, WorkerTier = 1,
            Variants = new[] { "anno_lj1_shed", "anno_lj1_yard" } },
        new BDef  { Type = BType.Sammler, Category = "Raw Materials", Name = "Forager's Hut", Desc = "Gathers berries, mushrooms and flint. Nearby lumberjacks replant trees twice as fast.",
            Cost = C("Wood",10), Anchor = "flint_pile", AnchorOutside = true, Job = Job.Sammeln, WorkerTier = 1,
            Variants = new[] { "anno_fo1_turf", "anno_fo1_aframe" } },
        new BDef  { Type = BType.Jaeger, Category = "Raw Materials", Name = "Hunting Cabin", Desc = "Hunts deer and boar",
            Cost = C("Wood",15), Anchor = "piece_workbench_ext2", AnchorOutside = true, Job = Job.Jagd, WorkerTier = 1,
            Variants = new[] { "anno_hu1_lodge", "anno_hu1_shack" } },
        new BDef  { Type = BType.Steinbruch, Category = "Raw Materials", Name = "Quarry", Desc = "Breaks rocks into stone",
            Cost = C("Wood",30, "Coins",20), Tier = 1, Anchor = "stone_pile", AnchorOutside = true, Job = Job.Stein, WorkerTier = 2,
            Variants = new[] { "anno_qu2_yard", "anno_qu2_mason" } },
        new BDef  { Type = BType.Imkerei, Category = "Production", Name = "Apiary", Desc = "Produces honey",
            Cost = C("Wood",20), Anchor = "piece_beehive", AnchorOutside = true, Job = Job.Station, WorkerTier = 1,
            Out = C("Honey",1), Seconds = 45,
            Variants = new[] { "anno_ap1_garden", "anno_ap1_meadow" } },
        new BDef  { Type = BType.Raeucherei, Category = "Production", Name = "Smokehouse", Desc = "Smokes raw meat into cooked meat and venison into cooked venison",
            Cost = C("Wood",25), Anchor = "piece_cookingstation", AnchorOutside = true, Job = Job.Station, WorkerTier = 1, Seconds = 20,
            Variants = new[] { "anno_sm1_hut", "anno_sm1_open" } }
            .WithRecipes(R("Cooked Meat", 0, C("CookedMeat", 1), new Need("Raw Meat", 1, new[] { "RawMeat" })),
                         R("Cooked Venison", 0, C("CookedDeerMeat", 1), new Need("Venison", 1, new[] { "DeerMeat" }))),
        new BDef  { Type = BType.Koehlerei, Category = "Production", Name = "Charcoal Kiln", Desc = "Burns wood into coal",
            Cost = C("Wood",30, "Stone",15), Tier = 1, Anchor = "charcoal_kiln", AnchorOutside = true, Job = Job.Station, WorkerTier = 2,
            In = new() { new Need("Wood", 4, new[] { "Wood" }) }, Out = C("Coal",1), Seconds = 30,
            Variants = new[] { "anno_ck2_yard", "anno_ck2_shed" } },
        new BDef  { Type = BType.Brauerei, Category = "Production", Name = "Meadery", Desc = "Brews mead from honey and berries",
            Cost = C("Wood",40, "Stone",10, "Coins",40), Tier = 1, Anchor = "fermenter", Job = Job.Station, WorkerTier = 2,
            In = new() { new Need("Honey", 2, new[] { "Honey" }), new Need("Berries", 2, new[] { "Raspberry", "Blueberries" }) }, Out = C("MeadHealthMinor", 1), Seconds = 45,
            Variants = new[] { "anno_me2_hall", "anno_me2_cottage" } },
        new BDef  { Type = BType.Karottenhof, Category = "Raw Materials", Name = "Carrot Farm", Desc = "Grows carrots on a field",
            Cost = C("Wood",20), Anchor = "piece_workbench", AnchorOutside = true, Job = Job.Farm, WorkerTier = 1,
            Crop = "sapling_carrot", CropItem = "Carrot", FieldSize = 10,
            Variants = new[] { "anno_cf1_shed", "anno_cf1_hut" } },
        new BDef  { Type = BType.Gerstenhof, Category = "Raw Materials", Name = "Barley Farm", Desc = "Grows barley on a large field",
            Cost = C("Wood",35, "Coins",25), Tier = 1, Anchor = "piece_workbench", AnchorOutside = true, Job = Job.Farm, WorkerTier = 2,
            Crop = "sapling_barley", CropItem = "Barley", FieldSize = 14,
            Variants = new[] { "anno_cf1_shed", "anno_cf1_hut" } },
        new BDef  { Type = BType.Muehle, Category = "Production", Name = "Mill", Desc = "Grinds barley into flour",
            Cost = C("Wood",40, "Stone",20), Tier = 1, Anchor = "windmill", AnchorOutside = true, Job = Job.Station, WorkerTier = 2,
            In = new() { new Need("Barley", 2, new[] { "Barley" }) }, Out = C("BarleyFlour",1), Seconds = 30,
            Variants = new[] { "anno_mi2_granary", "anno_mi2_miller" } },
        new BDef  { Type = BType.Baeckerei, Category = "Production", Name = "Bakery", Desc = "Bakes bread from flour",
            Cost = C("Wood",40, "Stone",25, "Coins",40), Tier = 1, Anchor = "piece_oven", AnchorOutside = true, Job = Job.Station, WorkerTier = 2,
            In = new() { new Need("Flour", 2, new[] { "BarleyFlour" }) }, Out = C("Bread",1), Seconds = 40,
            Variants = new[] { "anno_bk2_house", "anno_bk2_oven" } },
        new BDef  { Type = BType.Skaldenfeuer, Category = "Public", Name = "Skald's Fire", Desc = "The skald tells the old sagas: knowledge for research. +1 per minute, +0.5 for every home within 30 m.",
            Cost = C("Wood",15), Anchor = "fire_pit", AnchorOutside = false,
            Variants = new[] { "anno_sk1_circle", "anno_sk1_hall" } },
        new BDef  { Type = BType.Waffenschmied, Category = "Military", Name = "Weaponsmith", Desc = "Makes flint spears and wooden shields for your soldiers",
            Cost = C("Wood",25), Anchor = "forge", AnchorOutside = true, Job = Job.Station, WorkerTier = 1,
            In = new() { new Need("Wood", 4, new[] { "Wood" }), new Need("Flint", 2, new[] { "Flint" }) }, Out = C("SpearFlint",1, "ShieldWood",1), Seconds = 40,
            OutCap = 8,
            Variants = new[] { "anno_ws1_shed", "anno_ws1_cottage" } },
        new BDef  { Type = BType.Spaeherhuette, Category = "Military", Name = "Scout's Lodge", Desc = "Trains up to two scouts from Vikings. Scouts explore the fog and find other settlements.",
            Cost = C("Wood",20), Anchor = "piece_banner02", AnchorOutside = true, Tech = "scouting",
            Variants = new[] { "anno_sc1_lookout", "anno_sc1_camp" } },
        new BDef  { Type = BType.Wachturm, Category = "Military", Name = "Watchtower", Desc = "Two archers keep watch from the platform and shoot raiders and monsters within 45 m. Each archer is a Viking and costs upkeep.",
            Cost = C("Wood",40, "Flint",6), Anchor = "piece_groundtorch_wood",
            Variants = new[] { "anno_wt1_tower", "anno_wt1_palisade" } },
        new BDef  { Type = BType.Kaserne, Category = "Military", Name = "Barracks", Desc = "Trains Spearmen from free Vikings. Up to 8 soldiers form one squad.",
            Cost = C("Wood",30, "Flint",10), Anchor = "piece_ArcheryTarget", AnchorOutside = true,
            Variants = new[] { "anno_ba1_longhouse", "anno_ba1_palisade" } },
        new BDef  { Type = BType.Taverne, Category = "Military", Name = "Tavern", Desc = "Heroes for hire: warriors, berserkers, hunters and völvas in good gear. They guard the town or follow you on your travels – through portals, into dungeons and aboard your ship.",
            Cost = C("Wood",60, "Stone",30, "Coins",60), Tier = 1, Anchor = "hearth", OwnLook = true, Variants = new[] { "anno_tv1_tavern" } },
        new BDef  { Type = BType.Hafen, Category = "Harbor", Name = "Harbor", Desc = "Trading post at the coast. Your ships load and unload here and sail trade routes to clans and traders.",
            Cost = C("Wood",45, "Flint",4), Anchor = "piece_banner08", Coastal = true, Variants = new[] { "anno_hb1_post", "anno_hb1_wharf" } },
        new BDef  { Type = BType.Werft, Category = "Harbor", Name = "Shipyard", Desc = "A shipwright builds rafts, karves and longships here.",
            Cost = C("Wood",50, "Flint",5), Anchor = "piece_banner09", Job = Job.Station, WorkerTier = 1, Coastal = true,
            Variants = new[] { "anno_sy1_shed", "anno_sy1_yard" } },
        new BDef  { Type = BType.Fischer, Category = "Harbor", Name = "Fishery", Desc = "Fishermen row out and bring in fish – food for Vikings and Karls.",
            Cost = C("Wood",18), Anchor = "piece_chest_barrel", Job = Job.Station, WorkerTier = 1, Coastal = true,
            Out = C("FishCooked",1), Seconds = 30, OutCap = 0,
            Variants = new[] { "anno_fi1_hut", "anno_fi1_shack" } },
        new BDef  { Type = BType.Expeditionshalle, Category = "Military", Name = "Expedition Hall", Desc = "Sends parties of your soldiers into burial chambers, troll caves, sunken crypts, frost caves and infested mines. They come back with what you would find there: surtling cores, scrap iron, crystals ...",
            Cost = C("Wood",40, "Stone",15, "Coins",40), Tier = 1, Anchor = "piece_groundtorch_green", AnchorOutside = true, OwnLook = true,
            Variants = new[] { "anno_ex1_roundhall" } },
        new BDef  { Type = BType.Schmelze, Category = "Production", Name = "Smelter", Desc = "Smelts scrap iron from the sunken crypts into iron. After Bonemass it also smelts silver ore into silver. Burns 2 coal per bar.",
            Cost = C("Wood",30, "Stone",40, "SurtlingCore",3), Tier = 2, Anchor = "smelter", AnchorOutside = true, Job = Job.Station, WorkerTier = 2, Seconds = 30, OwnLook = true,
            Variants = new[] { "anno_sm2_forgehouse" } }
            .WithRecipes(R("Iron", 2, C("Iron", 1), new Need("Scrap Iron", 1, new[] { "IronScrap" }), new Need("Coal", 2, new[] { "Coal" })),
                         R("Silver", 3, C("Silver", 1), new Need("Silver Ore", 1, new[] { "SilverOre" }), new Need("Coal", 2, new[] { "Coal" }))),
        new BDef  { Type = BType.Ruestschmiede, Category = "Military", Name = "Armorer", Desc = "Forges iron swords and banded shields. The Barracks train Swordsmen with them: iron armor, more health, hard hits.",
            Cost = C("Wood",40, "Stone",20, "Iron",6), Tier = 2, Anchor = "forge_ext1", AnchorOutside = true, Job = Job.Station, WorkerTier = 2,
            In = new() { new Need("Iron", 2, new[] { "Iron" }), new Need("Leather", 2, new[] { "LeatherScraps" }), new Need("Wood", 4, new[] { "Wood" }) }, Out = C("SwordIron", 1, "ShieldBanded", 1), Seconds = 50,
            OutCap = 8, OwnLook = true,
            Variants = new[] { "anno_ar2_workshop" } },
        new BDef  { Type = BType.Silbermine, Category = "Raw Materials", Name = "Silver Mine", Desc = "Miners follow the silver veins deep under the rock. They need wood for the pit props.",
            Cost = C("Wood",50, "Stone",20, "Iron",4), Tier = 3, Anchor = "piece_stonecutter", AnchorOutside = true, Job = Job.Station, WorkerTier = 2,
            In = new() { new Need("Wood", 2, new[] { "Wood" }) }, Out = C("SilverOre", 1), Seconds = 40, OwnLook = true,
            Variants = new[] { "anno_mi3_manor" } },
        new BDef  { Type = BType.Silberschmiede, Category = "Production", Name = "Silversmith", Desc = "Silver swords and silver shields for Silver Guards, or silver necklaces from silver and amber – traders pay well for them.",
            Cost = C("Wood",40, "Stone",20, "Silver",6), Tier = 3, Anchor = "piece_artisanstation", AnchorOutside = true, Job = Job.Station, WorkerTier = 2, Seconds = 50,
            OutCap = 8, OwnLook = true,
            Variants = new[] { "anno_ss3_workshop" } }
            .WithRecipes(R("Weapons", 3, C("SwordSilver", 1, "ShieldSilver", 1), new Need("Silver", 2, new[] { "Silver" }), new Need("Iron", 1, new[] { "Iron" }), new Need("Leather", 2, new[] { "LeatherScraps" })),
                         R("Necklaces", 3, C("SilverNecklace", 1), 0, new Need("Silver", 1, new[] { "Silver" }), new Need("Amber", 1, new[] { "Amber" }))),
    };

    /// <summary>
    /// Linear search over All. It returns null when no definition has that type, and the first
    /// match when several do.
    /// </summary>
    public static BDef Get(BType t) => All.FirstOrDefault(d => d.Type == t);

    /// <summary>
    /// Lists the same six Category strings used by the entries in All.
    /// </summary>
    public static readonly string[] Categories = { "Residences", "Raw Materials", "Production", "Public", "Military", "Harbor" };

    /// <summary>
    /// Caches the reflected ZoneSystem.GetGlobalKey(string) method for GlobalKey. If the lookup
    /// fails, it stays null and the lookup is tried again on the next call.
    /// </summary>
    private static MethodInfo miKey;

    /// <summary>
    /// Reads the arguments as name/count pairs. For example, C("Wood",40,"Coins",30) gives {Wood:
    /// 40, Coins: 30}. A repeated name keeps the later count, and a trailing unpaired argument is
    /// skipped by the i + 1 bound. A non-string name or non-int count throws an
    /// InvalidCastException while the static fields are being initialized.
    /// </summary>
    private static Dictionary<string, int> C(params object[] kv)
    {
        var d = new Dictionary<string, int>();
        // Steps by 2, so kv[i] is always a name and kv[i + 1] is its count. An empty call returns
        // an empty dictionary, which CostText shows as "free".
        for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = (int)kv[i + 1];
        return d;
    }

    /// <summary>
    /// Age is the recipe's own tier value, separate from the building's Tier. The Smelter's silver
    /// recipe, for instance, uses 3 while the building uses 2.
    /// </summary>
    private static Recipe R(string name, int age, Dictionary<string, int> output, params Need[] input)
        => new Recipe { Name = name, Age = age, Out = output, In = input.ToList() };

    /// <summary>
    /// Overload resolution sends a call here only when an int sits between the output dictionary
    /// and the needs, because the other overload's params Need[] cannot take an int. The Necklaces
    /// recipe uses this overload to set its own OutCap of 0.
    /// </summary>
    private static Recipe R(string name, int age, Dictionary<string, int> output, int outCap, params Need[] input)
    {
        var r = R(name, age, output, input);
        r.OutCap = outCap;
        return r;
    }

    /// <summary>
    /// Mutates the BDef it is called on and returns that same object, so it can be chained directly
    /// onto an object initializer inside the All array. The first recipe acts as the building's
    /// default. At least one recipe is required, since recipes[0] throws an
    /// IndexOutOfRangeException on an empty call.
    /// </summary>
    private static BDef WithRecipes(this BDef d, params Recipe[] recipes)
    {
        d.Recipes = recipes.ToList();
        // In and Out take references to the first recipe's list and dictionary, not copies. A
        // change made through d.In or d.Out is therefore also seen through Recipes[0].
        d.In = recipes[0].In;
        d.Out = recipes[0].Out;
        return d;
    }

    /// <summary>
    /// The checks run in a fixed order. The dev switch wins over everything, and a missing Tech
    /// blocks even tier 0 buildings such as Scout's Lodge. After those two checks, tier 0 is always
    /// available.
    /// </summary>
    public static bool Unlocked(BDef d)
    {
        if (DevTools.AllTiers) return true;
        if (d.Tech != null && !Tech.Has(d.Tech)) return false;
        if (d.Tier <= 0) return true;
        // A non-negative Ages.Override replaces the world-key check entirely. For example, with an
        // override of 1, Quarry (Tier 1) is unlocked but Jarl Hall (Tier 2) is not, whatever
        // bosses have been defeated.
        if (Ages.Override >= 0) return Ages.Override >= d.Tier;
        // Maps the tier straight to a boss key. Quarry, at Tier 1, checks "defeated_eikthyr", and
        // Silver Mine, at Tier 3, checks "defeated_bonemass". Mathf.Min clamps any tier above 6 to
        // "defeated_queen", so a high tier cannot index past the end of the array.
        return GlobalKey(UnlockKeys[Mathf.Min(d.Tier, UnlockKeys.Length - 1)]);
    }

    /// <summary>
    /// Calls ZoneSystem.GetGlobalKey through reflection instead of directly, and reduces every
    /// failure to false. A missing ZoneSystem instance, a method that cannot be found and any
    /// thrown exception all report the key as absent. An absent key therefore also means a tiered
    /// building stays locked.
    /// </summary>
    public static bool GlobalKey(string key)
    {
        try
        {
            if (ZoneSystem.instance == null) return false;
            // The Type array selects the overload that takes a single string, so an overload with
            // a different signature is not picked up.
            if (miKey == null) miKey = AccessTools.Method(typeof(ZoneSystem), "GetGlobalKey", new Type[] { typeof(string) });
            // Invoke returns object, and the cast assumes the method's return type is bool. A
            // different return type would throw, and the catch below would turn that into false.
            if (miKey != null) return (bool)miKey.Invoke(ZoneSystem.instance, new object[] { key });
        }
        catch (Exception e) { Plugin.Quiet(e, "Buildings.cs:189"); }
        return false;
    }

    /// <summary>
    /// Maps internal item IDs to display names. Only IDs listed here are renamed.
    /// </summary>
    static readonly Dictionary<string, string> names = new()
    {
        { "Wood","Wood" }, { "Stone","Stone" }, { "Coins","Coins" }, { "Coal","Coal" },
        { "Honey","Honey" }, { "CookedMeat","Cooked Meat" }, { "RawMeat","Raw Meat" }, { "MeadHealthMinor","Mead" },
        { "Raspberry","Raspberries" }, { "Blueberries","Blueberries" }, { "Carrot","Carrots" },
        { "Barley","Barley" }, { "BarleyFlour","Flour" }, { "Bread","Bread" },
        { "Mushroom","Mushrooms" }, { "Flint","Flint" }, { "DeerHide","Deer Hide" }, { "CookedDeerMeat","Cooked Venison" }, { "DeerMeat","Venison" },
        { "SpearFlint","Flint Spears" }, { "ShieldWood","Wooden Shields" },
        { "FishCooked","Fish" }, { "Amber","Amber" }, { "AmberPearl","Amber Pearls" }, { "Ruby","Rubies" }, { "SilverNecklace","Silver Necklaces" },
        { "Iron","Iron" }, { "Bronze","Bronze" }, { "TrollHide","Troll Hide" }, { "FineWood","Fine Wood" }, { "QueenBee","Queen Bees" }, { "BarleySeeds","Barley Seeds" },
        { "Resin","Resin" }, { "Feathers","Feathers" }, { "LeatherScraps","Leather Scraps" }, { "IronScrap","Scrap Iron" }, { "SilverOre","Silver Ore" },
        { "SurtlingCore","Surtling Cores" }, { "BoneFragments","Bone Fragments" }, { "WitheredBone","Withered Bones" }, { "Chain","Chains" },
        { "Entrails","Entrails" }, { "Ooze","Ooze" }, { "Crystal","Crystals" }, { "JuteRed","Red Jute" },
        { "WolfHairBundle","Fenris Hair" }, { "WolfClaw","Fenris Claws" }, { "BlackCore","Black Cores" },
        { "Softtissue","Soft Tissue" }, { "Carapace","Carapace" }, { "Mandible","Mandibles" }, { "RoyalJelly","Royal Jelly" },
        { "SwordIron","Iron Swords" }, { "ShieldBanded","Banded Shields" }, { "SwordSilver","Silver Swords" }, { "ShieldSilver","Silver Shields" }, { "Silver", "Silver" },
    };
    /// <summary>
    /// An ID without an entry is returned unchanged. For example, an unlisted "Tar" displays as
    /// "Tar".
    /// </summary>
    public static string Nice(string item) => names.TryGetValue(item, out var n) ? n : item;
    /// <summary>
    /// Builds a comma-separated text in the dictionary's enumeration order. For example, the Karl
    /// House cost {Wood: 40, Coins: 30} becomes "40 Wood, 30 Coins".
    /// </summary>
    public static string CostText(Dictionary<string, int> cost)
    {
        // An empty cost dictionary returns "free" rather than an empty string.
        if (cost.Count == 0) return "free";
        return string.Join(", ", cost.Select(kv => kv.Value + " " + Nice(kv.Key)).ToArray());
    }
}
