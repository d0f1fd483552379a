/*
 * Pins down one rule per test with small cases. CurveRules calls MaceBalance directly on fresh
 * MaceSettings instances. The other classes build scenes through TestHost as JobTests does, each
 * changing a single input such as a target's position, a setting, the battery, the holder's state
 * or the network role. Expected damages come from the same curve, so a target held 3 m over the
 * floor and hit after a 10 m drop gives 420, the 7 m value.
 */
using System;
using System.Linq;
using Mace.Example;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace Mace.Tests;

/// <summary>MaceBalance's damage curve and cost, with MaceSettings' defaults unless a case says.</summary>
public class CurveRules
{
    /// <summary>
    /// Creates a fresh MaceSettings so its field defaults apply, then lets a case change fields
    /// before use.
    /// </summary>
    private static MaceSettings Settings(Action<MaceSettings>? change = null)
    {
        var settings = ScriptableObject.CreateInstance<MaceSettings>();
        change?.Invoke(settings);
        return settings;
    }

    [Fact]
    public void EachSegment_FollowsItsSlope()
    {
        var s = Settings();
        // With the defaults, these four heights give 100, 288, 420 and 550, one point on each part
        // of the curve.
        Assert.Equal(100, MaceBalance.ComputeDamage(2.5f, s));
        Assert.Equal(288, MaceBalance.ComputeDamage(5f, s));
        Assert.Equal(420, MaceBalance.ComputeDamage(7f, s));
        Assert.Equal(550, MaceBalance.ComputeDamage(10f, s));
    }

    [Fact]
    public void FirstSegment_RoundsTiesAwayFromZero()
    {
        var s = Settings(x => { x.deadHeight = 0f; x.damagePerMeter = 1f; });
        // Here the base is 100 plus 0.5 × 1 = 100.5, which rounds away from zero to 101, where
        // rounding to even would give 100.
        Assert.Equal(101, MaceBalance.ComputeDamage(0.5f, s));
    }

    [Fact]
    public void OldAssets_WithBothSecondKneeFieldsZero_FallBackTo500AndHalf()
    {
        // With both second-knee fields at 0, 10 m still gives 550, the same as with the defaults.
        Assert.Equal(550, MaceBalance.ComputeDamage(10f, Settings(x => { x.secondKneeDamage = 0f; x.secondKneeSlopeScale = 0f; })));
        // A single zero is kept: a second knee at 0 damage is dropped, and 60/m runs on.
        Assert.Equal(600, MaceBalance.ComputeDamage(10f, Settings(x => x.secondKneeDamage = 0f)));
    }

    [Fact]
    public void NonFiniteInput_OrAFlatCurve_GivesBase()
    {
        // A NaN height, a knee damage equal to the 100 base, or a zero slope each leave only the
        // base 100.
        Assert.Equal(100, MaceBalance.ComputeDamage(float.NaN, Settings()));
        Assert.Equal(100, MaceBalance.ComputeDamage(10f, Settings(x => x.kneeDamage = 100)));
        Assert.Equal(100, MaceBalance.ComputeDamage(10f, Settings(x => x.damagePerMeter = 0f)));
    }

    [Fact]
    public void CostBars_AtTheThresholdNormal_AboveItHeavy()
    {
        // 200 is exactly the threshold and costs one bar, while 201 costs two.
        Assert.Equal(1, MaceBalance.CostBars(200, Settings()));
        Assert.Equal(2, MaceBalance.CostBars(201, Settings()));
    }
}

/// <summary>The hurt patch, the target's clearance and the base damage entry.</summary>
public class HitRules
{
    [Fact]
    public void AnOrdinaryHit_ChangesOnlyTheDamage()
    {
        var s = TestHost.Build();
        // A 2 m drop gives the 100 base and nothing special: Level1 stun type, no stun timers, no
        // push and no shockwave ring.
        Assert.Equal(100, s.Smash(2f));
        Assert.Equal(EnemyType.Level1, TestHost.SeenStunType);
        Assert.Equal(0f, s.Enemies[0].StateStunned.stunTimer);
        Assert.Equal(Vector3.zero, s.Enemies[0].Rigidbody.frozenForce);
        Assert.Equal(0f, s.Enemies[1].StateStunned.stunTimer);
        Assert.DoesNotContain(StubScene.Objects, o => o.name == "MaceShockwaveParticles");
    }

