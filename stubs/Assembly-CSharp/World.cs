// Stand-in for the game's scenes and prefabs: built in code, not loaded from files.
using System.Collections.Generic;
using System.Linq;
using Il2Cpp;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Game.Spawning.New;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Chests;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Pickups;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.Attacks;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.Projectiles;
using Il2CppAssets.Scripts.Objects.Pooling;
using Il2CppAssets.Scripts.Managers;
using Il2CppAssets.Scripts.UI.HUD;
using Il2CppAssets.Scripts.UI.InGame.Levelup;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StandIn
{
    public static class World
    {
        public const string MainMenu = "MainMenu";
        public const string Stage = "Stage";
        public const string FinalStage = "FinalStage";
        /// <summary>The layer of solid scenery.</summary>
        public const int ObjectLayer = 9;

        private static readonly List<GameObject> Prefabs = new List<GameObject>();
        private static readonly List<WeaponData> Weapons = new List<WeaponData>();
        private static PlayerInventory _runInventory;

        /// <summary>Makes the prefabs, registers the scenes and opens the main menu.</summary>
        public static void Build()
        {
            if (Prefabs.Count == 0) MakePrefabs();
            Engine.RegisterScene(MainMenu, BuildMainMenu);
            Engine.RegisterScene(Stage, () => BuildStage(final: false));
            Engine.RegisterScene(FinalStage, () => BuildStage(final: true));
            SceneManager.LoadScene(MainMenu);
        }

        /// <summary>The prefab carrying a component of this type.</summary>
        public static GameObject Prefab<T>() where T : Component => Prefabs.First(p => p.GetComponent<T>() != null);

        public static GameObject Scenery => Prefabs.First(p => p.name == "Rock");

        public static WeaponData Weapon(EWeapon kind) => Weapons.First(w => w.eWeapon == kind);

        /// <summary>Every run starts with a fresh inventory holding a sword.</summary>
        internal static void NewRun()
        {
            _runInventory = new PlayerInventory();
            _runInventory.weaponInventory.AddWeapon(Weapon(EWeapon.SWORD), new Il2CppSystem.Collections.Generic.List<StatModifier>());
        }

        /// <summary>Prefabs are made before any scene exists, so they belong to none.</summary>
        private static void MakePrefabs()
        {
            GameObject Make<T>(string name) where T : Component
            {
                var prefab = new GameObject(name);
                prefab.AddComponent<BoxCollider>().isTrigger = true;
                if (typeof(T) != typeof(BoxCollider)) prefab.AddComponent(typeof(T));
                Prefabs.Add(prefab);
                return prefab;
            }
            Make<InteractableChest>("Chest");
            Make<InteractableShrineBalance>("Shrine Balance");
            Make<InteractableShrineChallenge>("Shrine Challenge");
            Make<InteractableShrineCursed>("Shrine Cursed");
            Make<InteractableShrineGreed>("Shrine Greed");
            Make<InteractableShrineMagnet>("Shrine Magnet");
            Make<InteractableShrineMoai>("Shrine Moai");
            Make<InteractableMicrowave>("Microwave");
            Make<InteractableShadyGuy>("Shady Guy");
            Make<OpenChest>("Open Chest");
            Make<InteractablePortalFinal>("Final Portal");
            var rock = Make<BoxCollider>("Rock");
            rock.layer = ObjectLayer;
            rock.GetComponent<BoxCollider>().isTrigger = false;
            MakeWeapons();
            // The enemy kinds are assets loaded with the game, on every peer.
            _ = EnemyManager.Catalog;
            MakeEffect<ItemProjectile>("Soul");
            MakeEffect<EffectPlayer>("Lightning Strike");
            MakeEffect<ChainLightning>("Chain Lightning").AddComponent<LineRenderer>().materials = new[] { Material(new Color(0.6f, 0.8f, 1f)) };
        }

        private static Shader _standard;

        /// <summary>A material of the standard shader: colour, main texture, emission and smoothness.</summary>
        private static Material Material(Color color)
        {
            if (_standard == null)
            {
                // Unity's Shader has no public constructor, and the built-in shader is fetched
                // with Shader.Find; here the shader and its list of properties are built by hand,
                // so it has only the four properties added below.
                _standard = new Shader { name = "Standard" };
                _standard.properties.Add(("_Color", UnityEngine.Rendering.ShaderPropertyType.Color));
                _standard.properties.Add(("_MainTex", UnityEngine.Rendering.ShaderPropertyType.Texture));
                _standard.properties.Add(("_EmissionColor", UnityEngine.Rendering.ShaderPropertyType.Color));
                _standard.properties.Add(("_Glossiness", UnityEngine.Rendering.ShaderPropertyType.Range));
            }
            var material = new Material { name = "Standard " + color.r, shader = _standard };
            material.SetColor("_Color", color);
            material.SetTexture("_MainTex", new Texture2D { name = "White", width = 4, height = 4 });
            return material;
        }

        /// <summary>A prefab with a particle effect and a renderer.</summary>
        private static GameObject MakeEffect<T>(string name) where T : Component
        {
            var prefab = new GameObject(name);
            prefab.AddComponent<MeshRenderer>().materials = new[] { Material(new Color(1f, 0.9f, 0.4f)) };
            var particles = prefab.AddComponent<ParticleSystem>();
            var component = prefab.AddComponent(typeof(T));
            if (component is EffectPlayer effect) effect.ps = particles;
            Prefabs.Add(prefab);
            return prefab;
        }

        /// <summary>Each weapon: an attack prefab that fires a projectile prefab with a mesh and a trail.</summary>
        private static void MakeWeapons()
        {
            foreach (var (kind, color) in new[] { (EWeapon.KNIFE, new Color(0.8f, 0.8f, 0.9f)), (EWeapon.SWORD, new Color(0.9f, 0.5f, 0.2f)), (EWeapon.BOW, new Color(0.3f, 0.8f, 0.3f)) })
            {
                string name = kind.ToString()[0] + kind.ToString()[1..].ToLowerInvariant();
                var projectile = new GameObject(name + " Projectile");
                projectile.AddComponent<ProjectileBase>();
                // In Unity, Mesh.vertexCount is read-only and follows the vertices that are set;
                // this stub mesh is given a count and no vertex data.
                projectile.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name + " Mesh", vertexCount = 24 };
                projectile.AddComponent<MeshRenderer>().materials = new[] { Material(color) };
                projectile.AddComponent<TrailRenderer>().materials = new[] { Material(color) };
                var attack = new GameObject(name + " Attack");
                attack.AddComponent<WeaponAttack>().prefabProjectile = projectile;
                attack.AddComponent<MeshRenderer>().materials = new[] { Material(color) };
                Prefabs.Add(projectile);
                Prefabs.Add(attack);
                Weapons.Add(new WeaponData { name = name, eWeapon = kind, damage = 5f + (int)kind, attack = attack });
            }
        }

        private static void BuildMainMenu()
        {
            var mapSelection = new GameObject("Map Selection");
            mapSelection.AddComponent<MapSelectionUi>();
            mapSelection.SetActive(false);
            new GameObject("Main Menu").AddComponent<MainMenu>().mapSelection = mapSelection;
            var characters = new GameObject("Character Menu");
            characters.AddComponent<CharacterInfoUI>();
            characters.AddComponent<CharacterMenu>().TryInit();
        }

        private static T Add<T>(string name) where T : Component, new() => new GameObject(name).AddComponent<T>();

        private static void BuildStage(bool final)
        {
            _runInventory ??= new PlayerInventory();
            GameManager.Instance = Add<GameManager>("Game Manager");
            var enemies = Add<EnemyManager>("Enemy Manager");
            EnemyManager.Instance = enemies;
            enemies.summonerController = enemies.gameObject.AddComponent<SummonerController>();
            PickupManager.Instance = Add<PickupManager>("Pickup Manager");
            EffectManager.Instance = Add<EffectManager>("Effect Manager");
            EffectManager.Instance.openChestNormal = Prefab<OpenChest>();
            var pool = Add<PoolManager>("Pool Manager");
            PoolManager.Instance = pool;
            pool.soulPrefab = Prefab<ItemProjectile>();
            pool.lightningStrikePrefab = Prefab<EffectPlayer>();
            pool.chainLightningFx = Prefab<ChainLightning>();
            BuildWindows();
            BuildPlayer();

            var map = new GameObject("Map Generation");
            map.AddComponent<MapGenerationController>();
            map.AddComponent<ProceduralTileGeneration>();
            map.AddComponent<RsgController>();
            map.AddComponent<SpawnInteractables>();
            map.AddComponent<RandomObjectPlacer>();
            Add<FullMap>("Full Map");

            var death = Add<DeathScreen>("Death Screen");
            death.deadUiWindow = Panel(death.transform, "Dead Window");
            death.statsWindow = Panel(death.transform, "Stats Window");
            Add<VictoryScreen>("Victory Screen").content = Panel(null, "Victory Content");

            if (final) BuildFinalArena();
            else BuildBossArena();
        }

        private static UpgradePicker Picker(Il2CppAssets.Scripts.UI.InGame.Rewards.BaseEncounterWindow window)
        {
            var picker = window.window.AddComponent<UpgradePicker>();
            picker.window = window;
            return picker;
        }

        private static GameObject Panel(Transform parent, string name)
        {
            var panel = new GameObject(name);
            if (parent != null) panel.transform.SetParent(parent);
            panel.SetActive(false);
            return panel;
        }

        private static void BuildPlayer()
        {
            var player = new GameObject("Player");
            player.AddComponent<Rigidbody>();
            player.AddComponent<CapsuleCollider>();
            player.AddComponent<PlayerMovement>();
            player.AddComponent<PlayerRenderer>();
            var model = new GameObject("Model");
            model.transform.SetParent(player.transform);
            model.AddComponent<MeshRenderer>();
            var local = player.AddComponent<MyPlayer>();
            local.inventory = _runInventory;
            MyPlayer.Instance = local;
        }

        private static void BuildWindows()
        {
            var windows = Add<EncounterWindows>("Encounter Windows");
            EncounterWindows.Instance = windows;
            T Window<T>(string name) where T : Il2CppAssets.Scripts.UI.InGame.Rewards.BaseEncounterWindow, new()
            {
                var window = new GameObject(name).AddComponent<T>();
                window.transform.SetParent(windows.transform);
                window.window = new GameObject(name + " Panel");
                window.window.transform.SetParent(window.transform);
                window.window.SetActive(false);
                return window;
            }
            windows.levelupScreen = Window<LevelupScreen>("Levelup Screen");
            windows.chestWindow = Window<ChestWindowUi>("Chest Window");
            windows.microwaveWindow = Window<MicrowaveUi>("Microwave Window");
            windows.encounterWindow = Window<EncounterUi>("Encounter Window");
            windows.levelupScreen.upgradePicker = Picker(windows.levelupScreen);
            windows.encounterWindow.upgradePicker = Picker(windows.encounterWindow);
        }

        private static void BuildBossArena()
        {
            var spawner = Add<InteractableBossSpawner>("Boss Spawner");
            spawner.transform.position = new Vector3(30f, 0f, 30f);
            var portal = Add<InteractablePortal>("Portal");
            portal.transform.position = new Vector3(30f, 0f, 36f);
            portal.gameObject.SetActive(false);
            spawner.portal = portal.gameObject;
        }

        private static void BuildFinalArena()
        {
            var fight = Add<FinalFightController>("Final Fight");
            fight.transform.position = new Vector3(0f, 0f, 40f);
            fight.pylons = Enumerable.Range(0, 3).Select(i =>
            {
                var pylon = Add<BossPylon>("Pylon " + i);
                pylon.transform.position = pylon.startPosition = fight.transform.position + new Vector3(-12f + 12f * i, 0f, -6f);
                var zone = pylon.gameObject.AddComponent<BoxCollider>();
                zone.isTrigger = true;
                zone.size = new Vector3(4f, 4f, 4f);
                pylon.gameObject.SetActive(false);
                return pylon;
            }).ToArray();
            Add<InteractableBossSpawnerFinal>("Final Boss Spawner").transform.position = new Vector3(0f, 0f, 30f);
            var cinematic = Add<FianlBossCinematic>("Final Boss Cinematic");
            cinematic.finalPortal = Object.Instantiate(Prefab<InteractablePortalFinal>());
            cinematic.finalPortal.transform.position = new Vector3(0f, 0f, 50f);
            cinematic.finalPortal.SetActive(false);
            Add<ObjectiveUi>("Objective");
        }
    }
}
