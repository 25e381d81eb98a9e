// Stand-in for the Unity engine (not Unity's code): the frame loop that Unity's player runs. Not a
// Unity type; the program and the tests start the game through Player.Run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Player
    {
        // Runs createScene, then up to `-frames N` frames (no limit by default) at a fixed 1/60 s each, until
        // Application.Quit; returns the exit code given to Quit (0 by default).
        public static int Run(string[] args, Action createScene)
        {
            GameObject.all.Clear();
            MonoBehaviour.all.Clear();
            Coroutine.running.Clear();
            Object.pending.Clear();
            Time.Reset();
            Application.Reset();
            QualitySettings.Reset();
            PlayerPrefs.Reload();
            int frames = int.MaxValue;
            for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "-frames") frames = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
            InputDevice.Configure(args);
            RunInitializers();
            createScene();
            for (int frame = 0; frame < frames && !Application.quitting; frame++)
            {
                Time.Advance();
                InputDevice.BeginFrame(frame);
                List<MonoBehaviour> all = MonoBehaviour.all;
                // Behaviours added during a pass get Start before their first Update, in this pass or the next frame's.
                for (int i = 0; i < all.Count; i++)
                {
                    MonoBehaviour b = all[i];
                    if (!b.started && b.awoken && b.isActiveAndEnabled) { b.started = true; b.Send(Message.Start); }
                }
                Pass(Message.Update);
                foreach (Coroutine c in Coroutine.running.ToArray())
                    if (!c.done && !c.AtEndOfFrame && c.Ready) c.Step();
                Pass(Message.LateUpdate);
                InputDevice.RunGui(() => Pass(Message.OnGUI));
                EndOfFrame();
            }
            return Application.exitCode;
        }

        static void Pass(Message message)
        {
            List<MonoBehaviour> all = MonoBehaviour.all;
            for (int i = 0; i < all.Count; i++)
            {
                MonoBehaviour b = all[i];
                if (b.started && b.Has(message) && b.isActiveAndEnabled) b.Send(message);
            }
        }

        static void EndOfFrame()
        {
            foreach (Coroutine c in Coroutine.running.ToArray()) if (!c.done && c.AtEndOfFrame) c.Step();
            Object.FlushDestroys();
            foreach (Coroutine c in Coroutine.running) if (c.owner.destroyed) c.done = true;
            Coroutine.running.RemoveAll(c => c.done);
            MonoBehaviour.all.RemoveAll(b => b.destroyed);
            GameObject.all.RemoveAll(g => g.destroyed);
        }

        // [RuntimeInitializeOnLoadMethod] static methods of the assemblies that use the engine (and of
        // the assemblies those reference, which may not be loaded yet).
        static void RunInitializers()
        {
            var assemblies = new HashSet<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            foreach (Assembly a in assemblies.ToArray())
                if (UsesEngine(a))
                    foreach (AssemblyName reference in a.GetReferencedAssemblies())
                        try { assemblies.Add(Assembly.Load(reference)); }
                        catch (Exception) { }
            foreach (Assembly a in assemblies.Where(UsesEngine))
            {
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                {
                    if (type.ContainsGenericParameters) continue;
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)) && method.GetParameters().Length == 0)
                            try { method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                            catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        static bool UsesEngine(Assembly a) => a.GetReferencedAssemblies().Any(r => r.Name == "UnityEngine");
    }
}
