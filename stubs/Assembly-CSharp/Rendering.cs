// Stand-in for the engine's rendering types: they hold state and draw nothing.
namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }
}

namespace UnityEngine.UI
{
    /// <summary>The engine's UI controls; the mod imports the namespace only.</summary>
    public class Graphic : Behaviour { }
}

namespace UnityEngine.Networking
{
    /// <summary>The engine's web requests; the mod imports the namespace only.</summary>
    public class UnityWebRequest { }
}
