using System.IO;
namespace ValheimAnno {
/// <summary>One entry in the Import tab: a file in the blueprints folder, with metadata from the sidecar and, for the pickable list, a parsed plan.</summary>
public class ImportedBP
{
    public string Name, File, Stem, Category, Source, Hash;
    public int PieceLines, Cost, Skipped;
    public bool Vbuild;
    Blueprint bp;
    public bool Parsed { get { return bp != null; } }
    /// <summary>
    /// The plan is parsed on first access and kept; Parsed reports whether that has happened yet.
    /// </summary>
    public Blueprint BP { get { return bp != null ? bp : (bp = Imports.Parse(this)); } }

    /// <summary>
    /// Entries built from a ready plan carry no file, and use a "pick_" stem to keep them apart
    /// from imported files.
    /// </summary>
    public static ImportedBP FromPlan(string name, Blueprint plan) { return new ImportedBP { Name = name, Stem = "pick_" + name, bp = plan, PieceLines = plan.Parts.Count }; }
}
}
