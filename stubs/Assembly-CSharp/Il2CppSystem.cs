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

namespace Il2CppSystem.Collections.Generic
{
    public class HashSet<T> : System.Collections.Generic.HashSet<T>
    {
    }
}

namespace Il2CppSystem
{
    /// <summary>A value of the game runtime, boxed.</summary>
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        private readonly object _value;
        public Object(object value) => _value = value;
        public T Unbox<T>() => (T)(_value is System.Enum ? System.Convert.ChangeType(_value, System.Enum.GetUnderlyingType(_value.GetType())) : _value);
        public new T TryCast<T>() where T : class => _value as T;
        public override string ToString() => _value?.ToString();
    }

    /// <summary>A type of the game runtime.</summary>
    public class Type
    {
        private readonly System.Type _type;
        public Type(System.Type type) => _type = type;
        public string FullName => _type.FullName;
        public bool IsEnum => _type.IsEnum;

        public Reflection.FieldInfo[] GetFields(Reflection.BindingFlags bindingAttr)
        {
            var fields = new System.Collections.Generic.List<Reflection.FieldInfo>();
            for (var type = _type; type != null && type != typeof(object); type = type.BaseType)
                foreach (var field in type.GetFields((System.Reflection.BindingFlags)bindingAttr | System.Reflection.BindingFlags.DeclaredOnly))
                    fields.Add(new Reflection.FieldInfo(field));
            return fields.ToArray();
        }
    }
}

namespace Il2CppSystem.Reflection
{
    [System.Flags]
    public enum BindingFlags { Default = 0, Instance = 4, Static = 8, Public = 16, NonPublic = 32 }

    public class FieldInfo
    {
        private readonly System.Reflection.FieldInfo _field;
        public FieldInfo(System.Reflection.FieldInfo field) => _field = field;
        public string Name => _field.Name;
        public Type FieldType => new Type(_field.FieldType);
        public Object GetValue(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase obj)
        {
            var value = _field.GetValue(_field.IsStatic ? null : obj);
            return value == null ? null : new Object(value);
        }
    }
}
