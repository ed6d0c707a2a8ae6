/*
 * Checks how amulets behave for a player turned to stone: their uses are paid from the stone curse
 * and, once that reaches zero, from petrifyAmount, and some of their normal effects are withheld.
 * Each test builds its own player through HostTest helpers (StonePlayer, Player, Give, Sync,
 * Time.Pass). The two Unnamed tests remove the UnnamedProducts plugin entry from the Chainloader
 * and put it back in a finally block, so later tests still see the plugin loaded.
 */
using System.Linq;
using HarmonyLib;
using Peak.Afflictions;
using The_Book_Of_Stones;
using UnityEngine;
using Xunit;
using static CharacterAfflictions.STATUSTYPE;

public class AmuletTests : HostTest
{
    private static Material Crystal(Item item) => item.GetComponent<MeshRenderer>().sharedMaterials[1];

    [Fact]
    public void SuperJumpCostsCurseAndHasFourCharges()
    {
        Character player = StonePlayer();
        Item amulet = Give(player, "Amulet_SuperJump", typeof(Action_SuperJumpAmulet));
        Material crystal = Crystal(amulet);
        Vector3 start = player.transform.position;

        amulet.StartUsePrimary();
        // The check after the cooldown shows one use costs 0.075, so the 0.025 left here means the
        // stone player began at 0.1. The unchanged position shows the jump itself is withheld.
        Assert.Equal(0.025f, Sync(player).StoneCurse, 4);
        Assert.Equal(start, player.transform.position);
        // The next three uses drain the curse to zero, and what the curse cannot cover shows up in
        // petrifyAmount. The fourth use also spends the last charge and swaps in the grey cooldown
        // crystal.
        for (int i = 0; i < 3; i++) amulet.StartUsePrimary();
        Assert.Equal(0f, Sync(player).StoneCurse);
        Assert.Equal(21, player.data.petrifyAmount);
        Assert.Equal("Amulet_SuperJump_Crystal_CooldownGrey", Crystal(amulet).name);
        Assert.Equal(0.5608f, Crystal(amulet).GetColor("_Color").r, 4);

        // With no charges left, a use changes nothing.
        amulet.StartUsePrimary();
        Assert.Equal(21, player.data.petrifyAmount);
        // After 300 seconds the crystal is the very material captured before the first use, not a
        // copy of it.
        Time.Pass(300f);
        Assert.Same(crystal, Crystal(amulet));
        float curse = Sync(player).StoneCurse;
        amulet.StartUsePrimary();
        Assert.Equal(curse - 0.075f, Sync(player).StoneCurse, 4);

        // Without the stone state, the same amulet performs an ordinary super jump to y 10.
        Character plain = Player();
        Give(plain, "Amulet_SuperJump", typeof(Action_SuperJumpAmulet)).StartUsePrimary();
        Assert.Equal(10f, plain.transform.position.y);
    }

    [Fact]
    public void GemAndInfiniteStaminaCostCurseAndTheAuraIsBlocked()
    {
        Character player = StonePlayer();
        Sync(player).ChangeStoneCurse(0.9f);
        Item gem = Give(player, "Amulet_Healing", typeof(Action_HealingGem));
        for (int i = 0; i < 3; i++) gem.StartUsePrimary();
        Assert.Equal(0.8f, Sync(player).StoneCurse, 4);

        Item stamina = Give(player, "Amulet_InfiniteStamina", typeof(Action_ModifyStatus));
        Action_ModifyStatus modify = stamina.GetComponent<Action_ModifyStatus>();
        modify.statusType = Petrify;
        modify.changeAmount = 0.5f;
        stamina.StartUsePrimary();
        // Two uses take the curse from 0.8 to 0.5, so each costs 0.15, and the Petrify status the
        // action would add is never applied.
        stamina.StartUsePrimary();
        Assert.Equal(0.5f, Sync(player).StoneCurse, 4);
        Assert.Equal(0f, Status(player, Petrify));

        Item aura = Give(player, "Amulet_InfiniteStamina", typeof(Action_ApplyAffliction));
        aura.GetComponent<Action_ApplyAffliction>().affliction = new Affliction();
        aura.StartUsePrimary();
        Assert.Empty(player.refs.afflictions.afflictionList);

        // After leaving and re-entering the stone state, a Petrify use lands in petrifyAmount
        // (20). A Hunger change still applies normally and leaves petrifyAmount alone.
        Sync(player).RequestSetStoneState(false);
        Sync(player).RequestSetStoneState(true);
        stamina.StartUsePrimary();
        Assert.Equal(20, player.data.petrifyAmount);
        modify.statusType = Hunger;
        modify.changeAmount = 0.2f;
        stamina.StartUsePrimary();
        Assert.Equal(0.2f, Status(player, Hunger));
        Assert.Equal(20, player.data.petrifyAmount);
    }