    [Fact]
    public void TheCollidersFields_AreRestoredEvenWhenTheOriginalThrows()
    {
        var s = TestHost.Build();
        // The faulty enemy has no Health, so the hit throws; the collider's fields must still be
        // back at the game's values afterwards.
        var faulty = MaceScene.BuildEnemy("Faulty", new Vector3(-2f, 0f, 0f));
        faulty.Health = null!;
        s.Lift(7f);
        s.SetState(ItemMelee.State.Swinging);
        Assert.Throws<NullReferenceException>(() => s.Hit(faulty));
        Assert.Equal(25, s.Hurt.enemyDamage);
        Assert.False(s.Hurt.enemyStun);
        Assert.Equal(EnemyType.Level1, s.Hurt.enemyStunType);
        Assert.Equal(0f, s.Hurt.enemyHitForce);
    }

    [Fact]
    public void ADestroyedMace_IsDropped_AndItsColliderDealsTheGamesDamage()
    {
        var s = TestHost.Build();
        // After Destroy and a frame, TryGet no longer maps the collider to a mace, and even a 10 m
        // smash deals the game's 25.
        UnityEngine.Object.Destroy(s.Mace);
        s.Frame();
        Assert.False(MaceBehaviour.TryGet(s.Hurt, out _));
        Assert.Equal(25, s.Smash(10f));
    }

    [Fact]
    public void ATargetHeldOverTheFloor_HasItsClearanceTakenOff_AndIsAnAirHit()
    {
        var s = TestHost.Build();
        var held = s.Enemies[1];
        // Held 3 m over the floor, the target takes 10 − 3 = 7 m of drop, 420, and only the
        // air-hit sound plays.
        held.transform.position = new Vector3(5f, 3f, 0f);
        Assert.Equal(420, s.Smash(10f, held));
        Assert.Equal(3f, s.Mace.LockedTargetClearance, 3);
        Assert.True(s.Mace.LockedIsAirHit);
        Assert.Equal(1, s.Mace.airHitSound.playCount);
        Assert.Equal(0, s.Mace.critSound.playCount + s.Mace.smashGroundSound.playCount + s.Mace.smashGroundHeavySound.playCount);
    }

    [Fact]
    public void ATargetOverNothingWithinReach_IsNotValid_AndNothingIsTakenOff()
    {
        var s = TestHost.Build();
        var far = s.Enemies[1];
        // At x = 500 nothing lies below the target within reach, so nothing is taken off and the 5
        // m drop keeps its 288.
        far.transform.position = new Vector3(500f, 0f, 0f);
        Assert.Equal(288, s.Smash(5f, far));
        Assert.False(s.Mace.LockedClearanceValid);
        Assert.Equal(0f, s.Mace.LockedTargetClearance);
    }

    [Fact]
    public void TheBaseDamageEntry_ReplacesTheAssetsBase()
    {
        var s = TestHost.Build();
        // A BaseDamage of 150 replaces the asset's base of 100, raising 288 to 338.
        TestHost.With("Balance", "BaseDamage", 0, 150, () => Assert.Equal(338, s.Smash(5f)));
    }
}

/// <summary>Fall tracking, the landing grace and the swing session.</summary>
public class FallAndSwingRules
{
    [Fact]
    public void LandingKeepsTheDropForTheGrace_AndASmallerHopDoesNotReplaceIt()
    {
        var s = TestHost.Build();
        // The 5 m drop survives the landing, the smaller 0.5 m hop doesn't replace it, and 0.2 s
        // later the swing still gets 288.
        s.Lift(5f);
        s.Land();
        s.Lift(0.5f);
        s.Land();
        s.Frame(0.2f);
        s.SetState(ItemMelee.State.Swinging);
        Assert.Equal(288, s.HitLoss(s.Enemies[0]));

        s.SetState(ItemMelee.State.Idle);
        // One more second is past the grace, leaving only the 100 base.
        s.Frame(1f);
        s.SetState(ItemMelee.State.Swinging);
        Assert.Equal(100, s.HitLoss(s.Enemies[0]));
    }

    [Fact]
    public void WithNoGroundBelow_TheGamesFallDistanceIsUsed()
    {
        var s = TestHost.Build();
        // Not grounded and over nothing at x = 500, the holder's 4 m comes from the game's fall
        // distance, giving 213.
        s.Collision.fallDistance = 4f;
        s.Collision.Grounded = false;
        s.Collision.transform.position = new Vector3(500f, 3f, 0f);
        s.Frame();
        s.SetState(ItemMelee.State.Swinging);
        Assert.Equal(213, s.HitLoss(s.Enemies[0]));
    }

