// The rules the jobs rest on: recipe text, keys, lines, refusals, stamina and eitr, migration,
// the item sync and the companion's modes.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using VassouraKvastur;
using Xunit;

/// <summary>
/// Exercises the broom's rules end to end. Each test sets plugin config values or the player's
/// custom data, then drives the game with Run command scripts such as give, use, hold, wait, relog,
/// enemy and attack. It then checks riding, Mind flags, the item's durability, chat bubbles, drops
/// and companions. A config value always changes before the Run call whose branch it should decide,
/// and some tests flip one mid-test to take another path.
/// </summary>
public sealed class RuleTests : HostTest
{
    /// <summary>
    /// The player's GameObject, passed to Falas.Say as the speaker.
    /// </summary>
    GameObject Me => host.Player.gameObject;

    [Fact]
    public void RecipeTextKeepsValidPartsAndFallsBackWhenNoneRemain()
    {
        // Clearing the log first lets the count below see only this parse's messages.
        ManualLogSource.Written.Clear();
        // Only Wood:3 and Flint:2 survive; five entries are dropped, yet four "ignored" lines are
        // expected, so the blank entry between commas is skipped silently.
        var parsed = Plugin.ParseRecipe(" Wood:3, Resin:x, :2, Stone:0, Coal:1:2, , Flint:2 ");
        Assert.Equal(new[] { "Wood:3", "Flint:2" }, parsed.Select(r => r.Item + ":" + r.Amount));
        Assert.Equal(4, ManualLogSource.Written.Count(l => l.Contains("ignored")));
        // "Wood" has no amount and ":3" no item, so nothing valid remains and the default
        // three-item recipe is used.
        var fallback = Plugin.ParseRecipe("Wood, :3");
        Assert.Equal(new[] { "Eitr", "TrophyKvastur", "Ectoplasm" }, fallback.Select(r => r.Item));
        Assert.Contains(ManualLogSource.Written, l => l.Contains("using the default"));
    }

    [Fact]
    public void KeysComeFromTheirShortcutEntries()
    {
        // Rebinding the shortcut entries before Run shows the broom reads its keys from them, so E
        // no longer lands and F does.
        Plugin.DismountKey.Value = new KeyboardShortcut(KeyCode.F);
        Plugin.UpKey.Value = new KeyboardShortcut(KeyCode.R);
        Run("give broom", "use broom", "wait 2", "hold R", "wait 2", "release");
        // Holding R for 2 s lifting her above 8 shows UpKey drives the climb.
        Assert.True(Height > 8f);
        Run("key E");
        Assert.False(VassouraKvastur.Broom.Landing);
        Run("key F");
        Assert.True(VassouraKvastur.Broom.Landing);
    }

