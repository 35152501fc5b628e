namespace ValheimAnno
{
    /// <summary>
    /// Building types. The numbers are saved (ZDO "anno_bld", layout files, the town file), so
    /// they must never change: None is 0 (only positive ids are buildings), then the types in the
    /// order of Defs.All.
    /// </summary>
    public enum BType
    {
        None = 0,
        Lager = 1, Wohnhaus = 2, KarlHaus = 3, JarlHalle = 4,
        Holzfaeller = 5, Sammler = 6, Jaeger = 7, Steinbruch = 8,
        Imkerei = 9, Raeucherei = 10, Koehlerei = 11, Brauerei = 12,
        Karottenhof = 13, Gerstenhof = 14, Muehle = 15, Baeckerei = 16,
        Skaldenfeuer = 17, Waffenschmied = 18, Spaeherhuette = 19, Wachturm = 20,
        Kaserne = 21, Taverne = 22, Hafen = 23, Werft = 24,
        Fischer = 25, Expeditionshalle = 26, Schmelze = 27, Ruestschmiede = 28,
        Silbermine = 29, Silberschmiede = 30,
    }

    /// <summary>
    /// What a villager does. Saved as int in ZDO "anno_job": Holz is the default 1, residents
    /// (Walker) are 7, soldiers 8, archers 9. None and Keiner are the same "no job".
    /// </summary>
    public enum Job
    {
        None = 0, Keiner = 0,
        Holz = 1, Stein = 2, Sammeln = 3, Jagd = 4, Farm = 5, Station = 6,
        Walker = 7, Soldier = 8, Archer = 9,
        Scout = 10, Builder = 11, Warrior = 12,
    }

    /// <summary>
    /// A member's rank in a town. Ranks are compared with &gt;= and index Town.RankNames and
    /// Town.RankRights, so the order is fixed; saved as int in MemberData.Rank.
    /// </summary>
    public enum Rank { None = 0, Guest = 1, Citizen = 2, Builder = 3, CoOwner = 4, Owner = 5 }

    /// <summary>
    /// SiteData.Kind as an enum; the numbers are those of Sites.Boss … Sites.Dvergr.
    /// </summary>
    public enum SiteKind
    {
        Boss = Sites.Boss, BossCamp = Sites.Boss,
        Clan = Sites.Clan, Village = Sites.Clan,
        Camp = Sites.Tribe,
        Ally = Sites.Dvergr,
    }

    /// <summary>
    /// SiteData.Status as an enum; the numbers are those of Sites.StWar … Sites.StTributary.
    /// Free and Razed give 1 and 2 knowledge per site (agreement and alliance).
    /// </summary>
    public enum SiteStatus
    {
        Enemy = Sites.StWar,
        Free = Sites.StAgreement,
        Razed = Sites.StAlliance,
        Conquered = Sites.StTributary,
    }

    /// <summary>
    /// When the small nature (trees, rocks, grass) is scaled down; saved in the config.
    /// </summary>
    public enum NatureScale { Off = 0, CityViewOnly = 1, Always = 2 }

    /// <summary>
    /// House tiers as passed to Ledger.Houses (BDef.HouseTier).
    /// </summary>
    public static class HType
    {
        public const int Jarlshof = 3;
    }

    /// <summary>
    /// Soldier/scout modes stored under "anno_smode"; the same numbers as Scout.Home, Auto,
    /// Target and Aboard.
    /// </summary>
    public static class SMode
    {
        public const int Guard = 0, Roam = 1, Return = 2, Aboard = 3;
    }
}
