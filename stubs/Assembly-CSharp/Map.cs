// Stand-in for the game's stage generation (terrain tiles, interactable placement) and the fog-of-war map.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Chests;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Interactables;
using UnityEngine;

namespace Il2Cpp
{
    /// <summary>Builds the stage when it wakes: terrain, then the interactables, all drawn from the engine's random numbers.</summary>
    public class MapGenerationController : MonoBehaviour
    {
        public int seed;
        public bool generated;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() => seed = Random.Range(int.MinValue, int.MaxValue);

        private void Start() => GenerateMap();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GenerateMap()
        {
            var tiles = GetComponent<ProceduralTileGeneration>();
            tiles.Generate(tiles.size, false);
            var dungeon = GetComponent<RsgController>();
            dungeon.Generate();
            var spawner = GetComponent<SpawnInteractables>();
            spawner.SpawnChests();
            spawner.SpawnShrines();
            spawner.SpawnShit();
            spawner.SpawnOther();
            spawner.SpawnRails();
            var placer = GetComponent<RandomObjectPlacer>();
            placer.GenerateInteractables();
            placer.Generate();
            generated = true;
        }
    }

    /// <summary>Terrain heights per tile; the debug seed, when used, replaces the engine's random numbers.</summary>
    public class ProceduralTileGeneration : MonoBehaviour
    {
        public int size = 8;
        public int debugSeed;
        public float[] heights;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Generate(int tileCount, bool useDebugSeed)
        {
            var own = useDebugSeed ? new System.Random(debugSeed) : null;
            heights = new float[tileCount * tileCount];
            for (int i = 0; i < heights.Length; i++)
                heights[i] = own != null ? (float)own.NextDouble() * 4f : Random.Range(0f, 4f);
        }
    }

    /// <summary>Rooms of the stage, from its own seed.</summary>
    public class RsgController : MonoBehaviour
    {
        private static int _customSeed;
        public int[] rooms;

        public static void SetCustomSeed(int seed) => _customSeed = seed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() => _customSeed = Random.Range(int.MinValue, int.MaxValue);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Generate()
        {
            var random = new System.Random(_customSeed);
            rooms = new int[6];
            for (int i = 0; i < rooms.Length; i++) rooms[i] = random.Next(4);
        }
    }

    /// <summary>Places the stage's chests, shrines and other interactables from their prefabs.</summary>
    public class SpawnInteractables : MonoBehaviour
    {
        public const float Extent = 60f;

        internal static GameObject PlaceAtRandom(GameObject prefab)
        {
            var placed = Instantiate(prefab);
            placed.transform.position = new Vector3(Random.Range(-Extent, Extent), 0f, Random.Range(-Extent, Extent));
            placed.transform.eulerAngles = new Vector3(0f, Random.Range(0f, 360f), 0f);
            placed.SetActive(true);
            return placed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnChests()
        {
            for (int i = 0; i < 4; i++)
                PlaceAtRandom(StandIn.World.Prefab<InteractableChest>()).GetComponent<InteractableChest>().chestType = Random.value < 0.25f ? EChest.Gold : EChest.Normal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnShrines()
        {
            PlaceAtRandom(StandIn.World.Prefab<InteractableShrineBalance>());
            PlaceAtRandom(StandIn.World.Prefab<InteractableShrineChallenge>());
            PlaceAtRandom(StandIn.World.Prefab<InteractableShrineCursed>());
            PlaceAtRandom(StandIn.World.Prefab<InteractableShrineGreed>());
            PlaceAtRandom(StandIn.World.Prefab<InteractableShrineMagnet>());
            PlaceAtRandom(StandIn.World.Prefab<InteractableShrineMoai>());
        }

        /// <summary>Scenery.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnShit()
        {
            for (int i = 0; i < 8; i++) PlaceAtRandom(StandIn.World.Scenery);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnOther() => PlaceAtRandom(StandIn.World.Prefab<InteractableMicrowave>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnRails()
        {
            for (int i = 0; i < 2; i++) PlaceAtRandom(StandIn.World.Scenery);
        }
    }

    /// <summary>Scatters the stage's loose objects.</summary>
    public class RandomObjectPlacer : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GenerateInteractables()
        {
            for (int i = 0; i < 2; i++) SpawnInteractables.PlaceAtRandom(StandIn.World.Prefab<InteractableChest>());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Generate()
        {
            for (int i = 0; i < 6; i++) SpawnInteractables.PlaceAtRandom(StandIn.World.Scenery);
        }
    }

    /// <summary>The fog-of-war map: the ground around the player is revealed as it moves.</summary>
    public class FullMap : MonoBehaviour
    {
        public const float WorldSize = 128f;
        public const float RevealRadius = 8f;
        public int textureSize = 32;
        public bool[] visitedCords;
        public bool[] fullyRevealed;
        public Color32[] pixels;
        public Texture2D fogTexture;
        public Vector3 lastPos = new Vector3(1e7f, 1e7f, 1e7f);

        private void Start()
        {
            visitedCords = new bool[textureSize * textureSize];
            fullyRevealed = new bool[textureSize * textureSize];
            pixels = new Color32[textureSize * textureSize];
        }

        private void Update()
        {
            var player = MyPlayer.Instance;
            if (player != null) QueueRevealFog(player.transform.position);
        }

        /// <summary>Reveals the cells around a world position once it is far enough from the last one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QueueRevealFog(Vector3 worldPos)
        {
            if (visitedCords == null || Vector3.Distance(worldPos, lastPos) < 2f) return;
            lastPos = worldPos;
            float cell = WorldSize / textureSize;
            for (int z = 0; z < textureSize; z++)
                for (int x = 0; x < textureSize; x++)
                {
                    var center = new Vector3((x + 0.5f) * cell - WorldSize / 2f, 0f, (z + 0.5f) * cell - WorldSize / 2f);
                    float distance = Vector3.Distance(center, new Vector3(worldPos.x, 0f, worldPos.z));
                    if (distance > RevealRadius) continue;
                    int i = z * textureSize + x;
                    visitedCords[i] = true;
                    if (distance <= RevealRadius / 2f) fullyRevealed[i] = true;
                    pixels[i].a = 255;
                }
        }
    }
}
