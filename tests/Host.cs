using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using The_Book_Of_Stones;
using UnityEngine;
using Xunit;

// The patches and the game's state are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Does the host's part once for the whole run, as BepInEx and the game do: the optional plug-ins
/// are registered, the plug-in is added to a GameObject (Awake runs once), and the scene is spawned.
/// Each test's objects are destroyed after it.
/// </summary>
public abstract class HostTest : IDisposable
{
    private static bool started;
    private readonly List<UnityEngine.Object> spawned = new List<UnityEngine.Object>();

    protected HostTest()
    {
        if (started) return;
        started = true;
        Chainloader.PluginInfos[UnnamedProducts.UnnamedPlugin.GUID] = new PluginInfo();
        Chainloader.PluginInfos[FullBodyMod.FullBodyPlugin.GUID] = new PluginInfo();
        GameObject manager = new GameObject("BepInEx_Manager");
        Chainloader.PluginInfos["MivaRo.TheBookOfStones"] = new PluginInfo { Instance = manager.AddComponent<Plugin>() };
        GamePrefabs.SpawnScene();
        Time.Pass(0.1f);
    }

    protected T Track<T>(T obj) where T : UnityEngine.Object
    {
        spawned.Add(obj);
        return obj;
    }

    protected Character Player() => Track(GamePrefabs.SpawnPlayer());

    protected Item Give(Character holder, string name, params Type[] actions) =>
        Track(GamePrefabs.SpawnItem(GamePrefabs.CreateItem(name, 0, actions), holder));

    /// <summary>
    /// A local player who has read the book once.
    /// </summary>
    protected Character StonePlayer()
    {
        Character player = Player();
        Track(GamePrefabs.SpawnItem(15027, player)).StartUsePrimary();
        Assert.True(StoneTransformation.IsTransformed(player));
        return player;
    }

    protected static StoneTransformationSync Sync(Character character) => character.GetComponent<StoneTransformationSync>();

    protected static float Status(Character character, CharacterAfflictions.STATUSTYPE type) =>
        character.refs.afflictions.GetCurrentStatus(type);

    protected static string Log(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    public void Dispose()
    {
        foreach (UnityEngine.Object obj in spawned) UnityEngine.Object.Destroy(obj is Component c ? c.gameObject : obj);
        Ascents.currentAscent = 0;
        TrueFinalAscent.FinalAscentWeatherApi.Source = null;
        FullBodyMod.FullBodyPlugin.ModEnabled.Value = false;
    }
}
