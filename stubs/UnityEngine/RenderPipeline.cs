// Stand-in for UnityEngine.Rendering and the HD Render Pipeline: render-state calls that change
// nothing observable without a GPU.
namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public static class HDMaterial
    {
        public static void ValidateMaterial(Material material) { }
    }

    public sealed class HDAdditionalCameraData : MonoBehaviour { }
}
