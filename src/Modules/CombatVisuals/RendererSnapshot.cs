/*
 * Records the visible renderers under a root GameObject as CosmeticSnapshot.RendererState records,
 * with everything stored relative to the root, and rebuilds them on another instance. A record
 * holds transforms, line and trail points, material colors, shader properties, mesh and texture
 * keys, and particle data. Each record is keyed by the renderer's position in
 * GetComponentsInChildren(true), so Capture and Apply need the same hierarchy order. Capture keeps
 * at most 16 records within a byte budget and a particle allowance shared by the whole entry.
 * Apply hides every renderer first, then restores and reveals only the listed ones. Particle
 * playback progress is kept per index in sets the caller owns and passes in on each call.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace Multibonk.Modules.CombatVisuals;

internal static class RendererSnapshot
{
    /// <summary>
    /// bytes returns the total WireSize of the kept states. omitted counts visible renderers
    /// dropped by the 16-record cap, an index above 1023, an invalid state or the budget. Example:
    /// with budget 1000 and states of 400, 400 and 300 bytes, the first two are kept (800), 1100
    /// exceeds the budget so the third is omitted, and scanning continues.
    /// </summary>
    internal static List<CosmeticSnapshot.RendererState> Capture(
        GameObject root,
        int budget,
        out int bytes,
        out int omitted
    ) {
        bytes = 0;
        omitted = 0;
        List<CosmeticSnapshot.RendererState> states = new List<CosmeticSnapshot.RendererState>();
        // Inactive children are included so every index matches the array that Apply builds with
        // the same argument.
        var renderers = root.GetComponentsInChildren<Renderer>(true);
        int particlesLeft = CosmeticSnapshot.MaxParticlesPerEntry;
        for (int i = 0; i < renderers.Length; i++) {
            var renderer = renderers[i];
            // Hidden renderers use up an index but do not count as omitted.
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
            // Capping at index 1023 keeps the value well inside the ushort Index.
            if (states.Count >= 16 || i > 1023) {
                omitted++;
                continue;
            }

            Transform t = renderer.transform;
            Vector3 localPosition = root.transform.InverseTransformPoint(t.position);
            Quaternion localRotation =
                Quaternion.Inverse(root.transform.rotation) * t.rotation;
            // Divide maps an axis with a near-zero root scale to 0.
            Vector3 localScale = Divide(t.lossyScale, root.transform.lossyScale);
            var state = new CosmeticSnapshot.RendererState {
                Index = (ushort)i,
                Flags = renderer.enabled && renderer.gameObject.activeInHierarchy
                    ? (byte)1
                    : (byte)0,
                Transform = new[] {
                    localPosition.x,
                    localPosition.y,
                    localPosition.z,
                    localRotation.x,
                    localRotation.y,
                    localRotation.z,
                    localRotation.w,
                    localScale.x,
                    localScale.y,
                    localScale.z,
                },
            };

            var line = renderer.TryCast<LineRenderer>();
            if (line != null) {
                state.Flags |= 2;
                // Downsamples to at most 64 points and always keeps the first and last. Example:
                // 200 positions give source 3 for point 1 and source 199 for point 63. The long
                // product guards against overflow.
                int count = Math.Min(line.positionCount, 64);
                state.Points = new float[count * 3];
                for (int point = 0; point < count; point++) {
                    int source = count <= 1
                        ? 0
                        : (int)((long)point * (line.positionCount - 1) / (count - 1));
                    Vector3 position = line.GetPosition(source);
                    // Local-space line points are moved to world space first, so the stored points
                    // are always root-relative.
                    if (!line.useWorldSpace) position = t.TransformPoint(position);
                    position = root.transform.InverseTransformPoint(position);
                    state.Points[point * 3] = position.x;
                    state.Points[point * 3 + 1] = position.y;
                    state.Points[point * 3 + 2] = position.z;
                }
                // Appearance layout: 0–1 widths, 2–5 start color, 6–9 end color, 10–13 _Color,
                // 14–17 _EmissionColor, 18–19 texture offset, 20–21 texture scale.
                state.Appearance[0] = line.startWidth;
                state.Appearance[1] = line.endWidth;
                PutColor(state.Appearance, 2, line.startColor);
                PutColor(state.Appearance, 6, line.endColor);
            }

            Material material = renderer.sharedMaterial;
            CaptureShaderValues(renderer, state);
            var meshFilter = renderer.GetComponent<MeshFilter>();
            var skinned = renderer.TryCast<SkinnedMeshRenderer>();
            // A MeshFilter's mesh takes precedence over a skinned mesh. With neither present, the
            // key is computed from null.
            state.MeshKey = NativeCosmeticAssets.MeshKey(
                meshFilter != null ? meshFilter.sharedMesh : skinned?.sharedMesh
            );
            if (material != null) {
                // Bit 16 tells Apply to write the colors and tiling below into a property block.
                state.Flags |= 16;
                if (material.HasProperty("_Color"))
                    PutColor(state.Appearance, 10, material.GetColor("_Color"));
                if (material.HasProperty("_EmissionColor"))
                    PutColor(state.Appearance, 14, material.GetColor("_EmissionColor"));
                if (material.HasProperty("_MainTex")) {
                    Vector2 offset = material.mainTextureOffset;
                    Vector2 scale = material.mainTextureScale;
                    state.Appearance[18] = offset.x;
                    state.Appearance[19] = offset.y;
                    state.Appearance[20] = scale.x;
                    state.Appearance[21] = scale.y;
                }
            }

            var particles = renderer.GetComponent<ParticleSystem>();
            var trail = renderer.TryCast<TrailRenderer>();
            // The trail path reuses the same Points and Appearance slots as the line path, but
            // treats its positions as world space.
            if (trail != null) {
                state.Flags |= 32;
                int count = Math.Min(trail.positionCount, 64);
                state.Points = new float[count * 3];
                for (int point = 0; point < count; point++) {
                    int source = count <= 1
                        ? 0
                        : (int)((long)point * (trail.positionCount - 1) / (count - 1));
                    Vector3 position = trail.GetPosition(source);
                    position = root.transform.InverseTransformPoint(position);
                    state.Points[point * 3] = position.x;
                    state.Points[point * 3 + 1] = position.y;
                    state.Points[point * 3 + 2] = position.z;
                }
                state.Appearance[0] = trail.startWidth;
                state.Appearance[1] = trail.endWidth;
                PutColor(state.Appearance, 2, trail.startColor);
                PutColor(state.Appearance, 6, trail.endColor);
            }
            if (particles != null) {
                if (particles.isPlaying) state.Flags |= 4;
                if (particles.isPaused) state.Flags |= 8;
                state.ParticleTime = particles.time;
                // The uint seed is reinterpreted as an int, and Apply casts it back to uint.
                state.ParticleSeed = (int)particles.randomSeed;
                // The per-renderer maximum is further limited by whatever remains of the entry's
                // particle allowance.
                CaptureParticles(root.transform, particles, state,
                    Math.Min(CosmeticSnapshot.MaxParticlesPerRenderer, particlesLeft));
            }

            // The budget is checked only after the full state is built. A rejected state uses up
            // neither bytes nor particle allowance.
            if (!state.Valid() || bytes + state.WireSize > budget) {
                omitted++;
                continue;
            }
            states.Add(state);
            bytes += state.WireSize;
            particlesLeft -= state.Particles.Count;
        }
        return states;
    }

    /// <summary>
    /// The caller keeps the three collections across calls for the same root. nativeMeshFilters
    /// receives the instance ids of filters whose mesh was replaced.
    /// </summary>
    internal static void Apply(
        GameObject root,
        List<CosmeticSnapshot.RendererState> states,
        HashSet<ushort> initializedParticles,
        HashSet<int> nativeMeshFilters,
        Dictionary<ushort, bool> prefabParticleEmission
    ) {
        var renderers = root.GetComponentsInChildren<Renderer>(true);
        // Pooled nodes may contain stale visual children. Reveal exactly
        // the captured set.
        foreach (var renderer in renderers) renderer.enabled = false;
        foreach (var state in states) {
            // Records whose index does not exist in this hierarchy are ignored.
            if (state.Index >= renderers.Length) continue;
            var renderer = renderers[state.Index];
            var t = renderer.transform;
            var value = state.Transform;
            // The root's own transform is never moved, only its descendants.
            if (t != root.transform) {
                t.SetPositionAndRotation(
                    root.transform.TransformPoint(new Vector3(value[0], value[1], value[2])),
                    root.transform.rotation *
                        new Quaternion(value[3], value[4], value[5], value[6])
                );
                Vector3 childScale = Vector3.Scale(
                    root.transform.lossyScale,
                    new Vector3(value[7], value[8], value[9])
                );
                // Dividing the target lossy scale by the parent's lossy scale turns it into a
                // local scale, reversing the division done in Capture.
                t.localScale = t.parent == null
                    ? childScale
                    : Divide(childScale, t.parent.lossyScale);
            }
            bool visible = (state.Flags & 1) != 0;
            // Ancestors are activated up to, but not including, the root.
            if (visible) {
                // Restore the ancestor path under this particular child too.
                for (
                    Transform ancestor = t;
                    ancestor != null && ancestor != root.transform;
                    ancestor = ancestor.parent
                )
                    ancestor.gameObject.SetActive(true);
            }
            renderer.enabled = visible;
            // When the key does not resolve, the renderer keeps its current mesh.
            var mesh = NativeCosmeticAssets.ResolveMesh(state.MeshKey);
            if (mesh != null) {
                var filter = renderer.GetComponent<MeshFilter>();
                if (filter != null) {
                    filter.sharedMesh = mesh;
                    nativeMeshFilters.Add(filter.GetInstanceID());
                }
                var skinned = renderer.TryCast<SkinnedMeshRenderer>();
                if (skinned != null) skinned.sharedMesh = mesh;
            }
            var line = renderer.TryCast<LineRenderer>();
            if (line != null && (state.Flags & 2) != 0) {
                // Points are stored root-relative and restored in world coordinates, so world
                // space is forced on whatever the prefab used.
                line.useWorldSpace = true;
                line.positionCount = state.Points.Length / 3;
                for (int point = 0; point < line.positionCount; point++)
                    line.SetPosition(
                        point,
                        root.transform.TransformPoint(new Vector3(
                            state.Points[point * 3],
                            state.Points[point * 3 + 1],
                            state.Points[point * 3 + 2]
                        ))
                    );
                line.startWidth = state.Appearance[0];
                line.endWidth = state.Appearance[1];
                line.startColor = ColorAt(state.Appearance, 2);
                line.endColor = ColorAt(state.Appearance, 6);
            }
            var material = renderer.sharedMaterial;
            if (material != null && (state.Flags & 16) != 0) {
                // A property block changes only this renderer and leaves the shared material asset
                // untouched.
                var block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                if (material.HasProperty("_Color"))
                    block.SetColor("_Color", ColorAt(state.Appearance, 10));
                if (material.HasProperty("_EmissionColor"))
                    block.SetColor("_EmissionColor", ColorAt(state.Appearance, 14));
                // _MainTex_ST is ordered (scale.x, scale.y, offset.x, offset.y), which is why
                // slots 20, 21, 18, 19 are used in that order.
                if (material.HasProperty("_MainTex"))
                    block.SetVector(
                        "_MainTex_ST",
                        new Vector4(
                            state.Appearance[20],
                            state.Appearance[21],
                            state.Appearance[18],
                            state.Appearance[19]
                        )
                    );
                renderer.SetPropertyBlock(block);
            }
            // Writes per-slot blocks, which are separate from the renderer-wide block set just
            // above.
            ApplyShaderValues(renderer, state);
            var distantTrail = renderer.TryCast<TrailRenderer>();
            if (distantTrail != null && (state.Flags & 32) != 0) {
                // Emission is turned off and old points are cleared, so the trail shows only the
                // captured points.
                distantTrail.emitting = false;
                distantTrail.Clear();
                for (int point = 0; point < state.Points.Length / 3; point++)
                    distantTrail.AddPosition(root.transform.TransformPoint(new Vector3(
                        state.Points[point * 3],
                        state.Points[point * 3 + 1],
                        state.Points[point * 3 + 2]
                    )));
                distantTrail.startWidth = state.Appearance[0];
                distantTrail.endWidth = state.Appearance[1];
                distantTrail.startColor = ColorAt(state.Appearance, 2);
                distantTrail.endColor = ColorAt(state.Appearance, 6);
            }
            var system = renderer.GetComponent<ParticleSystem>();
            if (system != null) {
                var emission = system.emission;
                // The prefab's authored emission is recorded the first time an index is seen.
                // ApplyParticles turns emission off, so later calls restore this recorded value.
                if (!prefabParticleEmission.TryGetValue(state.Index, out bool authoredEmission))
                    prefabParticleEmission[state.Index] = authoredEmission = emission.enabled;
                // Bit 64 means explicit particles were captured, even when there were none.
                // Without it, playback is rebuilt from the seed and time.
                if ((state.Flags & 64) != 0) {
                    ApplyParticles(root.transform, system, state);
                    initializedParticles.Add(state.Index);
                } else {
                    emission.enabled = authoredEmission;
                    var playback = CosmeticSnapshot.ParticleDecision(
                        state.Flags,
                        initializedParticles.Contains(state.Index)
                    );
                    if (playback == CosmeticSnapshot.ParticlePlayback.InitializeAndPlay ||
                        playback == CosmeticSnapshot.ParticlePlayback.InitializeAndPause) {
                        system.useAutoRandomSeed = false;
                        system.randomSeed = (uint)state.ParticleSeed;
                        // A fixed seed makes the result repeat across calls. Catch-up simulation
                        // is capped at 2 seconds and restarts the system.
                        system.Simulate(Math.Min(state.ParticleTime, 2f), false, true, true);
                        initializedParticles.Add(state.Index);
                    }
                    if (playback == CosmeticSnapshot.ParticlePlayback.Pause ||
                        playback == CosmeticSnapshot.ParticlePlayback.InitializeAndPause) {
                        system.Pause(false);
                    } else if (playback == CosmeticSnapshot.ParticlePlayback.Play ||
                               playback == CosmeticSnapshot.ParticlePlayback.InitializeAndPlay) {
                        if (!system.isPlaying) system.Play(false);
                    } else {
                        system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                        // Forgetting the index means the next play simulates from scratch again.
                        initializedParticles.Remove(state.Index);
                    }
                }
            }
        }
    }

    // Use Unity's shader metadata, not names or numeric handles.
    private static void CaptureShaderValues(
        Renderer renderer,
        CosmeticSnapshot.RendererState state
    ) {
        // Reads up to 4 material slots and up to 256 properties per shader, with at most 16 values
        // in total.
        Il2CppReferenceArray<Material> shared = renderer.sharedMaterials;
        // Pass 0 takes properties overridden in a property block and pass 1 takes the rest, so
        // overrides claim the 16 slots first.
        for (int pass = 0; pass < 2; pass++) {
        for (int slot = 0; slot < shared.Length && slot < 4; slot++) {
            Material source = shared[slot];
            Shader shader = source?.shader;
            if (shader == null) continue;
            var perRendererBlock = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(perRendererBlock, slot);
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            // A per-slot block is used when it is non-empty, otherwise the renderer-wide block.
            int count = shader.GetPropertyCount();
            for (int i = 0; i < count && i < 256 &&
                 state.ShaderValues.Count < 16; i++) {
                string name = shader.GetPropertyName(i);
                ShaderPropertyType type = shader.GetPropertyType(i);
                // Keeps Color, Vector, Float, Range and Texture, and skips anything ordered after
                // Texture in the enum, such as Int.
                if (type > ShaderPropertyType.Texture) continue;
                var effectiveBlock = perRendererBlock.isEmpty ? block : perRendererBlock;
                bool overridden = effectiveBlock.HasProperty(name);
                if ((pass == 0) != overridden) continue;
                var value = new CosmeticSnapshot.ShaderValue {
                    Slot = (byte)slot,
                    Index = (ushort)i,
                    Kind = (byte)type,
                };
                Vector4 v;
                if (type == ShaderPropertyType.Color) {
                    Color c = overridden
                        ? effectiveBlock.GetColor(name)
                        : source.GetColor(name);
                    v = new Vector4(c.r, c.g, c.b, c.a);
                } else if (type == ShaderPropertyType.Vector) {
                    v = overridden
                        ? effectiveBlock.GetVector(name)
                        : source.GetVector(name);
                } else if (type == ShaderPropertyType.Texture) {
                    value.TextureKey = NativeCosmeticAssets.TextureKey(
                        overridden && effectiveBlock.HasTexture(name)
                            ? effectiveBlock.GetTexture(name)
                            : source.GetTexture(name)
                    );
                    // Tiling is stored in _ST order (scale, offset), just as the property block
                    // holds it.
                    string tilingName = name + "_ST";
                    Vector2 scale = source.GetTextureScale(name);
                    Vector2 offset = source.GetTextureOffset(name);
                    v = effectiveBlock.HasVector(tilingName)
                        ? effectiveBlock.GetVector(tilingName)
                        : new Vector4(scale.x, scale.y, offset.x, offset.y);
                } else {
                    // Float and Range properties land here, with the value in x.
                    v = new Vector4(
                        overridden
                            ? effectiveBlock.GetFloat(name)
                            : source.GetFloat(name),
                        0f,
                        0f,
                        0f
                    );
                }
                value.Values = new[] { v.x, v.y, v.z, v.w };
                state.ShaderValues.Add(value);
            }
        }
        }
    }

    private static void ApplyShaderValues(
        Renderer renderer,
        CosmeticSnapshot.RendererState state
    ) {
        Il2CppReferenceArray<Material> shared = renderer.sharedMaterials;
        for (
            int slot = 0;
            slot < shared.Length && slot < 4;
            slot++
        ) {
            Material source = shared[slot];
            Shader shader = source?.shader;
            if (shader == null) continue;
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block, slot);
            // Skips values for other slots, indexes beyond the shader's property count, and type
            // mismatches, for example when a different shader is bound.
            foreach (var value in state.ShaderValues) {
                if (
                    value.Slot != slot ||
                    value.Index >= shader.GetPropertyCount() ||
                    (byte)shader.GetPropertyType(value.Index) != value.Kind
                ) continue;
                string name = shader.GetPropertyName(value.Index);
                float[] v = value.Values;
                var type = (ShaderPropertyType)value.Kind;
                if (type == ShaderPropertyType.Color)
                    block.SetColor(name, new Color(v[0], v[1], v[2], v[3]));
                else if (type == ShaderPropertyType.Vector)
                    block.SetVector(name, new Vector4(v[0], v[1], v[2], v[3]));
                else if (type == ShaderPropertyType.Texture) {
                    block.SetVector(
                        name + "_ST",
                        new Vector4(v[0], v[1], v[2], v[3])
                    );
                    var texture = NativeCosmeticAssets.ResolveTexture(value.TextureKey);
                    if (texture != null) block.SetTexture(name, texture);
                }
                else block.SetFloat(name, v[0]);
            }
            // The block read at the top of the loop is written back with the captured values
            // merged into it.
            renderer.SetPropertyBlock(block, slot);
        }
    }

    private static Transform SimulationTransform(ParticleSystem system) {
        var main = system.main;
        // Returns null for world space, meaning positions need no conversion. A Custom space with
        // no transform assigned also returns null.
        if (main.simulationSpace == ParticleSystemSimulationSpace.World) return null;
        if (main.simulationSpace == ParticleSystemSimulationSpace.Custom)
            return main.customSimulationSpace;
        return system.transform;
    }

    // Particles are in the system's simulation space; world parentage is
    // unrelated. Convert them to the pooled instance's authored root.
    private static void CaptureParticles(
        Transform root,
        ParticleSystem system,
        CosmeticSnapshot.RendererState state,
        int limit
    ) {
        // With particles alive but no allowance left, this returns without bit 64, so Apply falls
        // back to seeded simulation. An empty system still gets bit 64.
        if (system.particleCount != 0 && limit <= 0) return;
        Il2CppStructArray<ParticleSystem.Particle> particles = null;
        try {
            int requested = Math.Min(system.particleCount, 64);
            if (requested == 0) {
                state.Flags |= 64;
                return;
            }
            particles = new Il2CppStructArray<ParticleSystem.Particle>(requested);
            int actual = system.GetParticles(particles, requested);
            var simulation = SimulationTransform(system);
            // Samples evenly when the allowance is smaller than what was read. Example: actual 64
            // and count 10 give source 7 for i=1 and source 63 for i=9.
            int count = Math.Min(actual, limit);
            for (int i = 0; i < count; i++) {
                int source = count <= 1 ? 0 : i * (actual - 1) / (count - 1);
                var raw = particles[source];
                Vector3 position = raw.m_Position;
                Vector3 velocity = raw.m_Velocity;
                if (simulation != null) {
                    position = simulation.TransformPoint(position);
                    velocity = simulation.TransformVector(velocity);
                }
                // After this step positions and velocities are relative to the root, whatever the
                // simulation space.
                position = root.InverseTransformPoint(position);
                velocity = root.InverseTransformVector(velocity);
                Vector3 rotation = raw.m_Rotation;
                Vector3 size = raw.m_StartSize;
                Vector3 axis = raw.m_AxisOfRotation;
                Vector3 angular = raw.m_AngularVelocity;
                Color32 color = raw.m_StartColor;
                var value = new CosmeticSnapshot.ParticleValue {
                    Values = new[] {
                        position.x,
                        position.y,
                        position.z,
                        velocity.x,
                        velocity.y,
                        velocity.z,
                        rotation.x,
                        rotation.y,
                        rotation.z,
                        size.x,
                        size.y,
                        size.z,
                        axis.x,
                        axis.y,
                        axis.z,
                        angular.x,
                        angular.y,
                        angular.z,
                        raw.m_Lifetime,
                        raw.m_StartLifetime,
                    },
                    Color = color.r | color.g << 8 | color.b << 16 | color.a << 24,
                    Seed = (int)raw.m_RandomSeed,
                    ParentSeed = (int)raw.m_ParentRandomSeed,
                    Flags = (int)raw.m_Flags,
                    MeshIndex = raw.m_MeshIndex,
                };
                // Invalid particles are dropped one at a time, and the entry is still flagged as
                // captured.
                if (value.Valid()) state.Particles.Add(value);
            }
            state.Flags |= 64;
        } catch (Exception) {
            state.Particles.Clear();
        } finally {
            // Keeps the interop array alive until after the native GetParticles call has finished.
            GC.KeepAlive(particles);
        }
    }

    private static void ApplyParticles(
        Transform root,
        ParticleSystem system,
        CosmeticSnapshot.RendererState state
    ) {
        var emission = system.emission;
        // A freshly exported point prefab may carry a real authored
        // emitter.
        emission.enabled = false;
        system.useAutoRandomSeed = false;
        system.randomSeed = (uint)state.ParticleSeed;
        // A hidden entry, or one with no captured particles, is cleared instead of being left to
        // run.
        if ((state.Flags & 1) == 0 || state.Particles.Count == 0) {
            // Also stop an old locally complete simulation.
            system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            return;
        }
        var simulation = SimulationTransform(system);
        var values = new Il2CppStructArray<ParticleSystem.Particle>(
            state.Particles.Count
        );
        for (int i = 0; i < state.Particles.Count; i++) {
            var wire = state.Particles[i];
            float[] v = wire.Values;
            // Reverses the conversion done in Capture: from root-relative, to world, to the
            // system's simulation space.
            Vector3 position = root.TransformPoint(new Vector3(v[0], v[1], v[2]));
            Vector3 velocity = root.TransformVector(new Vector3(v[3], v[4], v[5]));
            if (simulation != null) {
                position = simulation.InverseTransformPoint(position);
                velocity = simulation.InverseTransformVector(velocity);
            }
            uint color = (uint)wire.Color;
            var particle = new ParticleSystem.Particle {
                m_Position = position,
                m_Velocity = velocity,
                m_InitialVelocity = velocity,
                m_Rotation = new Vector3(v[6], v[7], v[8]),
                m_StartSize = new Vector3(v[9], v[10], v[11]),
                m_AxisOfRotation = new Vector3(v[12], v[13], v[14]),
                m_AngularVelocity = new Vector3(v[15], v[16], v[17]),
                m_Lifetime = v[18],
                m_StartLifetime = v[19],
                m_StartColor = new Color32(
                    (byte)color,
                    (byte)(color >> 8),
                    (byte)(color >> 16),
                    (byte)(color >> 24)
                ),
                m_RandomSeed = (uint)wire.Seed,
                m_ParentRandomSeed = (uint)wire.ParentSeed,
                m_Flags = (uint)wire.Flags,
                m_MeshIndex = wire.MeshIndex,
            };
            values[i] = particle;
        }
        // The system is started before SetParticles and then paused afterwards if bit 8 was
        // captured.
        if (!system.isPlaying) system.Play(false);
        // Keep the managed buffer referenced across native SetParticles
        // instead of relying upon argument lifetime conventions.
        system.SetParticles(values, state.Particles.Count);
        if ((state.Flags & 8) != 0) system.Pause(false);
        GC.KeepAlive(values);
    }

    /// <summary>
    /// A divisor smaller than 0.00001 in magnitude gives 0 instead of infinity. Example: (2,4,1)
    /// divided by (2,0,0.5) gives (1,0,2).
    /// </summary>
    private static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(
        Math.Abs(b.x) < 0.00001f ? 0f : a.x / b.x,
        Math.Abs(b.y) < 0.00001f ? 0f : a.y / b.y,
        Math.Abs(b.z) < 0.00001f ? 0f : a.z / b.z
    );
    /// <summary>
    /// Writes r, g, b, a into a[i] through a[i+3], matching what ColorAt reads back.
    /// </summary>
    private static void PutColor(float[] a, int i, Color c) {
        a[i] = c.r;
        a[i + 1] = c.g;
        a[i + 2] = c.b;
        a[i + 3] = c.a;
    }
    private static Color ColorAt(float[] a, int i) =>
        new Color(a[i], a[i + 1], a[i + 2], a[i + 3]);
}
