// Stand-in for MelonLoader: the mod base class, the logger, the attributes the mod carries, and the
// loader's part (find the MelonInfo mod in an assembly, create it, and call its callbacks for scene
// loads, frames and quitting).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MelonLoader
{
    [System.AttributeUsage(System.AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute(System.Type type, string name, string version, string author) : System.Attribute
    {
        public System.Type SystemType { get; } = type;
        public string Name { get; } = name;
        public string Version { get; } = version;
        public string Author { get; } = author;
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class RegisterTypeInIl2CppAttribute : System.Attribute
    {
    }

    public static class MelonLogger
    {
        /// <summary>Every line logged since start, oldest first.</summary>
        public static readonly List<string> History = [];

        public static void Msg(string text) => Write("", "", text);
        public static void Warning(string text) => Write("", "[WARNING] ", text);
        public static void Error(string text) => Write("", "[ERROR] ", text);

        private static void Write(string section, string level, string text)
        {
            string line = $"{(section.Length > 0 ? "[" + section + "] " : "")}{level}{text}";
            History.Add(line);
            System.Console.WriteLine(line);
        }

        public sealed class Section(string name)
        {
            public void Msg(string text) => Write(name, "", text);
            public void Warning(string text) => Write(name, "[WARNING] ", text);
            public void Error(string text) => Write(name, "[ERROR] ", text);
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Section LoggerInstance { get; internal set; } = new("Mod");

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }
    }

    /// <summary>The loader's part: starts the mod of an assembly and drives it frame by frame.</summary>
    public sealed class MelonHost
    {
        public MelonHost(System.Reflection.Assembly assembly)
        {
            MelonInfoAttribute info = assembly.GetCustomAttributes(typeof(MelonInfoAttribute), false)
                .Cast<MelonInfoAttribute>().SingleOrDefault() ?? throw new System.InvalidOperationException(assembly.GetName().Name + " has no MelonInfo");
            Mod = (MelonMod)System.Activator.CreateInstance(info.SystemType);
            Mod.LoggerInstance = new(info.Name);
            MelonLogger.Msg($"Loading {info.Name} v{info.Version} by {info.Author}");
            Mod.OnInitializeMelon();
        }

        public MelonMod Mod { get; }

        public void SceneLoaded(int index, string name) => Mod.OnSceneWasLoaded(index, name);

        public void SceneUnloaded(int index, string name) => Mod.OnSceneWasUnloaded(index, name);

        /// <summary>One frame: time moves, the game updates, then OnUpdate and OnGUI's layout and repaint passes.</summary>
        public void Frame(float seconds, System.Action gameUpdate)
        {
            Time.Advance(seconds);
            gameUpdate?.Invoke();
            Mod.OnUpdate();
            GUI.Draws.Clear();
            Vector2 mouse = new(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            foreach (EventType type in new[] { EventType.Layout, EventType.Repaint })
            {
                Event.current = new Event { type = type, mousePosition = mouse };
                Mod.OnGUI();
            }
            Event.current = null;
            Input.EndFrame();
        }

        public void Quit() => Mod.OnApplicationQuit();
    }
}
