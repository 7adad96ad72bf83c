using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WildHorses.Tests;

/// <summary>The plug-in loaded by the example's host once for all tests, its paths in a temporary folder.</summary>
public sealed class World : IDisposable
{
    public static readonly List<string> Log = new();
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "wh-tests-" + Guid.NewGuid().ToString("N"));

    public World()
    {
        ManualLogSource.Logged += Log.Add;
        Host.Start(Root);
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

[CollectionDefinition("World")]
public sealed class WorldCollection : ICollectionFixture<World> { }
