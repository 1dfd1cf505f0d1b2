// Stand-in for the game's weapons, attacks, projectiles, items and pooled effects.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.Attacks
{
    public class WeaponAttack : MonoBehaviour
    {
    }
}

namespace Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.Projectiles
{
    public class ProjectileBase : MonoBehaviour
    {
    }
}

namespace Il2CppAssets.Scripts.Game.Combat.ConstantAttacks
{
    public class ConstantAttack : MonoBehaviour
    {
    }
}

namespace Il2Cpp
{
    public class EffectPlayer : MonoBehaviour
    {
    }
}

namespace Il2CppAssets.Scripts.Inventory__Items__Pickups.Items.ItemImplementations
{
    public class ItemElectricPlug
    {
    }
}

namespace Il2CppAssets.Scripts.Objects.Pooling
{
    public class PoolManager : MonoBehaviour
    {
    }
}
