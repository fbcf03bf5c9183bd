// Stand-in for MelonLoader, the mod loader that hosts the mod: only the members that src/Mod.cs and
// the example host use. The host (example/) creates the mod, calls its callbacks and steps coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
    }

    public abstract class MelonMod
    {
        // Set by the host to a logger named after the mod's MelonInfo name.
        public MelonLogger.Instance LoggerInstance { get; set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) => Console.WriteLine("[" + _name + "] " + text);
            public void Warning(string text) => Console.WriteLine("[" + _name + "] [Warning] " + text);
        }
    }

    public static class MelonCoroutines
    {
        private class Running { public IEnumerator Routine; public float ResumeAt; }
        private static readonly List<Running> _running = new List<Running>();

        public static object Start(IEnumerator routine)
        {
            var r = new Running { Routine = routine };
            _running.Add(r);
            Advance(r);
            return routine;
        }

        // Host hook: called once a frame after OnUpdate; resumes each coroutine whose wait is over.
        public static void Step()
        {
            foreach (var r in _running.ToArray())
                if (UnityEngine.Time.time >= r.ResumeAt) Advance(r);
        }

        // Host hook: a new game session starts with no coroutines.
        public static void StopAll() => _running.Clear();

        private static void Advance(Running r)
        {
            if (!r.Routine.MoveNext()) { _running.Remove(r); return; }
            r.ResumeAt = UnityEngine.Time.time + (r.Routine.Current is UnityEngine.WaitForSeconds w ? w.Seconds : 0f);
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // UserData/ in the game's folder: here the folder that the program runs in.
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
