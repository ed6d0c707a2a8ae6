/*
 * Checks how a stone player's curse responds to game time and to the afflictions system. It grows
 * in fixed timed steps, caps at 1 and then petrifies, and lowers maximum stamina. It also soaks up
 * petrify, fall damage and infection, and resets on revive. Each test builds players with the
 * HostTest helpers, advances the clock with Time.Pass and reads the curse through Sync.
 */
using UnityEngine;
using Xunit;
using static CharacterAfflictions.STATUSTYPE;

public class CurseTests : HostTest
{
    [Fact]
    public void StoneCurseGrowsOverTime()
    {
        // A fresh stone player starts at 0.1, and the curse rises by 0.2 once each 115-second step
        // completes. So 114 seconds leave it unchanged and one more second gives 0.3.
        Character player = StonePlayer();
        Time.Pass(114f);
        Assert.Equal(0.1f, Sync(player).StoneCurse);
        Time.Pass(1f);
        Assert.Equal(0.3f, Sync(player).StoneCurse, 4);

        // At a higher ascent the step interval is shorter, and 75 seconds already reach the first
        // step.
        Ascents.currentAscent = 6;
        Character high = StonePlayer();
        Time.Pass(75f);
        Assert.Equal(0.3f, Sync(high).StoneCurse, 4);
    }

    [Fact]
    public void FullCursePetrifiesAndStopsTheTimer()
    {
        Character player = StonePlayer();
        // Five steps of 0.2 from 0.1 would give 1.1, but the curse is clamped at 1. Reaching 1
        // sets petrify to 100 and plays the petrify sound and particles.
        Time.Pass(115f * 5 + 1f);
        Assert.Equal(1f, Sync(player).StoneCurse);
        Assert.Equal(100, player.data.petrifyAmount);
        Assert.Equal(Petrify, player.refs.afflictions.lastSFX);
        Assert.Equal(Petrify, player.refs.afflictions.lastParticle);

        Character dead = StonePlayer();
        // While dead the curse does not grow, and clearing the flag alone does not restart the
        // timer. Only the revive path in the last test does.
        dead.data.dead = true;
        Time.Pass(230f);
        Assert.Equal(0.1f, Sync(dead).StoneCurse);
        dead.data.dead = false;
        Time.Pass(230f);
        Assert.Equal(0.1f, Sync(dead).StoneCurse);
    }

    [Fact]
    public void CurseLowersMaxStamina()
    {
        Character player = StonePlayer();
        Sync(player).ChangeStoneCurse(0.2f);
        // The curse becomes 0.1 + 0.2 = 0.3, maximum stamina drops by the same amount to 0.7, and
        // current stamina is pulled down to that cap.
        Assert.Equal(0.7f, player.GetMaxStamina(), 4);
        Assert.Equal(0.7f, player.data.currentStamina, 4);
    }

    [Fact]
    public void StoneHalvesStaminaUse()
    {
        Character player = Player();
        player.UseStamina(0.2f, false);
        Assert.Equal(0.8f, player.data.currentStamina, 4);
        // Both players end at 0.8 by different paths. The plain player spends 0.2 of 1, while the
        // stone player starts at 0.9 under its 0.1 curse and spends only half, 0.1.
        Character stone = StonePlayer();
        stone.UseStamina(0.2f, false);
        Assert.Equal(0.8f, stone.data.currentStamina, 4);
    }

    [Fact]
    public void PetrifyIsSpentAgainstTheCurseFirst()
    {
        Character player = StonePlayer();
        Sync(player).ChangeStoneCurse(0.2f);
        player.data.currentStamina = 0.4f;
        // Of the 50 petrify, 30 clear the 0.3 curse at 0.01 each and only the remaining 20 are
        // stored. The freed 0.3 of stamina is returned, so 0.4 becomes 0.7.
        player.refs.afflictions.AddPetrify(50);
        Assert.Equal(0f, Sync(player).StoneCurse);
        Assert.Equal(0.7f, player.data.currentStamina, 4);
        Assert.Equal(20, player.data.petrifyAmount);
        Assert.Equal(Petrify, player.refs.afflictions.lastSFX);

        player.data.SetPetrify(90);
        // 90 + 30 is capped at 100.
        player.refs.afflictions.AddPetrify(30);
        Assert.Equal(100, player.data.petrifyAmount);

        Character plain = Player();
        plain.refs.afflictions.AddPetrify(50);
        Assert.Equal(50, plain.data.petrifyAmount);
    }

    [Fact]
    public void FallDamageBecomesStoneCurse()
    {
        Character player = StonePlayer();
        player.GetComponent<CharacterMovement>().fallDamage = 0.3f;
        // Fall damage is not applied as injury. Here 0.3 of it adds 0.3 × 0.45 = 0.135 to the
        // starting 0.1 curse.
        Time.Pass(0.1f);
        Assert.Equal(0f, Status(player, Injury));
        Assert.Equal(0.235f, Sync(player).StoneCurse, 4);

        Ascents.currentAscent = 1;
        // Climbing fall damage is redirected too, and a large value only fills the curse to 1.
        player.GetComponent<CharacterClimbing>().fallDamage = 2f;
        Time.Pass(0.1f);
        Assert.Equal(1f, Sync(player).StoneCurse);

        // Injury added directly is still accepted, because only fall damage is converted.
        player.refs.afflictions.AddStatus(Injury, 0.2f);
        Assert.Equal(0.2f, Status(player, Injury));

        Character plain = Player();
        plain.GetComponent<CharacterMovement>().fallDamage = 0.3f;
        Time.Pass(0.1f);
        Assert.Equal(0.3f, Status(plain, Injury));
    }

    [Fact]
    public void PetrifyingSunDrainsTheCurse()
    {
        Character player = StonePlayer();
        player.data.currentStamina = 0.5f;
        // Under the petrify weather source, 0.4 infection clears the 0.1 curse, the infection is
        // dropped, and stamina regains 0.1. None of it turns into petrify.
        TrueFinalAscent.FinalAscentWeatherApi.Source = "petrify";
        player.refs.afflictions.AddStatus(Infection, 0.4f);
        Assert.Equal(0f, Sync(player).StoneCurse);
        Assert.Equal(0f, Status(player, Infection));
        Assert.Equal(0.6f, player.data.currentStamina, 4);
        Assert.Equal(0, player.data.petrifyAmount);

        Sync(player).ChangeStoneCurse(0.2f);
        // Under any other source the infection is still refused, but the curse stays at 0.2.
        TrueFinalAscent.FinalAscentWeatherApi.Source = "rain";
        player.refs.afflictions.AddStatus(Infection, 0.4f);
        Assert.Equal(0.2f, Sync(player).StoneCurse, 4);
        Assert.Equal(0f, Status(player, Infection));
    }

    [Fact]
    public void RevivedStonePlayerComesBackStone()
    {
        Character player = StonePlayer();
        Sync(player).ChangeStoneCurse(0.4f);
        player.data.SetPetrify(30);
        player.data.currentStamina = 0.2f;
        player.data.dead = true;
        Time.Pass(1f);
        // Reviving keeps the transformation but clears curse and petrify and fills stamina. The
        // timer restarts from zero, so one 115-second step gives 0.2.
        player.RPCA_ReviveAtPosition(Vector3.zero, true, 0);

        Assert.True(StoneTransformation.IsTransformed(player));
        Assert.Equal(0f, Sync(player).StoneCurse);
        Assert.Equal(0, player.data.petrifyAmount);
        Assert.Equal(1f, player.data.currentStamina);
        Time.Pass(115f);
        Assert.Equal(0.2f, Sync(player).StoneCurse, 4);
    }
}
