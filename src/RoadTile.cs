/*
 * Keeps the Roads registry matching live road pieces: Attach only adds the component to networked
 * objects whose ZDO has the anno_road flag, and each tile registers its position on enable and
 * unregisters it on disable.
 */
using UnityEngine;

namespace ValheimAnno
{
    public class RoadTile : MonoBehaviour
    {
        Vector3 pos;

        public static void Attach(GameObject go)
        {
            if (go == null || go.GetComponent<RoadTile>() != null) return;
            ZNetView nview = go.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.GetZDO().GetBool("anno_road", false)) return;
            go.AddComponent<RoadTile>();
        }

        void OnEnable()
        {
            // Cached so OnDisable unregisters the same position even if the object has moved
            // since.
            pos = transform.position;
            Roads.Register(pos, Roads.TypeOfPiece(Util.PrefabName(gameObject)));
        }

        void OnDisable()
        {
            Roads.Unregister(pos);
        }
    }
}
