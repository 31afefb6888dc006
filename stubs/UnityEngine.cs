// Stand-in for the Unity engine: only what src/FixerPlugin.cs uses.
namespace UnityEngine
{
    public class MonoBehaviour
    {
    }
}