    [Fact]
    public void CloneCostsTheTargetsPetrifyAndShootsAtIt()
    {
        Character player = StonePlayer();
        Transform view = MainCamera.instance.transform;
        // The camera sits at z 100 and the rope at z 102, so the recorded shot point of 101.5 lies
        // on that line, half a unit short of the rope.
        view.position = new Vector3(0f, 0f, 100f);
        Item target = Track(GamePrefabs.SpawnItem(GamePrefabs.CreateItem("Rope", 1), null, new Vector3(0f, 0f, 102f)));
        Item amulet = Give(player, "Amulet_Clone", typeof(Action_CloneSelectedItem));
        Action_CloneSelectedItem clone = amulet.GetComponent<Action_CloneSelectedItem>();
        clone.petrify = 25;

        amulet.StartUsePrimary();
        Assert.Equal(0f, Sync(player).StoneCurse);
        Assert.Equal(15, player.data.petrifyAmount);
        Assert.Equal(1, clone.shots);
        Assert.Equal(101.5f, clone.lastTarget.z, 4);

        // A DoNotClone tag blocks the shot and its cost.
        target.itemTags = Item.ItemTags.DoNotClone;
        amulet.StartUsePrimary();
        Assert.Equal(1, clone.shots);
        target.itemTags = Item.ItemTags.None;
        // Of these two uses only one fires. It pays its full 25 from petrifyAmount, 15 to 40,
        // because no curse is left.
        amulet.StartUsePrimary();
        amulet.StartUsePrimary();
        Assert.Equal(2, clone.shots);
        Assert.Equal(40, player.data.petrifyAmount);
    }

    [Fact]
    public void UnnamedAmuletsCostARandomAmountInTheirRange()
    {
        Character player = StonePlayer();
        Sync(player).ChangeStoneCurse(0.4f);
        Item unnamed = Give(player, "UnnamedAmulet_SuperJump", typeof(Action_SuperJumpAmulet));
        UnnamedProducts.UnnamedPlugin.UnnamedObjects.Add(unnamed.gameObject);
        unnamed.StartUsePrimary();
        // The 0.4 to 0.48 range shows a random cost taken from the raised curse rather than the
        // fixed super-jump cost.
        Assert.InRange(Sync(player).StoneCurse, 0.4f, 0.48f);
        Assert.True(UnnamedAmuletSupport.IsUnnamedAmulet(unnamed, "UnnamedAmulet_SuperJump"));

        Item named = Give(player, "UnnamedAmulet_SuperJump", typeof(Action_SuperJumpAmulet));
        // Only items registered in UnnamedObjects count, and only while the plugin is listed in
        // Chainloader.PluginInfos.
        Assert.False(UnnamedAmuletSupport.IsUnnamedAmulet(named, "UnnamedAmulet_SuperJump"));
        BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(UnnamedProducts.UnnamedPlugin.GUID, out var info);
        try
        {
            Assert.False(UnnamedAmuletSupport.IsUnnamedAmulet(unnamed, "UnnamedAmulet_SuperJump"));
        }
        finally
        {
            BepInEx.Bootstrap.Chainloader.PluginInfos[UnnamedProducts.UnnamedPlugin.GUID] = info;
        }
    }

    [Fact]
    public void UnnamedCloneIsPatchedOnlyWhenItsPluginIsLoaded()
    {
        var method = AccessTools.DeclaredMethod(typeof(UnnamedProducts.Behaviours.Action_UnnamedCloneSelectedItem), "RunAction");
        Assert.Contains("MivaRo.TheBookOfStones", Harmony.GetPatchInfo(method).Owners);

        BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(UnnamedProducts.UnnamedPlugin.GUID, out var info);
        try
        {
            // With the plugin entry removed, PatchUnnamedClone adds no patch under the fresh
            // Harmony id.
            StoneTransformationSync.StoneCloneSelectedItemPatch.PatchUnnamedClone(new Harmony("tests.unnamed"));
            Assert.DoesNotContain("tests.unnamed", Harmony.GetPatchInfo(method).Owners);
        }
        finally
        {
            BepInEx.Bootstrap.Chainloader.PluginInfos[UnnamedProducts.UnnamedPlugin.GUID] = info;
        }
    }
}
