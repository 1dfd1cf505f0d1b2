using UnityEngine;

namespace Multibonk.Modules.CombatVisuals;

/// <summary>Receiver-local catalogs; absent shared assets intentionally resolve to null rather than being remote-loaded.</summary>
internal static class NativeCosmeticAssets
{
    /// <summary>
    /// A key combines name, vertex count and submesh count, so each client can match its own copy
    /// of the mesh without sending the asset.
    /// </summary>
    internal static int MeshKey(UnityEngine.Mesh mesh) => mesh == null ? 0 : Hash($"{mesh.name}:{mesh.vertexCount}:{mesh.subMeshCount}");
    internal static int TextureKey(UnityEngine.Texture texture) => texture == null ? 0 : Hash($"{texture.name}:{texture.width}:{texture.height}:{(int)texture.dimension}");
    /// <summary>
    /// FNV-1a, with 0 remapped to 1 so that 0 stays reserved for "no asset".
    /// </summary>
    private static int Hash(string value) { unchecked { uint h=2166136261; foreach (var c in value) { h ^= c; h *= 16777619; } return (int)(h == 0 ? 1u : h); } }
    private static readonly Dictionary<int, UnityEngine.Mesh> Meshes = new();
    private static readonly Dictionary<int, UnityEngine.Texture> Textures = new();
    private static float _nextScan;
    /// <summary>
    /// A destroyed Unity object compares equal to null, so a stale catalog entry resolves to null.
    /// </summary>
    internal static UnityEngine.Mesh? ResolveMesh(int key) => key != 0 && Meshes.TryGetValue(key, out var m) && m != null ? m : null;
    internal static UnityEngine.Texture? ResolveTexture(int key) => key != 0 && Textures.TryGetValue(key, out var t) && t != null ? t : null;
    internal static void Clear() { Meshes.Clear(); Textures.Clear(); _nextScan = 0; }
    /// <summary>
    /// Catalogs the meshes and textures loaded here, by key, at most every 2 s; Clear makes the
    /// next call scan at once.
    /// </summary>
    internal static void Refresh()
    {
        if (Time.unscaledTime < _nextScan) return;
        _nextScan = Time.unscaledTime + 2f;
        foreach (var mesh in Resources.FindObjectsOfTypeAll<UnityEngine.Mesh>()) if (MeshKey(mesh) is int key and not 0) Meshes[key] = mesh;
        foreach (var texture in Resources.FindObjectsOfTypeAll<UnityEngine.Texture>()) if (TextureKey(texture) is int key and not 0) Textures[key] = texture;
    }
}
