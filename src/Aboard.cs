using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// Soldiers and heroes carried by ship. While a member's ZDO has Expeditions.AboardKey set,
    /// its body is switched off (so nothing walks it back from the spot Expeditions keeps its ZDO
    /// at) and remembered here; Show switches it on again. Tick brings back bodies whose ZDO is no
    /// longer aboard, e.g. when the flag was cleared elsewhere.
    /// </summary>
    public static class Aboard
    {
        static readonly List<GameObject> hidden = new List<GameObject>();

        public static bool Is(ZNetView nv)
        {
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool(Expeditions.AboardKey, false);
        }

        public static void Hide(GameObject go)
        {
            if (go == null) return;
            if (!hidden.Contains(go)) hidden.Add(go);
            if (go.activeSelf) go.SetActive(false);
        }

        public static void Show(GameObject go)
        {
            if (go == null) return;
            hidden.Remove(go);
            if (!go.activeSelf) go.SetActive(true);
        }

        public static void Tick()
        {
            for (int i = hidden.Count - 1; i >= 0; i--)
            {
                GameObject go = hidden[i];
                ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
                // Destroyed bodies (zone unloaded, dead) are forgotten.
                if (nv == null || !nv.IsValid()) { hidden.RemoveAt(i); continue; }
                if (Is(nv)) continue;
                hidden.RemoveAt(i);
                go.SetActive(true);
                Expeditions.MoveBody(go, nv.GetZDO().GetPosition());
            }
        }

        /// <summary>Switches every remembered body on again and forgets them (a body still aboard hides itself again).</summary>
        public static void Clear()
        {
            foreach (GameObject go in hidden) if (go != null && !go.activeSelf) go.SetActive(true);
            hidden.Clear();
        }
    }
}