    [Fact]
    public void LinesKeepAGapFallBackToEnglishAndAWoundedBroomSaysOneLine()
    {
        Run("give broom", "wait 1");
        Assert.True(Falas.Say(Me, Falas.Chuva, 0f));
        Assert.False(Falas.Say(Me, Falas.Rara, 0f)); // 4 s between any two lines
        // Five seconds clears the 4 s gap before the next line.
        Run("wait 5", "lang pt");
        var pt = (Dictionary<string, ConfigEntry<string>>)typeof(Falas).GetField("pt", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // An empty Portuguese entry makes Say fall back to the English text.
        pt[Falas.Rara].Value = "";
        Assert.True(Falas.Say(Me, Falas.Rara, 0f));
        Assert.Equal("I miss the days when I just swept.", Chat.instance.Bubbles.Last().text);
        // At durability 100 Mind.Wounded turns on, and then only the Ferida line may be spoken.
        Run("durability 100", "wait 5");
        Assert.True(Mind.Wounded);
        Assert.False(Falas.Say(Me, Falas.Chuva, 0f));
        Assert.True(Falas.Say(Me, Falas.Ferida, 0f));
    }

    [Fact]
    public void SheRefusesAshlandsMetalAndOffDaysButNotWithoutPersonality()
    {
        Run("give broom", "biome Ashlands", "use broom");
        Assert.False(Riding);
        // Carrying copper ore is refused just like the Ashlands biome.
        Run("biome Meadows", "give CopperOre", "use broom");
        Assert.False(Riding);
        Run("drop CopperOre");
        // A chance of 1 makes the off day certain; she answers and stays behind sweeping.
        Plugin.NoMoodChance.Value = 1f;
        Assert.Contains("Today I just want to stay home!", Run("wait 5", "use broom"));
        Assert.False(Riding);
        Assert.Contains("sweeping", Run("wait 1"));
        Plugin.NoMoodChance.Value = 0f;
        Run("wait 10", "use broom"); // the off day lasts 20 s
        Assert.False(Riding);
        // With personality off, even carried ore no longer stops the ride.
        Plugin.PersonalityOn.Value = false;
        Run("give CopperOre", "use broom");
        Assert.True(Riding);
    }

    [Fact]
    public void OutOfPatienceSheRefusesThenSulksWhenYouInsist()
    {
        // Relog makes the low patience stored in custom data take effect.
        Run("give broom", "custom kvasturbroom_patience 2", "relog");
        Assert.Contains("Don't even think about it.", Run("use broom"));
        // Each insisting use escalates the line instead of letting her fly.
        Assert.Contains("I need to put a few things back in place.", Run("wait 5", "use broom"));
        Assert.Contains("You're still here, messing up my path?", Run("wait 20", "use broom"));
        Assert.False(Riding);
    }

    [Fact]
    public void BoostingSpendsStaminaHoveringRestoresItAndExhaustedSheSlows()
    {
        Run("give broom", "eitr 100000", "use broom", "hold Space", "wait 2", "release", "hold W", "hold LeftShift", "wait 20");
        // 22 s is the 2 s climb plus the 20 s boost, so this is eitr per second while boosting.
        float eitrPerSecondBoosting = (100000f - host.Player.GetEitr()) / 22f;
        Run("release", "wait 3", "eitr 1000");
        float spent = Mind.Stamina;
        Run("wait 10");
        Assert.True(Mind.Stamina > spent);
        // Ten seconds of hovering cost less eitr than ten of boosting.
        Assert.True(1000f - host.Player.GetEitr() < eitrPerSecondBoosting * 10f);
        Run("hold W", "hold LeftShift", "wait 70");
        Assert.True(Mind.Exhausted);
        // 0.5 allows slack above the exhausted speed cap.
        Assert.True(host.Player.GetComponent<Rigidbody>().linearVelocity.magnitude <= Plugin.ExhaustedSpeed.Value + 0.5f);
    }

    [Fact]
    public void ExhaustedAndOutOfEitrSheGetsNervousAndDropsYouKeepingTheItem()
    {
        // A chance of 1 makes the drop certain once she turns nervous.
        Plugin.NervousDropChance.Value = 1f;
        Run("give broom", "eitr 100000", "use broom", "hold W", "hold LeftShift", "hold Space", "wait 15", "release Space", "wait 70");
        Assert.True(Mind.Exhausted);
        Run("eitr 0", "wait 1");
        Assert.True(Mind.Nervous);
        Run("wait 20");
        Assert.False(Riding);
        // She drops the rider yet the item stays in the inventory and no companion spawns.
        Assert.NotNull(host.Broom);
        Assert.Empty(host.Companions);
    }

    [Fact]
    public void MigrationKeepsNewerKeysAndResumesOnlyOnOne()
    {
        // The older vassoura_* keys sit beside the newer patience key; after relog the newer 90 is
        // kept and mounted "0" means no resumed ride.
        Run("give broom", "custom kvasturbroom_patience 90", "custom vassoura_paciencia 10", "custom vassoura_montada 0", "relog");
        Assert.Equal("90", host.Player.m_customData["kvasturbroom_patience"]);
        Assert.Equal("0", host.Player.m_customData[VassouraKvastur.Broom.MountedKey]);
        Assert.False(Riding);
    }

    [Fact]
    public void HerHealthChangesReachTheItem()
    {
        Run("give broom", "wait 1");
        // Setting her health to 200 should show up as item durability within a second; the range
        // allows one point of drift.
        Mind.Health = 200f;
        Run("wait 1");
        Assert.InRange(host.Broom.m_durability, 200f, 201f);
    }

    [Fact]
    public void AWhimMakesHerLeaveWithTheItemAndComeBackAsIt()
    {
        Plugin.WhimChance.Value = 1f;
        // A whim chance of 1 makes her leave once she has warned.
        Plugin.LeaveKeepsState.Value = false;
        Run("give broom", "custom kvasturbroom_patience 50", "relog", "use broom", "hold W", "wait 12");
        Assert.True(Mind.Warning);
        Run("release", "wait 6");
        Assert.False(Riding);
        Assert.Null(host.Broom);
        Character c = host.Companions.Single();
        Assert.True(c.GetComponent<Ally>().IsLeaving);
        float near = Vector3.Distance(c.transform.position, host.Player.transform.position);
        Run("wait 3");
        // Moving more than 5 m further away in 3 s shows she is actually walking off.
        Assert.True(Vector3.Distance(c.transform.position, host.Player.transform.position) > near + 5f);
        Run("wait 10");
        Assert.Empty(host.Companions);
        // The one drop left is the broom item she came back as.
        Assert.Single(ItemDrop.Instances);
        Assert.Equal("100", host.Player.m_customData["kvasturbroom_patience"]); // she left with a clean slate
    }

    [Fact]
    public void ADiveOrALowEnemyMakesHerJumpOffToFight()
    {
        // A climb then a Greyling 30 away plus a hit starts the dive.
        Run("give broom", "use broom", "hold Space", "wait 3", "release", "enemy Greyling 30", "hit 10", "wait 1.5");
        Assert.True(Mind.Diving);
        Assert.True(host.Player.GetComponent<Rigidbody>().linearVelocity.y < -5f);
        Run("wait 6");
        Assert.False(Riding);
        Assert.True(host.Companions.Single().GetComponent<Ally>().IsAlly);
        // Kill the enemy and pick her up again before testing the close-enemy case.
        Run("kill", "wait 8", "pickup", "wait 1");
        Plugin.AttackChance.Value = 1f;
        // With AttackChance 1 a Neck only 4 away makes her jump off without a dive.
        Run("use broom", "wait 2", "enemy Neck 4", "wait 1");
        Assert.False(Riding);
        Assert.Single(host.Companions);
    }

    [Fact]
    public void HitCompanionTurnsHostileAndHerDeathDropsTheRecipeAndWoundsTheBond()
    {
        Run("give broom", "use broom", "wait 1", "enemy Greyling 3", "hit 10", "wait 2", "attack 10");
        Character c = host.Companions.Single();
        // Attacking the ally turns her hostile and untamed.
        Assert.False(c.GetComponent<Ally>().IsAlly);
        Assert.False(c.IsTamed());
        Run("attack 1000");
        // Her death drops the recipe amounts, sorted by name, and leaves her bond health at 1.
        Assert.Equal(new[] { "Ectoplasm x5", "Eitr x10", "TrophyKvastur x1" },
            ItemDrop.Instances.Select(d => d.name.Replace("(Clone)", "") + " x" + d.m_itemData.m_stack).OrderBy(n => n));
        Assert.Equal(1f, Mind.Health);
    }
}
