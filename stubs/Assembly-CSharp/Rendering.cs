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

namespace UnityEngine
{
    public class Mesh : Object { }
    public class Texture : Object { }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public class Texture2D : Texture
    {
        public Color32[] pixels32 = System.Array.Empty<Color32>();
        public Color32[] GetPixels32() => pixels32;
    }
    public class MeshFilter : Component { }
    public class ParticleSystem : Component { }
}

namespace UnityEngine.Rendering { }

namespace Il2CppTMPro
{
    /// <summary>A text label; it holds its text.</summary>
    public class TextMeshProUGUI
    {
        public string text;
    }
}
