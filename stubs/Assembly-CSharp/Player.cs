// Stand-in for the game's player: the local player's body and its renderer.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    /// <summary>Turns its body toward the way it last moved.</summary>
    public class PlayerRenderer : MonoBehaviour
    {
        private Vector3 _last;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            var moved = transform.position - _last;
            _last = transform.position;
            moved.y = 0f;
            if (moved.sqrMagnitude > 1e-6f)
                transform.eulerAngles = new Vector3(0f, System.MathF.Atan2(moved.x, moved.z) * 180f / System.MathF.PI, 0f);
        }
    }
}

namespace Il2CppAssets.Scripts.Actors.Player
{
    public class MyPlayer : MonoBehaviour
    {
        public static MyPlayer Instance { get; internal set; }
    }
}
