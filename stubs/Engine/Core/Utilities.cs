// Stand-in for the Unity engine (not the engine): RectTransformUtility's projection and
// StaticBatchingUtility (nothing is drawn, so batching changes nothing).
namespace UnityEngine
{
    public static class RectTransformUtility
    {
        /// <summary>Screen pixels (y up) of a world point; with no camera (overlay canvas) the world x/y are pixels already.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }

    public static class StaticBatchingUtility
    {
        public static void Combine(GameObject[] gos, GameObject staticBatchRoot) { }
    }
}
