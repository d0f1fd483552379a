// Plays the game's part for Mace, which BepInEx and the game would play: starts the plug-in as
// BepInEx does and builds the scene as the game and the mace's prefab would. The example and the
// tests both use it.
using System;
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Mace.Example;

public sealed class MaceScene
{
    private static Plugin? _plugin;

    public PlayerController Player = null!;
    public PlayerCollisionController Collision = null!;
    public PlayerAvatar Avatar = null!;
    public GameObject MaceObject = null!;
    public MaceBehaviour Mace = null!;
    public ItemMelee Melee = null!;
    public ItemBattery Battery = null!;
    public PhysGrabObject Grab = null!;
    public HurtCollider Hurt = null!;
    public Enemy[] Enemies = null!;

    /// <summary>Starts the plug-in once per process, as BepInEx does: a GameObject gets the Plugin component.</summary>
    public static Plugin StartPlugin() => _plugin ??= new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    /// <summary>The plug-in's config entry, as a player would set it in its config.</summary>
    public static ConfigEntry<T> Setting<T>(string section, string key, T defaultValue) =>
        StartPlugin().Config.Bind(section, key, defaultValue, "");

    /// <summary>A fresh single-player scene; the mace is built without the parts in leaveOut.</summary>
    public static MaceScene Build(params Type[] leaveOut)
    {
        StartPlugin();
        StubScene.Clear();
        // RPCs still waiting for the last scene's objects find them gone.
        PhotonNetwork.DeliverWaiting();
        PhotonNetwork.InRoom = false;
        PhotonNetwork.LocalPlayer = PhotonNetwork.MasterClient = new Player(1);
        SemiFunc.InMenuLevel = false;

        var s = new MaceScene();
        var floor = new GameObject("Floor").AddComponent<BoxCollider>();
        floor.size = new Vector3(100f, 1f, 100f);
        floor.center = new Vector3(0f, -0.5f, 0f);

        var player = new GameObject("Player") { layer = LayerMask.NameToLayer("Player") };
        s.Collision = player.AddComponent<PlayerCollisionController>();
        s.Collision.Grounded = true;
        var grounded = player.AddComponent<PlayerCollisionGrounded>();
        grounded.LayerMask = LayerMask.GetMask("Default", "Enemy");
        player.AddComponent<SphereCollider>().radius = 0.3f;
        s.Avatar = player.AddComponent<PlayerAvatar>();
        s.Avatar.isLocal = true;
        s.Avatar.photonView = player.AddComponent<PhotonView>();
        s.Avatar.photonView.Owner = PhotonNetwork.LocalPlayer;
        var grabber = player.AddComponent<PhysGrabber>();
        grabber.playerAvatar = s.Avatar;
        s.Player = player.AddComponent<PlayerController>();
        s.Player.CollisionController = s.Collision;
        s.Player.CollisionGrounded = grounded;
        s.Player.playerAvatarScript = s.Avatar;
        s.Player.rb = player.AddComponent<Rigidbody>();

        // The mace's prefab: its fields are set while it is inactive, then it is activated.
        s.MaceObject = new GameObject("Item Mace") { layer = LayerMask.NameToLayer("PhysGrabObject") };
        s.MaceObject.SetActive(false);
        T Part<T>(GameObject go) where T : Component, new() => leaveOut.Contains(typeof(T)) ? null! : go.AddComponent<T>();
        s.Melee = Part<ItemMelee>(s.MaceObject);
        s.Battery = Part<ItemBattery>(s.MaceObject);
        if (s.Battery != null) s.Battery.batteryBars = 10;
        s.Grab = Part<PhysGrabObject>(s.MaceObject);
        if (s.Grab != null)
        {
            s.Grab.grabbedLocal = true;
            s.Grab.playerGrabbing.Add(grabber);
        }
        var view = Part<PhotonView>(s.MaceObject);
        if (view != null) view.Owner = PhotonNetwork.LocalPlayer;
        s.Mace = s.MaceObject.AddComponent<MaceBehaviour>();
        s.Mace.settings = leaveOut.Contains(typeof(MaceSettings)) ? null! : ScriptableObject.CreateInstance<MaceSettings>();
        s.Mace.critSound = PlaceholderSound();
        s.Mace.airHitSound = PlaceholderSound();
        s.Mace.smashGroundSound = PlaceholderSound();
        s.Mace.smashGroundHeavySound = PlaceholderSound();
        s.Mace.hitParticleMaterials = new[] { new Material { name = "Placeholder Particle" } };
        s.Hurt = Part<HurtCollider>(Child(s.MaceObject, "Hurt Collider"));
        if (s.Hurt != null)
        {
            s.Hurt.playerCausingHurt = s.Avatar;
            s.Hurt.enemyDamage = 25;
        }
        Child(s.MaceObject, "Mace Healthy");
        Child(s.MaceObject, "Mace Broken");
        s.MaceObject.SetActive(true);

        var director = new GameObject("Enemy Director").AddComponent<EnemyDirector>();
        s.Enemies = new[] { BuildEnemy("Enemy A", new Vector3(2f, 0f, 0f)), BuildEnemy("Enemy B", new Vector3(5f, 0f, 0f)) };
        foreach (var enemy in s.Enemies) director.enemiesSpawned.Add(enemy.GetComponent<EnemyParent>());

        s.Frame();
        return s;
    }

    /// <summary>An enemy standing on the floor at the given point, with health, stun and a body.</summary>
    public static Enemy BuildEnemy(string name, Vector3 at)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("Enemy") };
        go.transform.position = at;
        var body = go.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 1f, 0f);
        body.size = new Vector3(1f, 2f, 1f);
        var enemy = go.AddComponent<Enemy>();
        enemy.HasHealth = true;
        enemy.Health = go.AddComponent<EnemyHealth>();
        enemy.Health.healthCurrent = 5000;
        enemy.HasStateStunned = true;
        enemy.StateStunned = go.AddComponent<EnemyStateStunned>();
        enemy.HasRigidbody = true;
        enemy.Rigidbody = go.AddComponent<EnemyRigidbody>();
        enemy.CenterTransform = Child(go, name + " Center").transform;
        enemy.CenterTransform.position = at + Vector3.up;
        go.AddComponent<EnemyParent>().Enemy = enemy;
        return enemy;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }

    private static Sound PlaceholderSound() => new Sound { Sounds = new[] { new AudioClip { name = "Placeholder Clip" } } };

    public void Frame(float seconds = 0.02f) => StubScene.Step(seconds);

    /// <summary>The player is lifted to this height over the floor, off the ground, for one frame.</summary>
    public void Lift(float height)
    {
        Collision.Grounded = false;
        Collision.transform.position = new Vector3(0f, height, 0f);
        Frame();
    }

    public void Land()
    {
        Collision.transform.position = Vector3.zero;
        Collision.Grounded = true;
        Frame();
    }

    public void SetState(ItemMelee.State state) => Melee.SetState(state);

    public bool Hit(Enemy enemy) => Hurt.EnemyHurt(enemy);
}
