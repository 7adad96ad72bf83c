/*
 * Checks what the shared world shows of the plug-in after it starts: that it loaded and patched
 * Debug.Log, that its settings file is written and read again by a second start, which settings
 * take part in server sync, and that the Unity log filter drops some messages. The tests belong to
 * the "World" collection, so xUnit runs them one after another against the same world.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WildHorses.Tests;

[Collection("World")]
public class StartTests
{
    [Fact]
    public void StartLoadsThePluginAndAppliesItsPatches()
    {
        Assert.NotNull(WildHorsesPlugin.context);
        Assert.Contains(World.Log, l => l.Contains("WildHorses 1.0.0 loaded"));
        // The Debug.Log patch checked here is what lets the last test in this class see messages
        // dropped.
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(Debug) && m.Name == "Log");

        Host.Type("no.such.command now");
        // Only the command word is echoed back, without its argument.
        Assert.Equal("Unknown command: no.such.command", Host.Console.m_chatBuffer.Last());
    }

    [Fact]
    public void SettingsAreWrittenAndAnEditedValueIsReadAtTheNextStart()
    {
        string cfg = Path.Combine(Paths.ConfigPath, "WelriDor.WildHorses.cfg");
        string text = File.ReadAllText(cfg);
        Assert.Contains("[02 - General Keybinds]", text);
        // The \n separators mean this block matches only where the file uses LF line ends, with
        // the description, type and default written in this order above the entry.
        Assert.Contains("## Key used to toggle sleep state of tamed creatures\n# Setting type: KeyboardShortcut\n# Default value: P\n03 - Sleep = P", text);
        Assert.Contains("03 - Follow Range = 75", text);
        Assert.Contains("[15 - Location]", text);

        File.WriteAllText(cfg, text.Replace("03 - Sleep = P", "03 - Sleep = K").Replace("03 - Follow Range = 75", "03 - Follow Range = 40"));
        // NextStart.Run starts again from the same BepInEx root and returns an assembly of its
        // own, so its Config type is found by name and its values are read through dynamic.
        var config = NextStart.Run(Paths.BepInExRootPath).GetType("WildHorses.Registration.Config")!;
        dynamic sleep = config.GetProperty("ToggleSleep")!.GetValue(null), range = config.GetProperty("Range")!.GetValue(null);
        Assert.Equal("K", sleep.Value.MainKey.ToString());
        Assert.Equal(40f, (float)range.Value);
    }

    [Fact]
    public void SyncConfigEntriesAreSynchronizedAndLocalOnesAreNot()
    {
        var sync = Traverse.Create<WildHorsesPlugin>().Field<ServerSync.ConfigSync>("ConfigSync").Value;
        var entries = sync.AllConfigs.ToLookup(e => e.BaseConfig.Definition.Key);
        Assert.True(entries["03 - Follow Range"].First().SynchronizedConfig);
        // The Sleep key is never registered with ConfigSync, so the lookup has no entry for it at
        // all.
        Assert.Empty(entries["03 - Sleep"]);

    }

    [Fact]
    public void UnityLogDropsPlatformUserIdAndShaderDataMessages()
    {
        var output = new StringWriter();
        var previous = System.Console.Out;
        // Console output is captured for the three calls, and the finally block puts the previous
        // writer back even if a call throws.
        System.Console.SetOut(output);
        try
        {
            Debug.Log("PlatformUserID 1234");
            Debug.Log("another message");
            Debug.LogError("Failed to find expected binary shader data in Custom/Creature");
        }
        finally { System.Console.SetOut(previous); }
        Assert.DoesNotContain("PlatformUserID", output.ToString());
        // The shader message is sent through LogError and still dropped, while the plain Log
        // message passes, so the filter goes by the text and not by the level.
        Assert.DoesNotContain("shader data", output.ToString());
        Assert.Contains("another message", output.ToString());
    }
}
