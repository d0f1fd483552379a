using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Mace.Example;
using Photon.Pun;
using Photon.Realtime;
using Xunit;

// The stand-ins hold one scene, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mace.Tests;

/// <summary>
/// Starts the plug-in once for the run, keeps every log line, and notes the stun type each hurt
/// runs with (a last-priority prefix, so it sees what Mace's prefix set).
/// </summary>
internal static class TestHost
{
    public static readonly List<string> Lines = new();
    public static EnemyType SeenStunType;

    static TestHost()
    {
        ManualLogSource.LineWritten += Lines.Add;
        MaceScene.StartPlugin();
        new Harmony("mace.tests").Patch(AccessTools.Method(typeof(HurtCollider), nameof(HurtCollider.EnemyHurt)),
            prefix: new HarmonyMethod(typeof(TestHost), nameof(SeeStunType)) { priority = Priority.Last });
    }

    private static void SeeStunType(HurtCollider __instance) => SeenStunType = __instance.enemyStunType;

    public static MaceScene Build(params Type[] leaveOut) => MaceScene.Build(leaveOut);

    public static IEnumerable<string> LinesSince(int mark) => Lines.Skip(mark);

    /// <summary>Lifts the player, swings and hurts the enemy; returns the health it lost.</summary>
    public static int Smash(this MaceScene s, float height, Enemy? enemy = null)
    {
        enemy ??= s.Enemies[0];
        s.Lift(height);
        s.SetState(ItemMelee.State.Swinging);
        return s.HitLoss(enemy);
    }

    public static int HitLoss(this MaceScene s, Enemy enemy)
    {
        int before = enemy.Health.healthCurrent;
        s.Hit(enemy);
        return before - enemy.Health.healthCurrent;
    }

    /// <summary>
    /// A client (actor 2) holding the mace is lifted, so its height report waits for the master;
    /// then the same scene is seen from the master, where the avatar is the client's.
    /// </summary>
    public static MaceScene ReportedFrom(float height)
    {
        var s = Build();
        var master = PhotonNetwork.MasterClient;
        PhotonNetwork.InRoom = true;
        PhotonNetwork.LocalPlayer = s.Avatar.photonView.Owner = new Player(2);
        s.Lift(height);
        PhotonNetwork.LocalPlayer = master;
        s.Avatar.isLocal = false;
        s.Grab.grabbedLocal = false;
        return s;
    }

    /// <summary>Sets a plug-in config entry for the length of one action.</summary>
    public static void With<T>(string section, string key, T defaultValue, T value, Action action)
    {
        var entry = MaceScene.Setting(section, key, defaultValue);
        var old = entry.Value;
        entry.Value = value;
        try
        {
            action();
        }
        finally
        {
            entry.Value = old;
        }
    }
}
