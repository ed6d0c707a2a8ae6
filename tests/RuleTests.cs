/*
 * Checks which status changes and afflictions a stone player refuses, against a plain or dead
 * player where the outcome differs.
 */
using Peak.Afflictions;
using Xunit;
using static CharacterAfflictions.STATUSTYPE;

public class RuleTests : HostTest
{
    [Fact]
    public void OnlySomeStatusesRiseWhileStone()
    {
        Character player = StonePlayer();
        CharacterAfflictions afflictions = player.refs.afflictions;
        // Hunger and weight may still rise while stone, but AddStatus returns false for cold and
        // leaves it at zero.
        Assert.True(afflictions.AddStatus(Hunger, 0.1f));
        Assert.True(afflictions.AddStatus(Weight, 0.1f));
        Assert.False(afflictions.AddStatus(Cold, 0.1f));
        Assert.Equal(new[] { 0.1f, 0.1f, 0f }, new[] { Status(player, Hunger), Status(player, Weight), Status(player, Cold) });

        // SetStatus follows the same rule: cold stays at 0, weight cannot go from 0.1 to 0.5, and
        // hunger can. Lowering hunger to 0 or weight to 0.05 is allowed.
        afflictions.SetStatus(Cold, 0.5f);
        afflictions.SetStatus(Weight, 0.5f);
        afflictions.SetStatus(Hunger, 0.5f);
        Assert.Equal(new[] { 0.5f, 0.1f, 0f }, new[] { Status(player, Hunger), Status(player, Weight), Status(player, Cold) });
        afflictions.SetStatus(Hunger, 0f);
        Assert.Equal(0f, Status(player, Hunger));
        afflictions.SetStatus(Weight, 0.05f);
        Assert.Equal(0.05f, Status(player, Weight));

        Character plain = Player();
        plain.refs.afflictions.AddStatus(Cold, 0.1f);
        Assert.Equal(0.1f, Status(plain, Cold));
    }

    [Fact]
    public void SomeAfflictionsAreRefusedWhileStone()
    {
        Character player = StonePlayer();
        CharacterAfflictions afflictions = player.refs.afflictions;
        // The Bingbong, infinite-stamina, heal-all and invincibility afflictions are dropped,
        // while a plain affliction is kept.
        afflictions.AddAffliction(new Affliction { type = Affliction.AfflictionType.Bingbong });
        afflictions.AddAffliction(new Affliction_RadiateInfiniteStam());
        afflictions.AddAffliction(new Affliction_HealAll());
        afflictions.AddAffliction(new Affliction_Invincibility());
        Assert.Empty(afflictions.afflictionList);

        Affliction other = new Affliction();
        afflictions.AddAffliction(other);
        Assert.Equal(new[] { other }, afflictions.afflictionList);

        // Once the player is dead, heal-all is accepted again but infinite stamina is still
        // refused.
        player.data.dead = true;
        afflictions.AddAffliction(new Affliction_RadiateInfiniteStam());
        Affliction heal = new Affliction_HealAll();
        afflictions.AddAffliction(heal);
        Assert.Equal(new[] { other, heal }, afflictions.afflictionList);
    }
}
