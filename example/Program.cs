// The start: does the host's part and no more. As BepInEx it registers the plug-in and adds it to a
// GameObject (its Awake loads the bundle); as the game it spawns the scene and the local player,
// hands the player the book by its item ID, and uses it twice with time passing between.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

GameObject manager = new GameObject("BepInEx_Manager");
Chainloader.PluginInfos["MivaRo.TheBookOfStones"] = new PluginInfo { Instance = manager.AddComponent<The_Book_Of_Stones.Plugin>() };

GamePrefabs.SpawnScene();
Character player = GamePrefabs.SpawnPlayer();
player.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Curse, 0.3f);
Item book = GamePrefabs.SpawnItem(15027, player);
Time.Pass(1f);
Show("Before reading");

book.StartUsePrimary();
Time.Pass(1f);
Show("After reading");

Time.Pass(120f);
Show("120 s later");

book.StartUsePrimary();
Time.Pass(1f);
Show("After reading again");

void Show(string moment)
{
    StoneTransformationSync sync = player.GetComponent<StoneTransformationSync>();
    Console.WriteLine($"=== {moment}: stone {StoneTransformation.IsTransformed(player)} | stone curse {sync.StoneCurse:F2}" +
        $" | curse {player.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse):F2} | max stamina {player.GetMaxStamina():F2}");
    foreach (Renderer renderer in new Renderer[] { player.refs.hideTheBody.body, player.refs.hideTheBody.headRend, player.refs.customization.refs.shorts, player.refs.customization.refs.skirt })
        Console.WriteLine($"===   {renderer.name}: {string.Join(", ", renderer.sharedMaterials.Select(m => m.name))}");
}
