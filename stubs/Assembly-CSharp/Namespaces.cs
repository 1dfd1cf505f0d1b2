// Stand-in for game, engine and Il2CppInterop namespaces that the mod imports without using a type from them: each holds one internal marker so the import resolves.

namespace Il2CppAssets.Scripts.Systems.AI { internal static class ImportedNamespace { } }
namespace Il2CppAssets.Scripts.Systems.Bounty { internal static class ImportedNamespace { } }
namespace Il2CppAssets.Scripts.Systems.Camera { internal static class ImportedNamespace { } }
namespace Il2CppAssets.Scripts.Systems.Factory { internal static class ImportedNamespace { } }
namespace Il2CppAssets.Scripts.Systems.GameState { internal static class ImportedNamespace { } }
namespace Il2CppAssets.Scripts.Systems.Instances { internal static class ImportedNamespace { } }
namespace Il2CppAssets.Scripts.Systems.Steam.Core { internal static class ImportedNamespace { } }
namespace Il2CppAssets.Scripts.Room.Map { internal static class ImportedNamespace { } }
namespace Il2CppAssets.Scripts.Room.Stage { internal static class ImportedNamespace { } }
namespace Il2CppAssets.Scripts.Room.RoomDecoration { internal static class ImportedNamespace { } }
namespace Il2CppAssets.Scripts.Data.Characters { internal static class ImportedNamespace { } }
namespace Il2CppAssets.Scripts.Utils { internal static class ImportedNamespace { } }
namespace Il2CppAssets.PropertyDrawers { internal static class ImportedNamespace { } }
namespace Il2CppAssets.Scripts.UI.InGame.PowerWave { internal static class ImportedNamespace { } }
namespace Il2CppAssets.Scripts.UI.Panels { internal static class ImportedNamespace { } }
namespace Il2CppAssets.Scripts.Game.Modifiers { internal static class ImportedNamespace { } }
namespace Il2CppAssets.Scripts.Inventory__Items__Pickups.Stats { internal static class ImportedNamespace { } }
namespace Il2CppAssets.Scripts.UI.InGame.FullMap { internal static class ImportedNamespace { } }

namespace UnityEngine.UI { internal static class ImportedNamespace { } }
namespace UnityEngine.Networking { internal static class ImportedNamespace { } }
namespace Il2CppInterop.Runtime.Injection { internal static class ImportedNamespace { } }
