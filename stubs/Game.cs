// Stand-in for the co-op game that loads Mace: only the classes and members Mace calls, each
// doing the game's part plainly (a hurt takes health, stuns and pushes; a battery loses bars).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    /// <summary>Set by the host while the menu level is loaded.</summary>
    public static bool InMenuLevel { get; set; }

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClient() => PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || IsMasterClient();
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.Sender == PhotonNetwork.MasterClient;
    public static bool MenuLevel() => InMenuLevel;
}

public enum EnemyType { Level1, Level2, Level3, Level4 }

public class HurtCollider : MonoBehaviour
{
    public PlayerAvatar playerCausingHurt;
    public int enemyDamage;
    public bool enemyStun;
    public float enemyStunTime;
    public EnemyType enemyStunType;
    public float enemyHitForce;
    public float enemyHitTorque;

    /// <summary>The enemy loses enemyDamage less its resistance share, is stunned when enemyStun, and is pushed away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EnemyHurt(Enemy _enemy)
    {
        if (_enemy == null || !_enemy.HasHealth) return false;
        var health = _enemy.Health;
        var loss = (int)Math.Round(enemyDamage * (1f - health.damageResistance));
        health.healthCurrent = Math.Max(0, health.healthCurrent - loss);
        if (enemyStun && _enemy.HasStateStunned) _enemy.StateStunned.Set(enemyStunTime);
        if (_enemy.HasRigidbody)
        {
            var away = _enemy.transform.position - transform.position;
            away.y = 0f;
            var dir = away.normalized;
            _enemy.Rigidbody.FreezeForces(dir * enemyHitForce, Vector3.Cross(Vector3.up, dir) * enemyHitTorque);
        }
        return true;
    }
}

public class Enemy : MonoBehaviour
{
    public bool HasHealth;
    public EnemyHealth Health;
    public bool HasStateStunned;
    public EnemyStateStunned StateStunned;
    public bool HasRigidbody;
    public EnemyRigidbody Rigidbody;
    public Transform CenterTransform;
}

public class EnemyHealth : MonoBehaviour
{
    public int healthCurrent = 100;
    public float damageResistance;
}

public class EnemyStateStunned : MonoBehaviour
{
    /// <summary>Seconds of stun left; it wears off as frames pass.</summary>
    public float stunTimer;

    public void Set(float time) => stunTimer = time;

    private void Update() => stunTimer = Mathf.Max(0f, stunTimer - Time.deltaTime);
}

public class EnemyRigidbody : MonoBehaviour
{
    /// <summary>The last push given, with its torque.</summary>
    public Vector3 frozenForce;
    public Vector3 frozenTorque;

    public void FreezeForces(Vector3 force, Vector3 torque)
    {
        frozenForce = force;
        frozenTorque = torque;
    }
}

public class EnemyParent : MonoBehaviour
{
    public Enemy Enemy;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    private void Awake() => instance = this;
}

public class ItemMelee : MonoBehaviour
{
    public enum State { Idle, Swinging, Broken, UnBreaking }

    public float durabilityDrain = 1f;
    public float durabilityDrainOnEnemiesAndPVP;
    public Sound soundHit = new Sound();
    public State currentState;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(State state) => currentState = state;
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public int batteryBars = 6;

    public int batteryLifeInt => (int)batteryLife;

    /// <summary>Each bar is 100 / batteryBars of life; life never drops below 0.</summary>
    public void RemoveFullBar(int bars) => batteryLife = Mathf.Max(0f, batteryLife - bars * 100f / batteryBars);
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbedLocal;
    public bool isEnemy;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public class PlayerAvatar : MonoBehaviour
{
    public bool isLocal;
    public PhotonView photonView;
    public bool fallDamageResetState;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerCollisionController CollisionController;
    public PlayerCollisionGrounded CollisionGrounded;
    public PlayerAvatar playerAvatarScript;
    public float featherTimer;
    public float antiGravityTimer;
    public Rigidbody rb;

    private void Awake() => instance = this;
}

public class PlayerCollisionController : MonoBehaviour
{
    public bool Grounded;
    public float fallDistance;
}

public class PlayerCollisionGrounded : MonoBehaviour
{
    public int LayerMask;
}

/// <summary>A set of clips the game plays at a place; this one counts its plays.</summary>
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public int playCount;
    public Vector3 lastPosition;

    public void Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        playCount++;
        lastPosition = position;
    }
}
