using System;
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
        name.Name is "Game" or "WildHorses" or "Example" ? LoadFromAssemblyPath(Path.Combine(Dir, name.Name + ".dll")) : null;

    public static Assembly Run(string root)
    {
        var context = new NextStart();
        context.LoadFromAssemblyName(new AssemblyName("Example")).GetType("Example.Host")!.GetMethod("Start")!.Invoke(null, new object[] { root });
        return context.LoadFromAssemblyName(new AssemblyName("WildHorses"));
    }
}
