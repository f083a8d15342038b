// One short test per job, each through the plug-in as the host example starts it.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VassouraKvastur;
using Xunit;

public sealed class JobTests : HostTest
{
    [Fact]
    public void PluginLoadWritesConfigReadsVisualFileAndPatches()
    {
        // HostTest seeded this file with only a Gone key, so the PT-BR section and default recipe
        // appearing while Gone is gone show that loading rewrites the file and drops unknown keys;
        // the 2.5 length comes from the visual file HostTest wrote under cache.
        string main = File.ReadAllText(Path.Combine(dir, "config", Plugin.Id + ".cfg"));
        Assert.Contains("[PT-BR]", main);
        Assert.Contains("Ingredients = Eitr:10, TrophyKvastur:1, Ectoplasm:5", main);
        Assert.DoesNotContain("Gone", main);
        Assert.Equal(2.5f, Plugin.BroomLength.Value);
        Assert.Contains(new Harmony(Plugin.Id).GetPatchedMethods(), m => m.Name == "UpdateMotion");
    }

    [Fact]
    public void RegistersTheBroomItemWithItsRecipe()
    {
        // Last takes the newest entry with the item's name; it must be the very prefab ObjectDB
        // resolves, with the requirements in the configured order.
        var item = Jotunn.Managers.ItemManager.Instance.Items.Last(i => i.ItemPrefab.name == Plugin.ItemName);
        Assert.Same(item.ItemPrefab, ObjectDB.instance.GetItemPrefab(Plugin.ItemName));
        Assert.Equal(new[] { "Eitr:10", "TrophyKvastur:1", "Ectoplasm:5" }, item.Config.Requirements.Select(r => r.Item + ":" + r.Amount));
        Assert.Contains("Kvastur Broom", Run("give broom"));
    }

    [Fact]
    public void UsingTheItemMountsAndLandsAndTheDismountKeyLands()
    {
        Run("give broom", "use broom", "wait 2");
        Assert.True(Riding);
        Assert.True(Height > 1f);
        Run("use broom"); // in the air: she lands first
        Assert.True(Riding && VassouraKvastur.Broom.Landing);
        Run("use broom"); // a second use jumps off
        Assert.False(Riding);
        // On a fresh ride in the air, the E key must bring her down and off; five seconds is
        // enough for the height to reach the ground at 0.
        Run("wait 2", "use broom", "wait 2", "key E", "wait 5");
        Assert.False(Riding);
        Assert.Equal(0f, Height);
    }

    [Fact]
    public void FlightRunsClimbsAndLands()
    {
        Run("give broom", "use broom", "wait 2", "hold W", "hold Space", "wait 3", "release Space");
        float climbed = Height;
        Assert.True(climbed > 10f);
        Run("hold LeftShift", "wait 3");
        // Holding LeftShift must push the speed more than 1 above the configured base Speed.
        Assert.True(host.Player.GetComponent<Rigidbody>().linearVelocity.magnitude > Plugin.Speed.Value + 1f);
        Assert.True(host.Player.transform.position.z > 30f);
        Run("release", "hold Z", "wait 1");
        Assert.True(Height < climbed);
    }

    [Fact]
    public void MindSpendsStaminaAndEitrWhileFlying()
    {
        Run("give broom", "use broom", "hold Space", "wait 2", "release", "hold W", "hold LeftShift", "wait 10");
        Assert.True(Mind.Stamina < Plugin.KvStaminaMax.Value);
        // Ten seconds of sprinting must draw her stamina below its maximum and the player's eitr
        // below 95; with eitr set to 0 the ride must end within 3 seconds.
        Assert.True(host.Player.GetEitr() < 95f);
        Run("eitr 0", "wait 3");
        Assert.False(Riding);
    }

    [Fact]
    public void StoredSheRestsAndHerHealthIsTheItemsDurability()
    {
        Run("give broom", "wait 1", "durability 300", "wait 1");
        // Stored in the inventory, her health follows the item's durability: set to 300, it reads
        // between 300 and 301 and stays within 0.5 of it; ten more seconds of rest must add over
        // 4.
        Assert.True(Mind.Health > 300f && Mind.Health < 301f);
        Assert.InRange(host.Broom.m_durability - Mind.Health, -0.5f, 0.5f);
        Run("wait 10");
        Assert.True(host.Broom.m_durability > 304f);
    }

    [Fact]
    public void OldSaveMigratesAndTheRideResumesOnSpawn()
    {
        // On relog the old vassoura_ keys must become kvasturbroom_ keys, the item's drop prefab
        // must be the current one, and a stored patience of 20 must put her in the impatient
        // state.
        Run("give old 300", "custom vassoura_paciencia 20", "custom vassoura_montada 1", "relog");
        Assert.True(Riding);
        Assert.Equal("20", host.Player.m_customData["kvasturbroom_patience"]);
        Assert.DoesNotContain("vassoura_paciencia", host.Player.m_customData.Keys);
        Assert.Equal(Plugin.ItemName, host.Broom.m_dropPrefab.name);
        Assert.Equal("st_impatient", Mind.State);
        // a relog in flight keeps what the flight spent, with the personality off too
        Plugin.PersonalityOn.Value = false;
        Run("hold W", "hold LeftShift", "wait 12", "release", "relog");
        Assert.True(Riding);
        Assert.True(Mind.Stamina < Plugin.KvStaminaMax.Value - 20f);
    }

