/*
 * Exercises the Book of Stones item (prefab 15027) from plugin start-up through turning the reader
 * to stone and back, how the change reaches copies of that character on other clients, and when
 * books may not be used. Every test runs as host through HostTest helpers: Player gives an
 * ordinary character and StonePlayer one already in stone. SpawnPlayer with the owner's view ID
 * and a new Photon Player number makes a second character that shares the owner's view, as another
 * client would hold it.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using The_Book_Of_Stones;
using UnityEngine;
using Xunit;
using static CharacterAfflictions.STATUSTYPE;

public class BookTests : HostTest
{
    [Fact]
    public void PluginLoadPatchesTheGameAndLoadsTheBundle()
    {
        MethodBase[] patched = Harmony.GetAllPatchedMethods()
            .Where(m => Harmony.GetPatchInfo(m).Owners.Contains("MivaRo.TheBookOfStones")).ToArray();
        // The count covers every method patched under the plugin's Harmony id, so adding or
        // removing any patch changes it.
        Assert.Equal(27, patched.Length);

        Item book = GamePrefabs.Items[15027];
        Assert.NotNull(book.GetComponent<Action_BecomeStone>());
        // The THEBOOKOFSTONES localization row must hold 15 entries.
        Assert.Equal(15, LocalizedText.mainTable[LocalizedText.GetNameIndex("THEBOOKOFSTONES")].Count);
        Assert.All(new Object[] { Plugin.StoneTransformationSound, Plugin.StoneCurseApplySound, Plugin.StoneBookSound, Plugin.StoneCurseIcon }, Assert.NotNull);
        Assert.Equal("TheBookOfStones/URP Petrified Character", Plugin.StoneMaterial.shader.name);
        // Each texture slot of the stone material must hold the exact texture object the plugin
        // loaded.
        Assert.Same(Plugin.StoneTextureCrack, Plugin.StoneMaterial.GetTexture("_Texture1"));
        Assert.Same(Plugin.StoneTexture60, Plugin.StoneMaterial.GetTexture("_Texture2"));
        Assert.Same(Plugin.StoneTexture77, Plugin.StoneMaterial.GetTexture("_Texture3"));
        Assert.Same(Plugin.StoneTexture13, Plugin.StoneMaterial.GetTexture("_BaseTexture"));
    }

    [Fact]
    public void ReadingTheBookTurnsThePlayerToStone()
    {
        Character player = Player();
        CharacterAfflictions afflictions = player.refs.afflictions;
        // Curse, Hunger and a shield affliction are set first so that the assertions below can
        // show the transformation clears them.
        afflictions.SetStatus(Curse, 0.3f);
        afflictions.SetStatus(Hunger, 0.2f);
        afflictions.AddAffliction(new Affliction { type = Affliction.AfflictionType.BingBongShield });
        Track(GamePrefabs.SpawnItem(15027, player)).StartUsePrimary();

        Renderer[] body = { player.refs.hideTheBody.body, player.refs.hideTheBody.headRend, player.refs.customization.refs.shorts, player.refs.customization.refs.skirt };
        Material[] stone = body.Select(r => r.sharedMaterial).ToArray();
        Assert.Equal(new[] { "BookOfStones_Body", "BookOfStones_Head", "BookOfStones_Shorts", "BookOfStones_Skirt" }, stone.Select(m => m.name));
        // Four distinct materials, none of them StoneMaterial itself, show that each body part
        // gets its own copy. This lets the per-part _StoneUVScale values (2, 0.5, 1, 1) differ
        // without touching the shared asset.
        Assert.Equal(4, stone.Distinct().Count());
        Assert.DoesNotContain(Plugin.StoneMaterial, stone);
        Assert.Equal(new[] { 2f, 0.5f, 1f, 1f }, stone.Select(m => m.GetFloat("_StoneUVScale")));
        Assert.Equal(0f, Status(player, Curse));
        Assert.Equal(0f, Status(player, Hunger));
        Assert.Equal(0f, Status(player, Weight));
        Assert.Empty(afflictions.afflictionList);
        // Turning to stone leaves the stone curse at 0.1.
        Assert.Equal(0.1f, Sync(player).StoneCurse);
        Assert.True(Object.FindObjectsOfType<AudioSource>().Single(a => a.name == "StoneTransformationAudio").isPlaying);
        Assert.True(GUIManager.instance.petrifySVFXFull.playing);
    }

    [Fact]
    public void ReadingItAgainTurnsThePlayerBack()
    {
        Character player = Player();
        Renderer body = player.refs.hideTheBody.body;
        Material original = body.sharedMaterial;
        // A tint block is set on the head before transforming to check that the return keeps
        // property blocks the player already had.
        MaterialPropertyBlock tint = new MaterialPropertyBlock();
        tint.SetColor("_Tint", new Color(0.9f, 0.1f, 0.1f));
        player.refs.hideTheBody.headRend.SetPropertyBlock(tint);
        player.refs.afflictions.SetStatus(Curse, 0.3f);
        player.refs.afflictions.SetStatus(Hunger, 0.2f);
        Item book = Track(GamePrefabs.SpawnItem(15027, player));
        book.StartUsePrimary();
        // The second read turns the player back, restoring the very material object the body had
        // before.
        book.StartUsePrimary();

        Assert.False(StoneTransformation.IsTransformed(player));
        Assert.Same(original, body.sharedMaterial);
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        body.GetPropertyBlock(block, 0);
        // After the return, the body's slot-0 block carries _SkinColor (0.8, 0.6, 0.5).
        Assert.Equal(new Color(0.8f, 0.6f, 0.5f), block.GetColor("_SkinColor"));
        player.refs.hideTheBody.headRend.GetPropertyBlock(block);
        Assert.Equal(new Color(0.9f, 0.1f, 0.1f), block.GetColor("_Tint"));
        Assert.False(GUIManager.instance.petrifySVFXFull.playing || GUIManager.instance.petrifySVFX2Full.playing);
        // Curse comes back 0.1 lower than the 0.3 it held, Hunger returns unchanged, and Weight
        // reads 0.025.
        Assert.Equal(0.2f, Status(player, Curse), 4);
        Assert.Equal(0.2f, Status(player, Hunger));
        Assert.Equal(0.025f, Status(player, Weight));
        Time.Pass(120f);
        // The stone curse still reads 0.1 two minutes after turning back.
        Assert.Equal(0.1f, Sync(player).StoneCurse);
    }

    [Fact]
    public void ABookInAnotherClientsHandsDoesNothing()
    {
        Character owner = Player();
        Character copy = Track(GamePrefabs.SpawnPlayer(PhotonNetwork.LocalPlayer, new Player(2), owner.photonView.ViewID));
        // The book is held by the copy, not the owner, so neither character changes and no curse
        // is set.
        Track(GamePrefabs.SpawnItem(15027, copy)).StartUsePrimary();

        Assert.False(StoneTransformation.IsTransformed(owner));
        Assert.False(StoneTransformation.IsTransformed(copy));
        Assert.Equal(0f, Sync(owner).StoneCurse);
    }

    [Fact]
    public void OtherClientsSeeTheStoneAndItsCurse()
    {
        Character owner = Player();
        Character remote = Track(GamePrefabs.SpawnPlayer(PhotonNetwork.LocalPlayer, new Player(2), owner.photonView.ViewID));
        remote.refs.afflictions.SetStatus(Hunger, 0.4f);
        Track(GamePrefabs.SpawnItem(15027, owner)).StartUsePrimary();

        Assert.True(StoneTransformation.IsTransformed(remote));
        Assert.Equal("BookOfStones_Body", remote.refs.hideTheBody.body.sharedMaterial.name);
        // The copy keeps its own Hunger, so the clearing done on the reader is not repeated on
        // other clients, while the stone look and the 0.1 curse do reach it.
        Assert.Equal(0.4f, Status(remote, Hunger));
        Assert.Equal(0.1f, Sync(remote).StoneCurse);

        Sync(owner).ChangeStoneCurse(0.2f);
        Player late = new Player(3);
        Character lateCopy = Track(GamePrefabs.SpawnPlayer(PhotonNetwork.LocalPlayer, late, owner.photonView.ViewID));
        // A copy spawned before its player joins keeps 0 curse. Once Join runs it receives the
        // owner's current value, 0.1 plus the 0.2 just added, giving 0.3.
        Assert.Equal(0f, Sync(lateCopy).StoneCurse);
        PhotonNetwork.Join(late);
        Assert.Equal(0.3f, Sync(lateCopy).StoneCurse, 4);
    }

    [Fact]
    public void BookRules()
    {
        Character skeleton = Player();
        skeleton.data.isSkeleton = true;
        Item book = Track(GamePrefabs.SpawnItem(15027, skeleton));
        // A skeleton cannot read the book, and forcing the use does not transform it.
        Assert.False(book.CanUsePrimary());
        book.StartUsePrimary();
        Assert.False(StoneTransformation.IsTransformed(skeleton));

        Character player = StonePlayer();
        Item bones = Give(player, "BookOfBones");
        bones.itemID = 115;
        // While in stone, the Book of Bones (item 115) and a registered unnamed one are refused.
        // An item with the same name that is not registered in UnnamedObjects is still allowed.
        Assert.False(bones.CanUsePrimary());
        Item unnamed = Give(player, "UnnamedBookOfBones");
        Item ordinary = Give(player, "UnnamedBookOfBones");
        UnnamedProducts.UnnamedPlugin.UnnamedObjects.Add(unnamed.gameObject);
        Assert.False(unnamed.CanUsePrimary());
        Assert.True(ordinary.CanUsePrimary());

        // Leaving the stone state lifts both refusals.
        player.GetComponent<StoneTransformationSync>().RequestSetStoneState(false);
        Assert.True(bones.CanUsePrimary());
        Assert.True(unnamed.CanUsePrimary());
    }
}
