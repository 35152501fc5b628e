/*
 * Finds item icons in ObjectDB and piece icons in ZNetScene by prefab name, caches each answer
 * (null included), and draws a sprite's area of its texture with IMGUI.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace ValheimAnno {
/// <summary>Item and piece icons pulled out of the game's databases, for drawing "blueprint shortcuts" in the notes.</summary>
public static class Icons
{
    static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
    public static Sprite Item(string prefab)
    {
        Sprite s;
        // The prefix keeps an item and a piece that share one prefab name apart in the shared
        // cache.
        string key = "i:" + prefab;
        if (cache.TryGetValue(key, out s)) return s;
        try { GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null; ItemDrop it = go != null ? go.GetComponent<ItemDrop>() : null; s = it != null ? it.m_itemData.GetIcon() : null; }
        catch (Exception e) { Plugin.Quiet(e, "Icons.cs:22"); s = null; }
        // Null is cached only once ObjectDB exists, so lookups made before it loads are retried.
        if (s != null || ObjectDB.instance != null) cache[key] = s;
        return s;
    }
    public static Sprite Piece(string prefab)
    {
        Sprite s;
        string key = "p:" + prefab;
        if (cache.TryGetValue(key, out s)) return s;
        try { GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null; Piece pc = go != null ? go.GetComponent<Piece>() : null; s = pc != null ? pc.m_icon : null; }
        catch (Exception e) { Plugin.Quiet(e, "Icons.cs:38"); s = null; }
        if (s != null || ZNetScene.instance != null) cache[key] = s;
        return s;
    }
    public static void Draw(Rect r, Sprite s)
    {
        if (s == null || s.texture == null) return;
        Texture2D tx = s.texture;
        Rect tr = s.textureRect;
        // UVs are pixels divided by texture size: a sprite at x 128, 64 wide, in a 512 texture
        // gives x 0.25, width 0.125.
        GUI.DrawTextureWithTexCoords(r, tx, new Rect(tr.x / tx.width, tr.y / tx.height, tr.width / tx.width, tr.height / tx.height));
    }
}
}
