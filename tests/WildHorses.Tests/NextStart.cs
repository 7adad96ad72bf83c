using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace WildHorses.Tests;

/// <summary>
/// Starts the example's host once more, apart from the running one: the host, the plug-in and the
/// stand-in are loaded anew, as a new run of the program would load them. Returns the plug-in.
/// </summary>
public sealed class NextStart : AssemblyLoadContext
{
    private static readonly string Dir = Path.GetDirectoryName(typeof(NextStart).Assembly.Location);

    private NextStart() : base("next start") { }

    protected override Assembly Load(AssemblyName name) =>
        name.Name is "Game" or "BepInEx" or "WildHorses" or "Example" ? LoadFromAssemblyPath(Path.Combine(Dir, name.Name + ".dll")) : null;

    public static Assembly Run(string root)
    {
        var context = new NextStart();
        ForgetResolvedMembers();
        try { context.LoadFromAssemblyName(new AssemblyName("Example")).GetType("Example.Host")!.GetMethod("Start")!.Invoke(null, new object[] { root }); }
        finally { ForgetResolvedMembers(); }
        return context.LoadFromAssemblyName(new AssemblyName("WildHorses"));
    }

    /// <summary>
    /// A new run starts with Harmony's caches empty. Harmony (its MonoMod part) caches the members a
    /// patched method refers to by name, and names are the same in both runs: without this the new
    /// run's patched methods would call the first run's generic members (EntryPointNotFoundException).
    /// </summary>
    private static void ForgetResolvedMembers()
    {
        Type helper = typeof(HarmonyLib.Harmony).Assembly.GetType("MonoMod.Utils.ReflectionHelper")!;
        foreach (string cache in new[] { "AssemblyCache", "AssembliesCache", "ResolveReflectionCache" })
            ((IDictionary)helper.GetField(cache, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(null)!).Clear();
    }
}
