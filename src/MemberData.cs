/*
 * Serializable member record whose Id parses Player as a long, else 0.
 */
using System;

namespace ValheimAnno
{
    [Serializable]
    public class MemberData { public long Id => long.TryParse(Player, out var v) ? v : 0; public string Player = ""; public string Name = ""; public int Rank; public double Since; }

}
