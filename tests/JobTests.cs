/*
 * Drives the plug-in end to end through scenes that TestHost builds. Most tests build a fresh
 * scene, then move the holder by lifting, landing or advancing frames. They set the melee state,
 * land hits, and read back damage, collider fields, battery, sounds, particles, models, log lines
 * and queued RPCs. Smash and HitLoss return an int that is checked against curve values such as
 * 100, 288, 420 and 550. TestHost.With gives a setting a value around a single action. Log checks
 * count only the lines written after a remembered mark.
 */
using System;
using System.Linq;
using HarmonyLib;
using Mace.Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Mace.Tests;

/// <summary>One test a job of the plug-in, through the scene as the example builds it.</summary>
public class JobTests
{
    [Fact]
    public void Start_BindsConfig_AppliesPatches_AndSaysItLoaded()
    {
        // A single build must be enough for the loaded line to be among the captured log lines.
        TestHost.Build();
        Assert.Contains(TestHost.Lines, l => l.Contains("[Mace] 插件已加载"));
        // GetPatchInfo's Owners lists the Harmony IDs patching a method, and "mace" must appear
        // for both EnemyHurt and SetState.
        Assert.Contains("mace", Harmony.GetPatchInfo(AccessTools.Method(typeof(HurtCollider), nameof(HurtCollider.EnemyHurt)))!.Owners);
        Assert.Contains("mace", Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemMelee), nameof(ItemMelee.SetState)))!.Owners);
        // Binding again hands back the plug-in's entries with their defaults, not the ones given here.
        Assert.False(MaceScene.Setting("Debug", "DetailedHitLogging", true).Value);
        // So HeavyCost defaults to on and BaseDamage to 0, whatever default the second call
        // passes.
        Assert.True(MaceScene.Setting("Balance", "HeavyCost", false).Value);
        Assert.Equal(0, MaceScene.Setting("Balance", "BaseDamage", 7).Value);
    }

    [Fact]
    public void FallSmash_TakesTheCurvesDamage_AndLeavesTheCollidersFieldsAsTheyWere()
    {
        var s = TestHost.Build();
        // A 5 m drop gives 288 on the curve; the target stands on the floor, so its clearance is
        // valid and 0.
        Assert.Equal(288, s.Smash(5f));
        Assert.Equal(5f, s.Mace.LockedHeight, 3);
        Assert.True(s.Mace.LockedClearanceValid);
        Assert.Equal(0f, s.Mace.LockedTargetClearance, 3);
        // After the hit the collider is back at the game's 25 damage, no stun, Level1 stun type
        // and zero force and torque, so the patch leaves nothing behind.
        Assert.Equal(25, s.Hurt.enemyDamage);
        Assert.False(s.Hurt.enemyStun);
        Assert.Equal(0f, s.Hurt.enemyStunTime);
        Assert.Equal(EnemyType.Level1, s.Hurt.enemyStunType);
        Assert.Equal(0f, s.Hurt.enemyHitForce);
        Assert.Equal(0f, s.Hurt.enemyHitTorque);
    }

    [Fact]
    public void SpecialHit_StunsAndPushesTheTarget_AndTheShockwaveTheOthers()
    {
        var s = TestHost.Build();
        // A 7 m drop is a special hit: the struck enemy gets a Level4 stun of 5 s and a push of 30
        // along x, while the other enemy, caught by the shockwave, gets 2 s, a (25, 8, 0) push and
        // a torque about z.
        s.Smash(7f);
        Enemy a = s.Enemies[0], b = s.Enemies[1];
        Assert.Equal(EnemyType.Level4, TestHost.SeenStunType);
        Assert.Equal(5f, a.StateStunned.stunTimer);
        Assert.Equal(new Vector3(30f, 0f, 0f), a.Rigidbody.frozenForce);
        Assert.Equal(2f, b.StateStunned.stunTimer);
        Assert.Equal(new Vector3(25f, 8f, 0f), b.Rigidbody.frozenForce);
        Assert.Equal(new Vector3(0f, 0f, -10f), b.Rigidbody.frozenTorque);
    }

    [Fact]
    public void SwingSession_LocksOnTheFirstHit_ContinuesWithinTheGrace_AndLocksAnewAfterIt()
    {
        var s = TestHost.Build();
        // The first hit locks 288, and a hit on the second enemy in the same swing reuses it.
        Assert.Equal(288, s.Smash(5f));
        Assert.Equal(288, s.HitLoss(s.Enemies[1]));

        s.SetState(ItemMelee.State.Idle);
        // Swinging again right away is still within the grace, so the locked 288 stays despite the
        // fresh 10 m lift.
        s.Lift(10f);
        s.SetState(ItemMelee.State.Swinging);
        Assert.Equal(288, s.HitLoss(s.Enemies[0]));

        s.SetState(ItemMelee.State.Idle);
        // A second spent idle ends the grace; the next swing locks anew from the 10 m drop, giving
        // 550.
        s.Frame(1f);
        s.SetState(ItemMelee.State.Swinging);
        Assert.Equal(550, s.HitLoss(s.Enemies[0]));
    }

    [Fact]
    public void Battery_AHeavyFirstHitCostsHeavyBars_LaterHitsOfTheSwingNothing()
    {
        var s = TestHost.Build();
        // The melee's own drain is zero, so the battery moves only by the mace's bars: from 100,
        // the heavy 288 hit costs two bars (20), and the later hit of the swing costs nothing.
        Assert.Equal(0f, s.Melee.durabilityDrain);
        s.Smash(5f);
        Assert.Equal(80f, s.Battery.batteryLife, 3);
        s.HitLoss(s.Enemies[1]);
        Assert.Equal(80f, s.Battery.batteryLife, 3);
    }

    [Fact]
    public void Sounds_PlayOncePerSwing_CritWithTheHeavyGroundSound()
    {
        var s = TestHost.Build();
        s.Smash(5f);
        s.HitLoss(s.Enemies[1]);
        // Two hits in one swing still play a single crit and a single heavy ground sound, at the
        // target's position (2, 1, 0).
        Assert.Equal(1, s.Mace.critSound.playCount);
        Assert.Equal(1, s.Mace.smashGroundHeavySound.playCount);
        Assert.Equal(0, s.Mace.smashGroundSound.playCount);
        Assert.Equal(0, s.Mace.airHitSound.playCount);
        Assert.Equal(new Vector3(2f, 1f, 0f), s.Mace.critSound.lastPosition);
    }

    [Fact]
    public void Particles_BurstAtTheTarget_RingAroundIt_StunAtTheOthers_AndGoAway()
    {
        var s = TestHost.Build();
        s.Smash(7f);
        // The hit burst is at the target with 20 particles, the ring has 128, and a stun burst of
        // 10 sits at the other enemy at (5, 1, 0).
        var hit = Effect("MaceHitParticles");
        Assert.Equal(new Vector3(2f, 1f, 0f), hit.transform.position);
        Assert.Equal(20, hit.particleCount);
        var ring = Effect("MaceShockwaveParticles");
        Assert.Equal(128, ring.particleCount);
        // Shockwave and stun have no materials of their own and take the hit material.
        Assert.Same(s.Mace.hitParticleMaterials[0], ring.GetComponent<ParticleSystemRenderer>().sharedMaterial);
        var stun = Effect("MaceStunParticles");
        Assert.Equal(new Vector3(5f, 1f, 0f), stun.transform.position);
        Assert.Equal(10, stun.particleCount);

        // After 3.1 s no object named Mace…Particles is left in the scene.
        s.Frame(3.1f);
        Assert.DoesNotContain(StubScene.Objects, o => o.name.StartsWith("Mace", StringComparison.Ordinal) && o.name.EndsWith("Particles", StringComparison.Ordinal));
    }

    /// <summary>
    /// Single throws unless exactly one scene object has that name, so a duplicated effect also
    /// fails the test.
    /// </summary>
    internal static ParticleSystem Effect(string name) =>
        StubScene.Objects.Single(o => o.name == name).GetComponent<ParticleSystem>();

    [Fact]
    public void Multiplayer_TheClientsReportedHeightIsKeptAndUsedByTheMaster()
    {
        // ReportedFrom queues one height report of 5 m; once it is delivered, the master's swing
        // uses it and deals 288 with the crit sound.
        var s = TestHost.ReportedFrom(5f);
        Assert.Equal(1, PhotonNetwork.WaitingRpcCount);
        PhotonNetwork.DeliverWaiting();
        s.SetState(ItemMelee.State.Swinging);
        Assert.Equal(288, s.HitLoss(s.Enemies[0]));
        Assert.Equal(1, s.Mace.critSound.playCount);
    }

    [Fact]
    public void BrokenModel_ShowsWhenTheBatteryIsEmpty()
    {
        var s = TestHost.Build();
        Assert.True(s.Mace.healthyModel.activeInHierarchy);
        Assert.False(s.Mace.brokenModel.activeInHierarchy);
        s.Battery.batteryLife = 0f;
        // One frame with an empty battery is enough to swap the models.
        s.Frame();
        Assert.False(s.Mace.healthyModel.activeInHierarchy);
        Assert.True(s.Mace.brokenModel.activeInHierarchy);
        Assert.Equal("Mace Broken", s.Mace.brokenModel.name);
    }

    [Fact]
    public void Diagnostics_DetailedLoggingWritesFourHitLines()
    {
        var s = TestHost.Build();
        // Only lines written after the mark are searched, so logs from earlier builds don't count.
        int mark = TestHost.Lines.Count;
        TestHost.With("Debug", "DetailedHitLogging", false, true, () => s.Smash(5f));
        var entry = Assert.Single(TestHost.LinesSince(mark), l => l.Contains("[MaceHit]"));
        // Splitting on the tag gives one more piece than there are tags, so this checks for four
        // tags in the one entry.
        Assert.Equal(4, entry.Split("[MaceHit]").Length - 1);
        Assert.Contains("伤害=288", entry);

        // A second knee at 0 damage is dropped: past the first knee the hit is on the second segment.
        var flat = TestHost.Build();
        // With the second knee at 0 damage, a 10 m drop gives 600 instead of 550.
        flat.Mace.settings.secondKneeDamage = 0f;
        mark = TestHost.Lines.Count;
        TestHost.With("Debug", "DetailedHitLogging", false, true, () => flat.Smash(10f));
        Assert.Contains(TestHost.LinesSince(mark), l => l.Contains("伤害=600") && l.Contains("曲线=第二段"));
    }

    [Theory]
    [InlineData(typeof(MaceSettings))]
    [InlineData(typeof(ItemMelee))]
    [InlineData(typeof(PhysGrabObject))]
    [InlineData(typeof(PhotonView))]
    [InlineData(typeof(HurtCollider))]
    [InlineData(typeof(ItemBattery))]
    public void SetUpCheck_AMaceMissingAPartLogsDisablesItself_AndKeepsTheGamesDamage(Type missing)
    {
        int mark = TestHost.Lines.Count;
        var s = TestHost.Build(missing);
        Assert.Contains(TestHost.LinesSince(mark), l => l.StartsWith("[Error") && l.Contains("MaceBehaviour 初始化失败"));
        Assert.False(s.Mace.enabled);
        // When Build leaves no HurtCollider there is nothing to hit with, so the check ends after
        // the error and the disabled mace.
        if (s.Hurt == null) return;
        s.Lift(10f);
        // Otherwise even a 10 m drop deals only the game's 25, since the disabled mace changes
        // nothing.
        Assert.Equal(25, s.HitLoss(s.Enemies[0]));
    }
}