    [Fact]
    public void BubblesSpeakPortugueseWithCooldowns()
    {
        // A load of 400 triggers her Megingjord line on mounting; the same line is silent 5 s
        // later and spoken again 11 s after the first.
        string said = Run("lang pt", "give broom", "load 400", "use broom");
        Assert.Contains("bubble Kvastur: \"Você precisa é de um Megingjord, não de mim.\"", said);
        Assert.DoesNotContain("bubble", Run("wait 5", "use broom")); // 10 s for this line
        Assert.Contains("bubble", Run("wait 6", "use broom"));
    }

    [Fact]
    public void MountHudShowsHerBarsAndMoodWhileRiding()
    {
        Run("give broom", "wait 1", "durability 350", "wait 1", "use broom", "wait 1");
        Hud h = Hud.instance;
        Assert.True(h.m_mountPanel.activeSelf);
        Assert.Equal("Kvastur (Calm)", h.m_mountNameText.text);
        // With durability 350 the health bar reads 0.5, a maximum of about 700; stamina shows 240
        // after one second of riding.
        Assert.Equal(0.5f, h.m_mountHealthBarFast.Value, 2);
        Assert.Equal("240", h.m_mountStaminaText.text);
    }

    [Fact]
    public void BroomVisualShowsWithTheRidingPose()
    {
        Run("give broom", "use broom", "wait 2");
        // GetComponentsInChildren(false) skips inactive objects, so the visual counts only while
        // it is shown.
        Assert.Contains(host.Player.GetComponentsInChildren<Transform>(false), t => t.name == "KvasturBroom_visual");
        Assert.True(host.Player.GetComponent<ZSyncAnimation>().Bools[Plugin.SitAnimation.Value]);
        Run("key E", "wait 5");
        Assert.DoesNotContain(host.Player.GetComponentsInChildren<Transform>(false), t => t.name == "KvasturBroom_visual");
        Assert.False(host.Player.GetComponent<ZSyncAnimation>().Bools[Plugin.SitAnimation.Value]);
        // jumping off: the cape wind follows her last speed, not the whole flight's distance
        // ("wait 2.02" puts the jump between two 0.1 s reads of the riding flag, so the cape still blows)
        Run("use broom", "hold W", "hold LeftShift", "wait 5", "release", "wait 2.02", "use broom", "use broom");
        var wind = host.Player.GetComponentsInChildren<MagicaCloth2.MagicaWindZone>(true).Single();
        for (int i = 0; i < 5; i++) { Engine.Step(0.02f); Assert.True(wind.main < Plugin.RunSpeed.Value + 1f); }
    }

    [Fact]
    public void CompanionFightsForYouAndCalmsBackIntoTheItem()
    {
        // A hit taken while riding must turn her into an allied companion that has left the
        // inventory, so host.Broom becomes null.
        Run("give broom", "use broom", "hold W", "wait 1", "release", "enemy Greyling 10", "hit 20", "wait 6");
        Assert.False(Riding);
        Assert.Null(host.Broom);
        Ally ally = host.Companions.Single().GetComponent<Ally>();
        Assert.True(ally.IsAlly);
        Assert.Contains("Busy", host.Companions.Single().GetHoverText());
        Run("wait 10");
        Assert.Single(host.Companions); // an enemy is near: she stays
        Run("kill", "wait 8");
        Assert.Empty(host.Companions);
        Assert.Equal(Plugin.ItemName, ItemDrop.Instances.Single().name.Replace("(Clone)", ""));
    }

    [Fact]
    public void RidingMovesTheCameraAndBlocksJumpAndAttacks()
    {
        Run("wait 1");
        Assert.Equal(1.8f, GameCamera.instance.Offset.y, 2);
        // Only the eighth flag of SetControls is set; on foot it gives an upward velocity of 8,
        // which riding must prevent, and the camera height goes from 1.8 to 2.1 on the broom.
        host.Player.SetControls(Vector3.zero, false, false, false, false, false, false, true, false, false, false, false);
        Assert.Equal(8f, host.Player.GetComponent<Rigidbody>().linearVelocity.y);
        Run("wait 2", "give broom", "use broom");
        host.Player.SetControls(Vector3.zero, false, false, false, false, false, false, true, false, false, false, false);
        Assert.NotEqual(8f, host.Player.GetComponent<Rigidbody>().linearVelocity.y);
        Run("wait 2");
        Assert.Equal(2.1f, GameCamera.instance.Offset.y, 2);
    }
}
