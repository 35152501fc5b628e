/*
 * Declares two field-only classes, ShipData, which is marked serializable, and ShipKind, which is
 * not.
 */
using System.Collections.Generic;
namespace ValheimAnno {
/// <summary>
/// Strings start empty and lists start allocated, so a new instance has no null fields of those
/// types.
/// </summary>
[System.Serializable] public class ShipData {
  public string Name = ""; public int Id; public int Kind; public int Home;
  public int Site; public int PathSite; public int Phase; public float T; public float Dur;
  public bool Active; public int Trips; public int Profit; public float X; public float Z; public float Yaw;
  public int Troops; public bool Resume; public bool Explore; public float LX; public float LZ;
  public List<float> Path = new List<float>();
  public List<KV> Cargo = new List<KV>(), Export = new List<KV>(), Import = new List<KV>();
  public string Last = "";
}
public class ShipKind { public string Prefab, Name, Desc; public int Age, Cap, Troops; public float Speed, Build, YOff;
  /// <summary>
  /// Cost has no initializer, so it stays null until assigned.
  /// </summary>
  public Dictionary<string,int> Cost; }

}
