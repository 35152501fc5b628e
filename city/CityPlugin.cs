using BepInEx;

namespace ValheimAnno
{
    /// <summary>
    /// The city builder. Its Awake attaches it to the World Edit plugin, which then runs its city
    /// half and keeps its settings in this plugin's config file. The loader runs every Awake
    /// before any Start, so this happens before Plugin.Start.
    /// </summary>
    [BepInPlugin(Plugin.CityGuid, "Valheim City Builder", Plugin.Version)]
    [BepInDependency(Plugin.Guid)]
    public class CityPlugin : BaseUnityPlugin
    {
        void Awake() { Plugin.AttachCity(this); }
    }
}
