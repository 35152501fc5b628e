// Stand-in for the Unity engine (not the engine): namespaces src/ imports without using a type from them.
namespace UnityEngine.AI
{
    internal static class NamespacePlaceholder { }
}

namespace UnityEngine.EventSystems
{
    internal static class NamespacePlaceholder { }
}
