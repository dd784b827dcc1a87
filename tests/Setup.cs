using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

// Harmony's patches and the game's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Setup
{
    public static readonly string ConfigPath = Path.Combine("BepInEx", "config", "SoulOut.cfg");

    // The first Host loads the plug-in; it starts as on a first run, with no config file.
    [ModuleInitializer]
    internal static void FirstRun() { if (File.Exists(ConfigPath)) File.Delete(ConfigPath); }

    public static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.05f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, $"{actual} is not near {expected}");
}
