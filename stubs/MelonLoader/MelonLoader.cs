// Stand-in for MelonLoader's mod API: the base class of a mod, its logger and its info attribute.
using System;

namespace MelonLoader
{
    /// <summary>Base of a mod; the loader creates the subclass named by MelonInfo and calls these.</summary>
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    /// <summary>Writes to the console, one line a message, as the loader's console does.</summary>
    public static class MelonLogger
    {
        private static readonly object Gate = new object();
        public static void Msg(string message) => Write("", message);
        public static void Warning(string message) => Write("[WARNING] ", message);
        public static void Error(string message) => Write("[ERROR] ", message);
        private static void Write(string level, string message)
        {
            lock (Gate) Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {level}{message}");
        }
    }
}

namespace MelonLoader.Utils
{
    /// <summary>The loader's paths live here; the mod imports the namespace and uses none of them.</summary>
    internal static class ImportedNamespace { }
}