    [Fact]
    public void StandingOnAnEnemy_StillCountsAsInTheAir()
    {
        var s = TestHost.Build();
        s.Lift(5f);
        // Grounded at (5, 2, 0), above the second enemy, the holder still counts as falling, so a
        // second later the 5 m drop still gives 288.
        s.Collision.transform.position = new Vector3(5f, 2f, 0f);
        s.Collision.Grounded = true;
        s.Frame();
        s.Frame(1f);
        s.SetState(ItemMelee.State.Swinging);
        Assert.Equal(288, s.HitLoss(s.Enemies[0]));
    }

    [Fact]
    public void MenuLevelFeatherAndAntiGravity_ClearTheTrackedDrop()
    {
        // Each of these three conditions, set after a 5 m lift on its own fresh scene, must clear
        // the tracked drop so that the swing gives the 100 base.
        foreach (var clear in new Action<MaceScene>[]
        {
            _ => SemiFunc.InMenuLevel = true, s => s.Player.featherTimer = 1f, s => s.Player.antiGravityTimer = 1f,
        })
        {
            var s = TestHost.Build();
            s.Lift(5f);
            clear(s);
            s.Frame();
            s.SetState(ItemMelee.State.Swinging);
            Assert.Equal(100, s.HitLoss(s.Enemies[0]));
        }
    }

    [Fact]
    public void Broken_EndsTheSessionAtOnce()
    {
        var s = TestHost.Build();
        Assert.Equal(288, s.Smash(5f));
        // Broken ends the session at once, so no grace carries 288 over, and the next swing locks
        // anew from 10 m: 550.
        s.SetState(ItemMelee.State.Broken);
        s.Lift(10f);
        s.SetState(ItemMelee.State.Swinging);
        Assert.Equal(550, s.HitLoss(s.Enemies[0]));
    }
}

/// <summary>What a hit pays and plays: battery bars, sounds, particles, the model.</summary>
public class CostAndEffectRules
{
    [Fact]
    public void Battery_HeavyCostOff_TheHealthClamp_AndAHitThatRemovesNoHealth()
    {
        var s = TestHost.Build();
        // With heavy cost off, even the 288 hit costs a single bar of 10.
        TestHost.With("Balance", "HeavyCost", true, false, () => s.Smash(5f));
        Assert.Equal(90f, s.Battery.batteryLife, 3);

        s = TestHost.Build();
        // 288 clamped to the 150 health left is not above the threshold.
        s.Enemies[0].Health.healthCurrent = 150;
        s.Smash(5f);
        Assert.Equal(90f, s.Battery.batteryLife, 3);

        s = TestHost.Build();
        // A target at 0 health loses nothing, so the first hit costs nothing; the hit on the
        // second enemy then pays the heavy two bars, 100 to 80.
        s.Enemies[0].Health.healthCurrent = 0;
        s.Smash(5f);
        Assert.Equal(100f, s.Battery.batteryLife, 3);
        s.HitLoss(s.Enemies[1]);
        Assert.Equal(80f, s.Battery.batteryLife, 3);
    }

    [Fact]
    public void Sounds_ASpecialHitBelow250_AndAnAirHitWithoutClips()
    {
        var s = TestHost.Build();
        // 4 m gives 213, still a special hit with the crit, but under 250 it takes the normal
        // ground sound.
        Assert.Equal(213, s.Smash(4f));
        Assert.Equal(1, s.Mace.critSound.playCount);
        Assert.Equal(1, s.Mace.smashGroundSound.playCount);
        Assert.Equal(0, s.Mace.smashGroundHeavySound.playCount);

        s = TestHost.Build();
        // An air hit with no air-hit clips plays the crit only, with no air or ground sound.
        s.Mace.airHitSound.Sounds = new AudioClip[0];
        s.Enemies[1].transform.position = new Vector3(5f, 3f, 0f);
        s.Smash(10f, s.Enemies[1]);
        Assert.Equal(1, s.Mace.critSound.playCount);
        Assert.Equal(0, s.Mace.airHitSound.playCount + s.Mace.smashGroundSound.playCount + s.Mace.smashGroundHeavySound.playCount);
    }

    [Fact]
    public void Shockwave_ARingSetReversed_IsSwapped()
    {
        var s = TestHost.Build();
        // Inner above outer and min above max are set reversed, yet every particle must lie 4–8 m
        // out horizontally and 0–1.2 m up from the target, within a small tolerance.
        s.Mace.shockwaveParticleInnerRadius = 8f;
        s.Mace.shockwaveParticleOuterRadius = 4f;
        s.Mace.shockwaveParticleMinHeight = 1.2f;
        s.Mace.shockwaveParticleMaxHeight = 0f;
        s.Smash(7f);
        var center = new Vector3(2f, 1f, 0f);
        foreach (var p in JobTests.Effect("MaceShockwaveParticles").particlePositions)
        {
            var offset = p - center;
            Assert.InRange(Mathf.Sqrt(offset.x * offset.x + offset.z * offset.z), 3.999f, 8.001f);
            Assert.InRange(offset.y, -0.001f, 1.201f);
        }
    }

