// Stand-in for Il2CppSystem, the game runtime's own base class library as the mod sees it.
namespace Il2CppSystem.Collections
{
    public interface IEnumerator
    {
        object Current { get; }
        bool MoveNext();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue>
    {
    }
}