    [Fact]
    public void BrokenState_ShowsTheBrokenModel_AndWithoutOneTheHealthyStays()
    {
        var s = TestHost.Build();
        // The Broken state alone, with battery left, swaps the models after a frame.
        s.SetState(ItemMelee.State.Broken);
        s.Frame();
        Assert.False(s.Mace.healthyModel.activeInHierarchy);
        Assert.True(s.Mace.brokenModel.activeInHierarchy);

        s = TestHost.Build();
        // With no broken model set, an empty battery leaves the healthy model showing.
        s.Mace.brokenModel = null!;
        s.Battery.batteryLife = 0f;
        s.Frame();
        Assert.True(s.Mace.healthyModel.activeInHierarchy);
    }

    [Fact]
    public void HeightLine_IsWrittenWithDebugHeightLogging_OnlyWhileDetailedLoggingIsOff()
    {
        var s = TestHost.Build();
        // With height logging on and detailed logging off, the hit writes exactly one height line
        // carrying damage=288.
        s.Mace.settings.debugHeightLogging = true;
        int mark = TestHost.Lines.Count;
        s.Smash(5f);
        Assert.Single(TestHost.LinesSince(mark), l => l.Contains("[Mace] 高度结算") && l.Contains("damage=288"));

        s.SetState(ItemMelee.State.Idle);
        s.Frame(1f);
        mark = TestHost.Lines.Count;
        // With detailed logging on, a fresh swing after the grace writes no height line.
        TestHost.With("Debug", "DetailedHitLogging", false, true, () =>
        {
            s.SetState(ItemMelee.State.Swinging);
            s.HitLoss(s.Enemies[0]);
        });
        Assert.DoesNotContain(TestHost.LinesSince(mark), l => l.Contains("高度结算"));
    }
}

/// <summary>Height reports and who may compute damage in a room.</summary>
public class MultiplayerRules
{
    [Fact]
    public void ARemoteHeight_IsRefusedFromAPlayerNotHoldingTheMace_AndExpires()
    {
        var s = TestHost.ReportedFrom(5f);
        // Clearing the grabbers before delivery makes the report come from a player not holding
        // the mace, so it is refused and the swing gets the base 100.
        s.Grab.playerGrabbing.Clear();
        PhotonNetwork.DeliverWaiting();
        s.SetState(ItemMelee.State.Swinging);
        Assert.Equal(100, s.HitLoss(s.Enemies[0]));

        s = TestHost.ReportedFrom(5f);
        PhotonNetwork.DeliverWaiting();
        // A report that is delivered but then left for 0.4 s has expired by the time of the swing.
        s.Frame(0.4f);
        s.SetState(ItemMelee.State.Swinging);
        Assert.Equal(100, s.HitLoss(s.Enemies[0]));
    }

    [Fact]
    public void HeightReports_AreNeverCloserThanFiftyMilliseconds()
    {
        var s = TestHost.Build();
        // With the interval set to 0, the 20 ms frames still don't each send a report: one waits
        // after two frames, and a second only after the third.
        s.Mace.settings.heightReportInterval = 0f;
        PhotonNetwork.InRoom = true;
        PhotonNetwork.LocalPlayer = new Player(2);
        s.Lift(5f);
        s.Frame(0.02f);
        s.Frame(0.02f);
        Assert.Equal(1, PhotonNetwork.WaitingRpcCount);
        s.Frame(0.02f);
        Assert.Equal(2, PhotonNetwork.WaitingRpcCount);
    }

    [Fact]
    public void AClient_ComputesNoDamage_AndRunsNoEffectTheMasterDidNotSend()
    {
        var s = TestHost.Build();
        PhotonNetwork.InRoom = true;
        PhotonNetwork.LocalPlayer = new Player(2);
        // As a client in a room, the hit keeps the game's 25 even after a 10 m drop.
        Assert.Equal(25, s.Smash(10f));
        // A HitSoundRPC that the master didn't send plays no sound here.
        s.MaceObject.GetComponent<PhotonView>().RPC("HitSoundRPC", RpcTarget.All, Vector3.zero, 550, false);
        Assert.Equal(0, s.Mace.critSound.playCount);
    }
}
