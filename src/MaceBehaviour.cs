/*
 * Turns the holder's fall height into melee damage for the mace item, then charges battery, plays
 * sounds and spawns particles when the hit lands. On the holding client, Update tracks the fall
 * each frame as the highest airborne point minus the raycast ground below. A non-master
 * multiplayer client also sends that height to the master by RPC at a throttled rate, and the
 * master keeps the latest report per actor. ItemMelee state changes arrive through
 * OnMeleeStateApplied and open, continue or close swing sessions. On the master, GetDamage
 * computes and locks one damage value per swing, and OnEnemyHurt uses the locked result to play at
 * most one hit sound, take at most one battery cost and apply at most one shockwave per swing.
 * Visual effects reach every client through RPCs whose handlers check SemiFunc.MasterOnlyRPC, and
 * static dictionaries let code holding only a HurtCollider or ItemMelee find the owning behaviour.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Mace
{
    public class MaceBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Reused buffer for OverlapSphereNonAlloc in IsStandingOnEnemy, so each check sees at most
        /// 32 overlapping colliders.
        /// </summary>
        private readonly Collider[] _groundOverlaps = new Collider[32];
        /// <summary>
        /// Reused raycast buffer passed to TryFindGround, so each ground ray examines at most 32
        /// hits.
        /// </summary>
        private readonly RaycastHit[] _groundHits = new RaycastHit[32];
        /// <summary>
        /// Starts at NoFallTime, so grace-window checks start out expired.
        /// </summary>
        private float _lastTotalDropTime = NoFallTime;
        /// <summary>
        /// Time of the last exit from Swinging. Together with _hasSwingExited it gives the idle gap
        /// that EnterSwinging compares against the continuation grace. ForceEndSwingSession puts it
        /// back to NoFallTime.
        /// </summary>
        private float _lastSwingExitTime = NoFallTime;
        // 最近一次挥击会话开始前的空闲时长（秒）；没有上一次会话时为 NaN。
        private float _swingIdleGap = float.NaN;

        /// <summary>
        /// Master-side cache of the latest height each remote holder reported, keyed by Photon
        /// actor number. Each accepted report replaces the entry. GetRemoteHeight drops an entry
        /// when it reads it as stale, and OnDestroy clears them all.
        /// </summary>
        private readonly Dictionary<int, RemoteHeight> _remoteHeights = new Dictionary<int, RemoteHeight>(4);
        /// <summary>
        /// Scratch list that ApplyShockwave fills with the positions of stunned enemies.
        /// BroadcastStunParticles empties it on every path.
        /// </summary>
        private readonly List<Vector3> _stunParticlePositions = new List<Vector3>(8);

        /// <summary>
        /// Damage at or above this value plays the heavy smash sound in place of the normal smash
        /// sound. For example, 250 plays the heavy sound, while 249 plays the normal one only if
        /// MaceBalance.IsSpecial accepts it.
        /// </summary>
        internal const int HeavySmashThreshold = 250;

        /// <summary>
        /// One material is picked at random for each spawn, and null entries are skipped. The
        /// shockwave and stun effects use this array as their fallback when their own arrays hold
        /// no non-null material.
        /// </summary>
        public Material[] hitParticleMaterials = new Material[0];
        public Material[] shockwaveParticleMaterials = new Material[0];
        public Material[] stunParticleMaterials = new Material[0];
        [Tooltip("命中粒子粒径下限（米）。非法值回退默认，下限大于上限时自动交换。")]
        public float hitParticleMinSize = 0.18f;
        [Tooltip("命中粒子粒径上限（米）。")]
        public float hitParticleMaxSize = 0.3f;
        [Tooltip("冲击波粒子粒径下限（米）。非法值回退默认，下限大于上限时自动交换。")]
        public float shockwaveParticleMinSize = 0.12f;
        [Tooltip("冲击波粒子粒径上限（米）。")]
        public float shockwaveParticleMaxSize = 0.24f;
        [Tooltip("眩晕粒子粒径下限（米）。非法值回退默认，下限大于上限时自动交换。")]
        public float stunParticleMinSize = 0.12f;
        [Tooltip("眩晕粒子粒径上限（米）。")]
        public float stunParticleMaxSize = 0.2f;
        /// <summary>
        /// Particles per enemy hit. A value of zero or less skips hit particles; it is checked on
        /// the master before broadcasting and again on every receiver.
        /// </summary>
        public int hitParticleCount = 20;
        [Tooltip("冲击波粒子数量（颗）；<=0 跳过冲击波效果。密度越高越有冲击力，可按需调高。")]
        public int shockwaveParticleCount = 128;
        [Tooltip("冲击波内径（米）：环形粒子分布的内边界，相对特效中心。")]
        public float shockwaveParticleInnerRadius = 4f;
        [Tooltip("冲击波外径（米）：环形粒子分布的外边界，相对特效中心。")]
        public float shockwaveParticleOuterRadius = 8f;
        [Tooltip("冲击波高度上限（米）：粒子相对特效中心的垂直位置最大值。")]
        public float shockwaveParticleMaxHeight = 1.2f;
        [Tooltip("冲击波高度下限（米）：粒子相对特效中心的垂直位置最小值。")]
        public float shockwaveParticleMinHeight = 0f;
        /// <summary>
        /// Particles spawned at each stunned enemy. A value of zero or less skips stun particles
        /// entirely.
        /// </summary>
        public int stunParticleCount = 10;
        /// <summary>
        /// Base destroy delay used by GetParticleDestroyDelay. Values that are non-finite or below
        /// 0.1 count as 0.1.
        /// </summary>
        public float particleLifetime = 3f;

        public MaceSettings Settings => settings;

        /// <summary>
        /// Base damage as resolved by Plugin from the settings. The air-hit test, the shockwave
        /// test and sound selection all compare damage against this value.
        /// </summary>
        internal int EffectiveBaseDamage => Plugin.ResolveBaseDamage(settings);

        public MaceSettings settings;
        public Sound critSound;
        // 飞行命中音效。
        public Sound airHitSound;
        public Sound smashGroundSound;
        public Sound smashGroundHeavySound;
        public GameObject healthyModel;
        public GameObject brokenModel;
        /// <summary>
        /// Copy of GroundLayerMask taken once in Awake, so the per-frame ground raycasts don't
        /// rebuild the mask from layer names.
        /// </summary>
        private int _groundLayerMask;
        /// <summary>
        /// Layers that the ground raycast treats as floor. The mask is rebuilt from the layer names
        /// on every access.
        /// </summary>
        internal static int GroundLayerMask => LayerMask.GetMask("Default", "NavmeshOnly", "PlayerOnlyCollision");

        private ItemMelee _itemMelee;
        private ItemBattery _itemBattery;
        private PhysGrabObject _physGrabObject;
        private PhotonView _photonView;
        private HurtCollider[] _hurtColliders;
        /// <summary>
        /// While this is false, the next UpdateBrokenModel call applies the model state even if the
        /// broken flag has not changed, so the first frame always sets the models.
        /// </summary>
        private bool _modelStateInitialized;
        private bool _modelStateBroken;
        private bool _hitVisualDiagnosed;
        private bool _missingParticleMaterialWarned;
        private bool _missingBrokenModelWarned;
        private bool _modelFallbackWarned;
        /// <summary>
        /// Set only by Fail. Once it is true, Update, GetDamage and OnEnemyHurt do nothing, and the
        /// TryGet fallback refuses this instance.
        /// </summary>
        private bool _disabled;
        /// <summary>
        /// True only after Awake passes every component check. The TryGet fallback lookup requires
        /// it.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Per-swing damage lock. The first GetDamage call after BeginSwing stores its inputs and
        /// result in these fields, and every later call in the same swing returns _lockedDamage
        /// unchanged.
        /// </summary>
        private bool _damageLocked;
        private int _lockedDamage;
        private float _lockedHeight;
        private float _lockedEffectiveHeight;
        private float _lockedTargetClearance;
        private bool _lockedIsAirHit;
        private bool _lockedClearanceValid;
        private PlayerAvatar _lockedAttacker;

        /// <summary>
        /// Once-per-swing flags for the hit sound, the battery cost and the shockwave in
        /// OnEnemyHurt. BeginSwing clears them; a session continued within the grace window keeps
        /// them.
        /// </summary>
        private bool _swingHitConsumed;
        private bool _swingCostConsumed;
        private bool _swingShockwaveDone;

        /// <summary>
        /// Local fall tracking. _airPeakY is the highest Y reached while airborne, and
        /// _currentTotalDrop is the drop from that peak to the ground below. _lastTotalDrop is the
        /// drop recorded at the last accepted landing, and _swingDrop is the height carried into
        /// the current swing.
        /// </summary>
        private bool _airborne;
        private float _airPeakY;
        private float _currentTotalDrop;
        private float _lastTotalDrop;
        private float _swingDrop;
        /// <summary>
        /// Swing session state. _swingSeq rises by one for each new session. _swingContinued marks
        /// a session resumed within the continuation grace, which keeps the previous damage lock.
        /// </summary>
        private bool _swingSessionActive;
        private bool _hasSwingExited;
        private int _swingSeq;
        private bool _swingContinued;
        /// <summary>
        /// Earliest Time.time at which ReportHeightToMaster may send again.
        /// </summary>
        private float _nextHeightReportTime;
        /// <summary>
        /// Static lookups shared by all instances. Awake fills them only after its checks pass,
        /// OnDestroy removes this instance's entries, and TryGet drops destroyed entries and adds
        /// missing ones.
        /// </summary>
        private static readonly Dictionary<HurtCollider, MaceBehaviour> ByHurtCollider = new Dictionary<HurtCollider, MaceBehaviour>(8);
        private static readonly Dictionary<ItemMelee, MaceBehaviour> ByItemMelee = new Dictionary<ItemMelee, MaceBehaviour>(8);

        /// <summary>
        /// Checks the required components in a fixed order and disables the behaviour through Fail
        /// at the first one that is missing. Model lookup, registration in the static maps and
        /// _initialized all happen only after every check passes.
        /// </summary>
        private void Awake()
        {
            _groundLayerMask = GroundLayerMask;
            _itemMelee = GetComponent<ItemMelee>();
            _itemBattery = GetComponent<ItemBattery>();
            _physGrabObject = GetComponent<PhysGrabObject>();
            _photonView = GetComponent<PhotonView>();
            _hurtColliders = GetComponentsInChildren<HurtCollider>(true);

            if (settings == null)
            {
                Fail("缺少 MaceSettings 资产引用：请在 Unity 中 Create > Mace > Mace Settings 创建资产、填好数值后拖到 MaceBehaviour 的 Settings 字段（旧 prefab 内嵌 settings 已不再使用）。");
                return;
            }
            if (_itemMelee == null)
            {
                Fail("缺少 ItemMelee 组件（应挂在 Item Mace 根节点）。");
                return;
            }
            if (_physGrabObject == null)
            {
                Fail("缺少 PhysGrabObject 组件（应挂在 Item Mace 根节点）。");
                return;
            }
            if (_photonView == null)
            {
                Fail("缺少 PhotonView 组件（应挂在 Item Mace 根节点）。");
                return;
            }
            if (_hurtColliders == null || _hurtColliders.Length == 0)
            {
                Fail("找不到任何 HurtCollider（子物体），Mace 无法命中。");
                return;
            }
            // Several HurtColliders only cause a warning; each non-null one is registered below to
            // this instance.
            if (_hurtColliders.Length > 1)
            {
                Plugin.Log?.LogWarning("[Mace] 发现 " + _hurtColliders.Length + " 个 HurtCollider；约定只应有 1 个，全部注册但请检查 prefab。");
            }
            if (_itemBattery == null)
            {
                Fail("缺少 ItemBattery 组件（Mace 的扣电依赖 RemoveFullBar）。");
                return;
            }

            // Runs only after all checks pass, so a failed Awake leaves the model fields
            // unresolved.
            ResolveModelReferencesByName();

            // Indexer assignment overwrites any existing entry for the same key, so the most
            // recent successful Awake owns it.
            ByItemMelee[_itemMelee] = this;
            for (int i = 0; i < _hurtColliders.Length; i++)
            {
                HurtCollider collider = _hurtColliders[i];
                if (collider != null)
                {
                    ByHurtCollider[collider] = this;
                }
            }
            _initialized = true;
        }

        /// <summary>
        /// Runs only when Awake succeeded. It sets ItemMelee.durabilityDrain to zero. The enemy/PVP
        /// drain value and the hit sound array are only reported in the log; neither is changed
        /// here.
        /// </summary>
        private void Start()
        {
            if (_disabled || settings == null || _itemMelee == null)
            {
                return;
            }

            _itemMelee.durabilityDrain = 0f;
            if (_itemMelee.durabilityDrainOnEnemiesAndPVP > 0f)
            {
                Plugin.Log?.LogWarning("[Mace] ItemMelee.durabilityDrainOnEnemiesAndPVP = " + _itemMelee.durabilityDrainOnEnemiesAndPVP + "；原版 EnemyOrPVPSwingHitRPC 仍会按此扣电，请确认与 RemoveFullBar 的口径一致。");
            }

            Sound soundHit = _itemMelee.soundHit;
            if (soundHit == null || soundHit.Sounds == null)
            {
                Plugin.Log?.LogError("[Mace] ItemMelee.soundHit 及其 Sounds 数组不能为 null；不使用原版命中音时请设为空数组。");
            }
        }

        /// <summary>
        /// Order matters: fall sampling runs first, so the height reported to the master and any
        /// GetLocalHeight call this frame see this frame's values.
        /// </summary>
        private void Update()
        {
            if (_disabled || settings == null)
            {
                return;
            }

            SampleLocalFall();
            EnforceSwingSessionState();

            if (ShouldReportHeight())
            {
                ReportHeightToMaster();
            }

            UpdateBrokenModel();
        }

        /// <summary>
        /// Removes a map entry only while it still points at this instance, so another mace
        /// registered under the same key is not unregistered.
        /// </summary>
        private void OnDestroy()
        {
            ForceEndSwingSession();
            if (_itemMelee != null && ByItemMelee.TryGetValue(_itemMelee, out MaceBehaviour itemOwner) && itemOwner == this)
            {
                ByItemMelee.Remove(_itemMelee);
            }
            if (_hurtColliders != null)
            {
                for (int i = 0; i < _hurtColliders.Length; i++)
                {
                    HurtCollider collider = _hurtColliders[i];
                    if (collider != null && ByHurtCollider.TryGetValue(collider, out MaceBehaviour hcOwner) && hcOwner == this)
                    {
                        ByHurtCollider.Remove(collider);
                    }
                }
            }

            _remoteHeights.Clear();
        }

        /// <summary>
        /// A cached entry is returned only while its Unity object is alive; a destroyed one is
        /// removed before falling back to a fresh lookup.
        /// </summary>
        public static bool TryGet(HurtCollider hurtCollider, out MaceBehaviour behaviour)
        {
            behaviour = null;
            if (hurtCollider == null)
            {
                return false;
            }
            // 查询即校验：字典命中的目标若已销毁则即时剔除
            if (ByHurtCollider.TryGetValue(hurtCollider, out MaceBehaviour cached))
            {
                if (cached != null)
                {
                    behaviour = cached;
                    return true;
                }
                ByHurtCollider.Remove(hurtCollider);
            }
            // Fallback when the collider is not in the map: search up the hierarchy and cache the
            // result only for an instance that passed Awake and was not disabled.
            MaceBehaviour found = hurtCollider.GetComponentInParent<MaceBehaviour>();
            if (found != null && found._initialized && !found._disabled)
            {
                ByHurtCollider[hurtCollider] = found;
                behaviour = found;
                return true;
            }
            return false;
        }

        public static bool TryGet(ItemMelee itemMelee, out MaceBehaviour behaviour)
        {
            behaviour = null;
            if (itemMelee == null)
            {
                return false;
            }
            // 查询即校验：字典命中的目标若已销毁则即时剔除
            if (ByItemMelee.TryGetValue(itemMelee, out MaceBehaviour cached))
            {
                if (cached != null)
                {
                    behaviour = cached;
                    return true;
                }
                ByItemMelee.Remove(itemMelee);
            }
            // Unlike the HurtCollider overload, the fallback looks only on the ItemMelee's own
            // GameObject, not its parents.
            MaceBehaviour found = itemMelee.GetComponent<MaceBehaviour>();
            if (found != null && found._initialized && !found._disabled)
            {
                ByItemMelee[itemMelee] = found;
                behaviour = found;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps melee state changes to session calls. Entering Swinging starts or continues a
        /// session. Broken and UnBreaking end it outright without recording an exit. Any other
        /// state reached from Swinging records an exit time, which opens the continuation window. A
        /// Swinging-to-Broken change therefore takes the forced-end path.
        /// </summary>
        internal void OnMeleeStateApplied(ItemMelee.State oldState, ItemMelee.State newState)
        {
            if (_disabled)
            {
                return;
            }
            if (newState == ItemMelee.State.Swinging)
            {
                EnterSwinging();
            }
            else if (newState == ItemMelee.State.Broken || newState == ItemMelee.State.UnBreaking)
            {
                ForceEndSwingSession();
            }
            else if (oldState == ItemMelee.State.Swinging)
            {
                LeaveSwinging();
            }
        }

        /// <summary>
        /// Starts a fresh session: clears the damage lock and the once-per-swing flags, bumps
        /// _swingSeq and records the idle gap, which is NaN when no exit was recorded. It is public
        /// and does not check _swingSessionActive, so a direct call during a session still resets
        /// the lock.
        /// </summary>
        public void BeginSwing()
        {
            if (_disabled || settings == null)
            {
                return;
            }

            _damageLocked = false;
            _lockedDamage = 0;
            _lockedHeight = 0f;
            _lockedEffectiveHeight = 0f;
            _lockedTargetClearance = 0f;
            _lockedIsAirHit = false;
            _lockedClearanceValid = false;
            _lockedAttacker = null;
            _swingHitConsumed = false;
            _swingCostConsumed = false;
            _swingShockwaveDone = false;
            _swingDrop = 0f;
            // Only the holding client knows its own fall. When the master runs this for a remote
            // holder, _swingDrop stays 0 and GetDamage takes the height from GetRemoteHeight
            // instead.
            if (_physGrabObject != null && _physGrabObject.grabbedLocal)
            {
                _swingDrop = GetLocalHeight();
            }
            _swingSeq++;
            _swingSessionActive = true;
            _swingContinued = false;
            _swingIdleGap = _hasSwingExited ? Time.time - _lastSwingExitTime : float.NaN;
            _hasSwingExited = false;
        }

        /// <summary>
        /// Re-entry while a session is active is ignored. If the last exit is within the grace
        /// window, the same session resumes with its lock and consumed flags intact, so a quick
        /// follow-up swing cannot recompute damage or pay again. Example with a grace of 0.3: exit
        /// at 10.0 and re-enter at 10.2 gives a gap of 0.2, which continues; re-entering at 10.4
        /// calls BeginSwing.
        /// </summary>
        private void EnterSwinging()
        {
            if (_swingSessionActive)
            {
                return;
            }

            float grace = ResolveSwingContinuationGrace();
            // Mathf.Max keeps the gap from going negative.
            float idleGap = _hasSwingExited ? Mathf.Max(0f, Time.time - _lastSwingExitTime) : float.NaN;
            if (_hasSwingExited && idleGap <= grace)
            {
                _swingSessionActive = true;
                _swingContinued = true;
                _swingIdleGap = idleGap;
                _hasSwingExited = false;
                return;
            }

            BeginSwing();
        }

        /// <summary>
        /// Only an active session records an exit; repeated exits leave the first exit time
        /// unchanged.
        /// </summary>
        private void LeaveSwinging()
        {
            if (!_swingSessionActive)
            {
                return;
            }

            _swingSessionActive = false;
            _lastSwingExitTime = Time.time;
            _hasSwingExited = true;
        }

        /// <summary>
        /// Clears the session and its exit record, so the next entry into Swinging cannot continue
        /// and must call BeginSwing. The locked damage values stay until then.
        /// </summary>
        private void ForceEndSwingSession()
        {
            _swingSessionActive = false;
            _hasSwingExited = false;
            _lastSwingExitTime = NoFallTime;
        }

        /// <summary>
        /// Per-frame backup to OnMeleeStateApplied: if the melee sits in Broken or UnBreaking while
        /// a session or a pending exit remains, the session is ended here.
        /// </summary>
        private void EnforceSwingSessionState()
        {
            if (_itemMelee == null)
            {
                return;
            }

            ItemMelee.State state = _itemMelee.currentState;
            if (state != ItemMelee.State.Broken && state != ItemMelee.State.UnBreaking)
            {
                return;
            }

            if (_swingSessionActive || _hasSwingExited)
            {
                ForceEndSwingSession();
            }
        }

        /// <summary>
        /// Sentinel far in the past. Time.time minus this is at least 9999 seconds, so any window
        /// measured from it compares as expired.
        /// </summary>
        private const float NoFallTime = -9999f;
        private const float DefaultSwingContinuationGrace = 0.3f;
        private const float DefaultAirHitClearanceThreshold = 0.5f;
        /// <summary>
        /// Floor for the report interval, which limits height reports to 20 per second per holder.
        /// </summary>
        private const float MinHeightReportInterval = 0.05f;
        /// <summary>
        /// Node names searched by ResolveModelReferencesByName when the model fields are not
        /// assigned.
        /// </summary>
        private const string HealthyModelName = "Mace Healthy";
        private const string BrokenModelName = "Mace Broken";

        /// <summary>
        /// A NaN or infinite setting gives 0.3, and a negative one gives 0. With 0, only an exit
        /// and re-entry in the same frame (gap 0) continue the session.
        /// </summary>
        private float ResolveSwingContinuationGrace()
        {
            if (settings == null)
            {
                return DefaultSwingContinuationGrace;
            }

            float value = settings.swingContinuationGrace;
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return DefaultSwingContinuationGrace;
            }
            return value < 0f ? 0f : value;
        }

        // 只读暴露挥击会话标识
        internal int SwingSeq => _swingSeq;
        internal bool SwingContinued => _swingContinued;
        // 对齐"最近一次会话"的空闲窗；意义请见 _swingIdleGap 注释
        internal float SwingIdleGap => _swingIdleGap;

        /// <summary>
        /// Overload without a target, so clearance is 0 and damage comes from the raw height alone.
        /// </summary>
        public int GetDamage(PlayerAvatar attacker)
        {
            return GetDamage(attacker, null);
        }

        /// <summary>
        /// Master-only; every other client gets 0. The height comes from GetLocalHeight when the
        /// attacker is local, otherwise from the last remote report. The target's clearance is
        /// subtracted, the result is clamped to zero or more and passed to
        /// MaceBalance.ComputeDamage. Until the next BeginSwing, later calls return the locked
        /// damage whatever attacker or target they pass.
        /// </summary>
        public int GetDamage(PlayerAvatar attacker, Enemy target)
        {
            if (_disabled || settings == null)
            {
                return 0;
            }

            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return 0;
            }

            if (_damageLocked)
            {
                return _lockedDamage;
            }

            // A non-finite or negative height counts as ground level.
            float rawHeight = attacker != null && attacker.isLocal ? GetLocalHeight() : GetRemoteHeight(attacker);
            if (!IsFinite(rawHeight) || rawHeight < 0f)
            {
                rawHeight = 0f;
            }

            float clearance = 0f;
            bool validClearance = false;
            // The clearance value is taken whenever TryGet succeeds, even when Result.Valid is
            // false; Valid is only recorded for logging and the Locked properties.
            if (target != null && MaceTargetClearance.TryGet(target, settings, _physGrabObject, out MaceTargetClearance.Result result))
            {
                clearance = result.Clearance;
                validClearance = result.Valid;
            }

            if (!IsFinite(clearance) || clearance < 0f)
            {
                clearance = 0f;
            }

            // Example: a raw height of 6.0 with a clearance of 1.5 gives an effective height of
            // 4.5; a clearance of 7.0 would give -1.0, which is clamped to 0.
            float effectiveHeight = rawHeight - clearance;
            if (!IsFinite(effectiveHeight) || effectiveHeight < 0f)
            {
                effectiveHeight = 0f;
            }

            int damage = MaceBalance.ComputeDamage(effectiveHeight, settings, EffectiveBaseDamage);
            if (damage < 0)
            {
                damage = 0;
            }

            // The air-hit test uses the target's clearance, not the effective height, and also
            // requires damage above base damage.
            bool isAirHit = ResolveIsAirHit(clearance, damage);
            // Skipped while detailed hit logging is on, because MaceHitDiagnostics then logs the
            // same locked values.
            if (settings.debugHeightLogging && !Plugin.DetailedHitLoggingEnabled)
            {
                string attackerName = attacker != null ? attacker.name : "<none>";
                string source = attacker != null && attacker.isLocal ? "local" : "remote";
                // Of the knee information only the second knee height is used here; the other
                // outputs are discarded.
                MaceBalance.TryComputeKneeInfo(settings, EffectiveBaseDamage,
                    out _, out _, out _, out _, out float secondKneeHeight, out _);
                string secondKnee = IsFinite(secondKneeHeight) ? secondKneeHeight.ToString("F2") : "N/A";
                string pastSecondKnee = IsFinite(secondKneeHeight) ? (effectiveHeight > secondKneeHeight).ToString() : "N/A";
                Plugin.Log?.LogInfo("[Mace] 高度结算 attacker=" + attackerName +
                    " source=" + source +
                    " rawHeight=" + rawHeight.ToString("F2") +
                    " clearance=" + clearance.ToString("F2") +
                    " clearanceValid=" + validClearance +
                    " effectiveHeight=" + effectiveHeight.ToString("F2") +
                    " isAirHit=" + isAirHit +
                    " damage=" + damage +
                    " secondKneeHeight=" + secondKnee +
                    " pastSecondKnee=" + pastSecondKnee);
            }

            // Writing the lock here makes every later GetDamage in this swing return early.
            // OnEnemyHurt and the Locked properties read these fields.
            _lockedHeight = rawHeight;
            _lockedEffectiveHeight = effectiveHeight;
            _lockedTargetClearance = clearance;
            _lockedClearanceValid = validClearance;
            _lockedIsAirHit = isAirHit;
            _lockedAttacker = attacker;
            _lockedDamage = damage;
            _damageLocked = true;
            return damage;
        }

        /// <summary>
        /// Example with a base damage of 100: damage 100 is never an air hit, even with a clearance
        /// of 3. Damage 150 with a clearance of 0.6 against the default threshold of 0.5 is an air
        /// hit.
        /// </summary>
        private bool ResolveIsAirHit(float clearance, int damage)
        {
            // 伤害不高于基础伤害时不算飞行命中
            if (damage <= EffectiveBaseDamage)
            {
                return false;
            }

            return clearance > ResolveAirHitClearanceThreshold();
        }

        /// <summary>
        /// A missing setting, a non-finite value or a value of zero or less all give the 0.5
        /// default.
        /// </summary>
        private float ResolveAirHitClearanceThreshold()
        {
            float value = settings != null ? settings.airHitClearanceThreshold : 0f;
            if (!IsFinite(value) || value <= 0f)
            {
                return DefaultAirHitClearanceThreshold;
            }

            return value;
        }

        public float LockedHeight => _lockedHeight;

        public float LockedEffectiveHeight => _lockedEffectiveHeight;

        public float LockedTargetClearance => _lockedTargetClearance;

        public bool LockedIsAirHit => _lockedIsAirHit;
        public bool LockedClearanceValid => _lockedClearanceValid;

        public PlayerAvatar LockedAttacker => _lockedAttacker;

        /// <summary>
        /// Master-side handler called for each hurt enemy. It reads the air-hit flag locked by
        /// GetDamage. Hit particles fire on every call; the hit sound, the battery cost and the
        /// shockwave fire at most once per swing.
        /// </summary>
        internal void OnEnemyHurt(Enemy enemy, int damage, MaceHitDiagnostics.HealthSnapshot healthBefore, MaceHitDiagnostics.HealthSnapshot healthAfter)
        {
            if (_disabled || settings == null || enemy == null)
            {
                return;
            }
            // 结算仅在 master 上进行
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            bool detailedLogging = Plugin.DetailedHitLoggingEnabled;
            bool heavyCost = Plugin.HeavyCostEnabled;

            // effectiveDamage 取受击前的生命值快照并夹到 [0, damage]；快照无效时回退到 damage。
            int effectiveDamage;
            bool overkill;
            // Examples with damage 120: health 80 gives effectiveDamage 80 with overkill; health
            // 200 gives 120 without overkill; health 0 gives 0 with overkill; health -5 gives 0
            // without overkill.
            if (healthBefore.Valid)
            {
                int rawBefore = healthBefore.HealthCurrent;
                overkill = rawBefore >= 0 && rawBefore < damage;
                effectiveDamage = rawBefore < 0 ? 0 : (rawBefore > damage ? damage : rawBefore);
            }
            else
            {
                effectiveDamage = damage;
                overkill = false;
            }

            bool costed = false;
            int costBars = 0;
            float batteryBefore = 0f;
            int batteryIntBefore = 0;
            if (detailedLogging)
            {
                batteryBefore = _itemBattery != null ? _itemBattery.batteryLife : 0f;
                batteryIntBefore = _itemBattery != null ? _itemBattery.batteryLifeInt : 0;
            }

            // The sound uses the full damage, not effectiveDamage, together with the locked
            // air-hit flag.
            if (!_swingHitConsumed)
            {
                _swingHitConsumed = true;
                PlayHitSound(damage, GetEnemyPoint(enemy), _lockedIsAirHit);
            }

            // A hit with zero effective damage leaves the cost flag unset, so a later hit in the
            // same swing can still pay. The flag is set even when costBars comes out as 0, which
            // ends charging for that swing.
            if (!_swingCostConsumed && effectiveDamage > 0)
            {
                // With heavy cost enabled, the bar count scales with effectiveDamage through
                // MaceBalance.CostBars; otherwise it is the flat normalCostBars setting.
                costBars = heavyCost ? MaceBalance.CostBars(effectiveDamage, settings) : settings.normalCostBars;
                if (costBars > 0 && _itemBattery != null)
                {
                    _itemBattery.RemoveFullBar(costBars);
                }
                _swingCostConsumed = true;
                costed = costBars > 0;
            }

            float batteryAfter = 0f;
            int batteryIntAfter = 0;
            if (detailedLogging)
            {
                batteryAfter = _itemBattery != null ? _itemBattery.batteryLife : 0f;
                batteryIntAfter = _itemBattery != null ? _itemBattery.batteryLifeInt : 0;
            }

            // Hit particles are sent for every hurt call, including repeat hits in one swing.
            BroadcastEnemyHitParticle(GetEnemyPoint(enemy));

            // The shockwave test uses the full damage, so an overkill hit still triggers it if
            // MaceBalance.IsSpecial accepts that damage.
            if (!_swingShockwaveDone && MaceBalance.IsSpecial(damage, settings, EffectiveBaseDamage))
            {
                _swingShockwaveDone = true;
                ApplyShockwave(enemy);
            }

            if (detailedLogging)
            {
                MaceHitDiagnostics.LogEnemyHit(this, enemy, damage, effectiveDamage, overkill, costed, costBars,
                    batteryBefore, batteryAfter, batteryIntBefore, batteryIntAfter, healthBefore, healthAfter,
                    _lockedHeight, _lockedTargetClearance, _lockedEffectiveHeight,
                    _lockedIsAirHit, _lockedClearanceValid);
            }
        }

        // 本地持有时每帧采样垂直落差：空中追踪最高点 airPeakY，用地面射线算整段总落差；
        // 射线找不到地面时回退到 fallDistance。落地时记下最近一次总落差，供落地宽限期内的挥击使用。
        private void SampleLocalFall()
        {
            if (_physGrabObject == null || !_physGrabObject.grabbedLocal)
            {
                return;
            }

            PlayerController localController = PlayerController.instance;
            if (localController == null || localController.CollisionController == null)
            {
                return;
            }

            PlayerCollisionController collision = localController.CollisionController;
            bool menuLevel = SemiFunc.MenuLevel();
            // Being in a menu level, under a fall-damage reset, or under feather or anti-gravity
            // effects clears all tracked drop, so height gained during these states does not
            // count.
            if (menuLevel || localController.playerAvatarScript && localController.playerAvatarScript.fallDamageResetState ||
                localController.featherTimer > 0f || localController.antiGravityTimer > 0f)
            {
                ResetLocalDrop();
                return;
            }

            float verticalVelocity = localController.rb != null ? localController.rb.linearVelocity.y : 0f;
            bool groundedRaw = collision.Grounded;
            // Standing on an enemy counts as airborne, so the drop keeps measuring down to real
            // ground instead of landing on the enemy.
            bool standingOnEnemy = groundedRaw && IsStandingOnEnemy(localController.CollisionGrounded);
            // Upward speed above 0.1 also counts as airborne even while grounded, so tracking
            // starts on the same frame as a jump.
            bool inAir = !groundedRaw || standingOnEnemy || verticalVelocity > 0.1f;
            float currentY = collision.transform.position.y;

            if (!inAir)
            {
                if (!_airborne)
                {
                    return;
                }

                // The final drop is measured at touchdown. If the ray finds no ground, the last
                // airborne value is kept.
                if (TryGetTotalDrop(collision, _airPeakY, out float finalTrack))
                {
                    _currentTotalDrop = finalTrack;
                }

                float nowLand = Time.time;
                // A landing is recorded only when the previous one is older than landingGrace or
                // this drop is at least as large. Example with a grace of 0.5: a 6.0 drop lands at
                // 10.0, and a 0.3 hop landing at 10.3 is ignored, while the same hop at 10.6
                // replaces it.
                bool landingValid = nowLand - _lastTotalDropTime > settings.landingGrace
                    || _currentTotalDrop >= _lastTotalDrop;
                if (landingValid)
                {
                    _lastTotalDrop = _currentTotalDrop;
                    _lastTotalDropTime = nowLand;
                }

                // A landing during a swing raises the swing's carried height to the landing drop
                // if that is larger.
                if (_itemMelee != null && _itemMelee.currentState == ItemMelee.State.Swinging)
                {
                    _swingDrop = Mathf.Max(_swingDrop, _lastTotalDrop);
                }

                _airborne = false;
                return;
            }

            // On takeoff the peak starts at the current Y; after that it only rises.
            if (!_airborne)
            {
                _airborne = true;
                _airPeakY = currentY;
                _currentTotalDrop = 0f;
            }
            else if (currentY > _airPeakY)
            {
                _airPeakY = currentY;
            }

            // Each airborne frame recomputes the drop from the peak to the ground below, and uses
            // fallDistance when no ground is found. Example: a peak at 12.0 over ground at 4.0
            // gives 8.0.
            _currentTotalDrop = TryGetTotalDrop(collision, _airPeakY, out float airTrack)
                ? airTrack
                : GetFallDistanceFallback(collision);
        }

        /// <summary>
        /// Picks the height for a hit from the local state. While tracked as airborne, it returns
        /// the current drop, or the larger of that and _swingDrop when swinging. While not grounded
        /// but untracked, it uses fallDistance the same way. While grounded and swinging, it uses
        /// the last landing drop if that landing is within landingGrace, else 0, combined with
        /// _swingDrop. Grounded and not swinging gives 0.
        /// </summary>
        private float GetLocalHeight()
        {
            bool swinging = _itemMelee != null && _itemMelee.currentState == ItemMelee.State.Swinging;
            if (_airborne)
            {
                if (!swinging)
                {
                    return _currentTotalDrop;
                }
                return Mathf.Max(_swingDrop, _currentTotalDrop);
            }

            PlayerController controller = PlayerController.instance;
            if (controller != null && controller.CollisionController != null && !controller.CollisionController.Grounded)
            {
                float fallback = GetFallDistanceFallback(controller.CollisionController);
                if (!swinging)
                {
                    return fallback;
                }
                return Mathf.Max(_swingDrop, fallback);
            }

            if (swinging)
            {
                // Example with landingGrace 0.5: a 6.0 drop landed at 10.0 still counts for a
                // swing at 10.3; at 10.7 only _swingDrop remains.
                float within = Time.time - _lastTotalDropTime <= settings.landingGrace ? _lastTotalDrop : 0f;
                return Mathf.Max(_swingDrop, within);
            }

            return 0f;
        }

        // 从"最高空中点"计算总落差：向下射线取地面高度 groundY，落差 = airPeakY - groundY。
        // 不依赖 fallDistance。
        private bool TryGetTotalDrop(PlayerCollisionController collision, float peakY, out float totalDrop)
        {
            totalDrop = 0f;
            float rayDistance = settings.groundRaycastDistance;
            if (!IsFinite(rayDistance) || rayDistance <= 0f)
            {
                return false;
            }

            Vector3 rayStart = collision.transform.position + Vector3.up * 0.1f;
            if (!TryFindGround(rayStart, rayDistance, _groundLayerMask, _physGrabObject, _groundHits, out float bestY))
            {
                return false;
            }

            totalDrop = Mathf.Max(0f, peakY - bestY);
            return IsFinite(totalDrop);
        }

        // Shared with MaceTargetClearance: the nearest ground below rayStart, as the mace's own
        // ground test sees it.
        internal static bool TryFindGround(Vector3 rayStart, float rayDistance, int layerMask, PhysGrabObject self, RaycastHit[] hits, out float groundY)
        {
            // Skips enemy colliders, the given PhysGrabObject's own colliders and any surface
            // whose normal has a dot with up below 0.35, which is steeper than about 69.5 degrees.
            // It keeps the nearest remaining hit. groundY is 0 when it returns false, so callers
            // must check the result before using it.
            int hitCount = Physics.RaycastNonAlloc(rayStart, Vector3.down, hits, rayDistance, layerMask, QueryTriggerInteraction.Ignore);
            float bestDistance = float.MaxValue;
            float bestY = 0f;
            bool hasBest = false;
            // 遍历全部命中，跳过敌人、本武器自身与过陡的表面，取最近的有效地面。
            for (int rayIndex = 0; rayIndex < hitCount; rayIndex++)
            {
                RaycastHit hit = hits[rayIndex];
                if (IsEnemyCollider(hit.collider))
                {
                    continue;
                }

                PhysGrabObject hitGrabbable = hit.collider.GetComponentInParent<PhysGrabObject>();
                if (hitGrabbable != null && hitGrabbable == self)
                {
                    continue;
                }

                if (Vector3.Dot(hit.normal, Vector3.up) < 0.35f)
                {
                    continue;
                }

                if (hit.distance < bestDistance)
                {
                    bestDistance = hit.distance;
                    bestY = hit.point.y;
                    hasBest = true;
                }
            }

            groundY = bestY;
            return hasBest;
        }

        // 复现 PlayerCollisionController.CheckGrounded 同形的"OverlapSphere 查敌人"判定。
        // 仅在 Grounded 为真时调用；就地遍历避免每次分配。
        private bool IsStandingOnEnemy(PlayerCollisionGrounded collisionGrounded)
        {
            if (collisionGrounded == null)
            {
                return false;
            }
            SphereCollider sphere = collisionGrounded.GetComponent<SphereCollider>();
            if (sphere == null)
            {
                return false;
            }
            int count = Physics.OverlapSphereNonAlloc(collisionGrounded.transform.position, sphere.radius, _groundOverlaps, collisionGrounded.LayerMask);
            for (int i = 0; i < count; i++)
            {
                if (IsEnemyCollider(_groundOverlaps[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A collider counts as an enemy when a parent PhysGrabObject is flagged isEnemy, or when
        /// it has an EnemyRigidbody or Enemy in its parents.
        /// </summary>
        private static bool IsEnemyCollider(Collider collider)
        {
            if (collider == null)
            {
                return false;
            }
            // 优先认 PhysGrabObject.isEnemy 标记，同时保留 EnemyRigidbody / Enemy 兜底
            PhysGrabObject grabObject = collider.GetComponentInParent<PhysGrabObject>();
            if (grabObject != null && grabObject.isEnemy)
            {
                return true;
            }
            return collider.GetComponentInParent<EnemyRigidbody>() != null || collider.GetComponentInParent<Enemy>() != null;
        }

        // fallDistance 兜底：取当前 fallDistance（非法或非正则为 0），供 TryGetTotalDrop 失败时使用
        private static float GetFallDistanceFallback(PlayerCollisionController collision)
        {
            float fallDistance = collision.fallDistance;
            return !IsFinite(fallDistance) || fallDistance <= 0f ? 0f : fallDistance;
        }

        /// <summary>
        /// Also clears _swingDrop, so a swing in progress loses the height it carried, and it
        /// resets the landing time so the grace window reads as expired.
        /// </summary>
        private void ResetLocalDrop()
        {
            _airborne = false;
            _airPeakY = 0f;
            _currentTotalDrop = 0f;
            _lastTotalDrop = 0f;
            _lastTotalDropTime = NoFallTime;
            _swingDrop = 0f;
        }

        /// <summary>
        /// Only non-master multiplayer clients that hold the mace send reports. The master reads
        /// its own height directly, and single-player never needs the RPC.
        /// </summary>
        private bool ShouldReportHeight()
        {
            if (!SemiFunc.IsMultiplayer() || SemiFunc.IsMasterClient())
            {
                return false;
            }
            if (_physGrabObject == null || !_physGrabObject.grabbedLocal)
            {
                return false;
            }
            if (_photonView == null)
            {
                return false;
            }
            return Time.time >= _nextHeightReportTime;
        }

        private void ReportHeightToMaster()
        {
            // Example: an interval of 0.02 or NaN becomes 0.05.
            float interval = settings.heightReportInterval;
            if (!IsFinite(interval) || interval < MinHeightReportInterval)
            {
                interval = MinHeightReportInterval;
            }
            _nextHeightReportTime = Time.time + interval;

            float height = GetLocalHeight();
            if (!IsFinite(height) || height < 0f)
            {
                height = 0f;
            }

            // The height is clamped to a finite value of zero or more before sending; the master
            // also rejects anything else.
            _photonView.RPC("ReportHeightRPC", RpcTarget.MasterClient, height);
        }

        [PunRPC]
        private void ReportHeightRPC(float height, PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            if (info.Sender == null)
            {
                return;
            }
            if (!IsFinite(height) || height < 0f)
            {
                return;
            }

            int actorNumber = info.Sender.ActorNumber;
            if (!IsGrabbedByActor(actorNumber))
            {
                return;
            }

            RemoteHeight entry;
            entry.Height = height;
            entry.Time = Time.time;
            _remoteHeights[actorNumber] = entry;
        }

        /// <summary>
        /// Scans the current grabbers and matches the Photon owner's actor number, skipping
        /// grabbers without an avatar, view or owner.
        /// </summary>
        private bool IsGrabbedByActor(int actorNumber)
        {
            if (_physGrabObject == null || _physGrabObject.playerGrabbing == null)
            {
                return false;
            }
            List<PhysGrabber> grabbers = _physGrabObject.playerGrabbing;
            for (int i = 0; i < grabbers.Count; i++)
            {
                PhysGrabber grabber = grabbers[i];
                if (grabber == null)
                {
                    continue;
                }
                PlayerAvatar avatar = grabber.playerAvatar;
                if (avatar == null || avatar.photonView == null || avatar.photonView.Owner == null)
                {
                    continue;
                }
                if (avatar.photonView.Owner.ActorNumber == actorNumber)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns 0 when there is no usable entry or the entry is older than remoteHeightMaxAge,
        /// and removes stale entries. A maxAge of zero or less, or a non-finite one, treats every
        /// report as stale. Example with maxAge 0.5: a report at 10.0 is used by a hit at 10.4; at
        /// 10.6 the hit gets 0 and the entry is removed.
        /// </summary>
        private float GetRemoteHeight(PlayerAvatar attacker)
        {
            if (attacker == null || attacker.photonView == null || attacker.photonView.Owner == null)
            {
                return 0f;
            }

            int actorNumber = attacker.photonView.Owner.ActorNumber;
            if (!_remoteHeights.TryGetValue(actorNumber, out RemoteHeight entry))
            {
                return 0f;
            }

            float maxAge = settings.remoteHeightMaxAge;
            if (!IsFinite(maxAge) || maxAge <= 0f || Time.time - entry.Time > maxAge)
            {
                _remoteHeights.Remove(actorNumber);
                return 0f;
            }

            return entry.Height;
        }

        /// <summary>
        /// In multiplayer the sound is sent to all clients, including the master itself, through
        /// the RPC; otherwise it plays directly.
        /// </summary>
        private void PlayHitSound(int damage, Vector3 position, bool isAirHit)
        {
            if (SemiFunc.IsMultiplayer() && _photonView != null)
            {
                _photonView.RPC("HitSoundRPC", RpcTarget.All, position, damage, isAirHit);
                return;
            }
            PlayHitSoundLocal(damage, position, isAirHit);
        }

        [PunRPC]
        private void HitSoundRPC(Vector3 position, int damage, bool isAirHit, PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }
            PlayHitSoundLocal(damage, position, isAirHit);
        }

        /// <summary>
        /// An air hit plays only airHitSound, or critSound when airHitSound has no clips. Any other
        /// hit plays critSound plus at most one smash sound: the heavy one at 250 or more,
        /// otherwise the normal one when MaceBalance.IsSpecial accepts the damage.
        /// </summary>
        private void PlayHitSoundLocal(int damage, Vector3 position, bool isAirHit)
        {
            if (settings == null)
            {
                return;
            }

            // 飞行命中：有配置则播飞行命中音，否则回落 critSound
            if (isAirHit)
            {
                if (airHitSound != null && airHitSound.Sounds != null && airHitSound.Sounds.Length != 0)
                {
                    PlaySoundSafe(airHitSound, position);
                }
                else
                {
                    PlaySoundSafe(critSound, position);
                }
                return;
            }

            PlaySoundSafe(critSound, position);
            if (damage >= HeavySmashThreshold)
            {
                PlaySoundSafe(smashGroundHeavySound, position);
            }
            else if (MaceBalance.IsSpecial(damage, settings, EffectiveBaseDamage))
            {
                PlaySoundSafe(smashGroundSound, position);
            }
        }

        /// <summary>
        /// Silently skips a missing Sound or one with no clips; the four Play parameters are fixed
        /// at 1.
        /// </summary>
        private static void PlaySoundSafe(Sound sound, Vector3 position)
        {
            if (sound == null || sound.Sounds == null || sound.Sounds.Length == 0)
            {
                return;
            }
            sound.Play(position, 1f, 1f, 1f, 1f);
        }

        /// <summary>
        /// Broadcasts the ring of particles first, then applies stun and knockback to every other
        /// enemy within aoeRadius of the main target's centre, then broadcasts stun particles. The
        /// ring radii are visual only; the gameplay reach is aoeRadius.
        /// </summary>
        private void ApplyShockwave(Enemy mainTarget)
        {
            Vector3 center = GetEnemyPoint(mainTarget);
            float innerRadius = SanitizeShockwaveRadius(shockwaveParticleInnerRadius, 4f);
            float outerRadius = SanitizeShockwaveRadius(shockwaveParticleOuterRadius, 8f);
            float minHeight = SanitizeShockwaveHeight(shockwaveParticleMinHeight, 0f);
            float maxHeight = SanitizeShockwaveHeight(shockwaveParticleMaxHeight, 1.2f);
            // Reversed bounds are swapped; for example, inner 9 and outer 6 become 6 and 9.
            if (innerRadius > outerRadius)
            {
                float tmp = innerRadius;
                innerRadius = outerRadius;
                outerRadius = tmp;
            }
            if (minHeight > maxHeight)
            {
                float tmp = minHeight;
                minHeight = maxHeight;
                maxHeight = tmp;
            }
            BroadcastShockwaveParticle(center, innerRadius, outerRadius, minHeight, maxHeight);

            EnemyDirector director = EnemyDirector.instance;
            if (director == null || director.enemiesSpawned == null)
            {
                return;
            }

            // A non-positive or non-finite aoeRadius skips all gameplay effects, but the ring
            // particles have already been broadcast by then.
            float radius = settings.aoeRadius;
            if (!IsFinite(radius) || radius <= 0f)
            {
                return;
            }
            // Distances are compared squared to avoid a square root; a radius of 5 compares
            // against 25.
            float radiusSq = radius * radius;
            float hitForce = settings.aoeHitForce;
            float upwardForce = settings.aoeUpwardForce;
            float hitTorque = settings.aoeHitTorque;
            float stunTime = settings.aoeStunTime;
            if (!IsFinite(hitForce)) hitForce = 0f;
            if (!IsFinite(upwardForce)) upwardForce = 0f;
            if (!IsFinite(hitTorque)) hitTorque = 0f;
            if (!IsFinite(stunTime) || stunTime < 0f) stunTime = 0f;

            _stunParticlePositions.Clear();
            List<EnemyParent> enemies = director.enemiesSpawned;
            for (int j = 0; j < enemies.Count; j++)
            {
                EnemyParent parent = enemies[j];
                if (parent == null)
                {
                    continue;
                }
                Enemy enemy = parent.Enemy;
                // The directly hit enemy is excluded; it already took the melee damage.
                if (enemy == null || enemy == mainTarget)
                {
                    continue;
                }
                Vector3 offset = GetEnemyPoint(enemy) - center;
                float distanceSq = offset.sqrMagnitude;
                if (distanceSq > radiusSq)
                {
                    continue;
                }

                // Stun and knockback are independent. An enemy without a rigidbody can still be
                // stunned and still gets stun particles.
                if (stunTime > 0f && enemy.HasStateStunned && enemy.StateStunned != null)
                {
                    enemy.StateStunned.Set(stunTime);
                    _stunParticlePositions.Add(GetEnemyPoint(enemy));
                }
                // 无刚体敌人：击飞力无处施加，直接跳过，不影响其它敌人的 AoE 处理。
                if (enemy.HasRigidbody == false || enemy.Rigidbody == null)
                {
                    continue;
                }
                // When all three forces are zero, nothing is applied.
                if (hitForce == 0f && upwardForce == 0f && hitTorque == 0f)
                {
                    continue;
                }

                // The push direction is horizontal, pointing away from the centre, and the upward
                // force is added separately. The torque axis is perpendicular to both up and that
                // direction. An enemy directly above or below the centre gets a random horizontal
                // direction, or forward if that is also degenerate.
                offset.y = 0f;
                float horizSq = offset.sqrMagnitude;
                Vector3 dir;
                if (horizSq > 0.0001f)
                {
                    dir = offset / Mathf.Sqrt(horizSq);
                }
                else
                {
                    dir = Random.insideUnitSphere;
                    dir.y = 0f;
                    dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
                }
                Vector3 force = dir * hitForce + Vector3.up * upwardForce;
                Vector3 torque = Vector3.Cross(Vector3.up, dir) * hitTorque;
                enemy.Rigidbody.FreezeForces(force, torque);
            }

            // Called even when nobody was stunned; BroadcastStunParticles clears the list and
            // returns in that case.
            BroadcastStunParticles();
        }

        /// <summary>
        /// The count and materials are checked on the master before sending, so no RPC goes out for
        /// an effect every receiver would skip.
        /// </summary>
        private void BroadcastEnemyHitParticle(Vector3 position)
        {
            if (hitParticleCount <= 0)
            {
                return;
            }
            if (!HasAnyMaterial(hitParticleMaterials))
            {
                WarnMissingParticleMaterialOnce();
                return;
            }

            if (SemiFunc.IsMultiplayer() && _photonView != null)
            {
                _photonView.RPC("EnemyHitParticleRPC", RpcTarget.All, position);
                return;
            }
            SpawnEnemyHitParticleLocal(position);
        }

        [PunRPC]
        private void EnemyHitParticleRPC(Vector3 position, PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }
            SpawnEnemyHitParticleLocal(position);
        }

        /// <summary>
        /// Each receiver picks its own random material, so clients can show different materials for
        /// the same hit.
        /// </summary>
        private void SpawnEnemyHitParticleLocal(Vector3 position)
        {
            int count = hitParticleCount;
            if (count <= 0)
            {
                return;
            }
            Material material = PickRandomMaterial(hitParticleMaterials);
            if (material == null)
            {
                WarnMissingParticleMaterialOnce();
                return;
            }
            MaceProceduralParticles.SpawnHit(position, material, count, GetParticleDestroyDelay(0.5f), hitParticleMinSize, hitParticleMaxSize);
            // Logs once per instance, and only with debugHeightLogging on.
            if (settings != null && settings.debugHeightLogging && !_hitVisualDiagnosed)
            {
                _hitVisualDiagnosed = true;
                Plugin.Log?.LogInfo("[Mace] 首次本地命中粒子 position=" + position + " material=" + material.name + " count=" + count);
            }
        }

        private void BroadcastShockwaveParticle(Vector3 position, float innerRadius, float outerRadius, float minHeight, float maxHeight)
        {
            if (shockwaveParticleCount <= 0)
            {
                return;
            }
            // The shockwave proceeds when either its own array or the hit array has a material,
            // matching the fallback in ResolveShockwaveMaterial.
            if (!HasAnyMaterial(shockwaveParticleMaterials) && !HasAnyMaterial(hitParticleMaterials))
            {
                WarnMissingParticleMaterialOnce();
                return;
            }

            if (SemiFunc.IsMultiplayer() && _photonView != null)
            {
                _photonView.RPC("ShockwaveParticleRPC", RpcTarget.All, position, innerRadius, outerRadius, minHeight, maxHeight);
                return;
            }
            SpawnShockwaveParticleLocal(position, innerRadius, outerRadius, minHeight, maxHeight);
        }

        [PunRPC]
        private void ShockwaveParticleRPC(Vector3 position, float innerRadius, float outerRadius, float minHeight, float maxHeight, PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }
            SpawnShockwaveParticleLocal(position, innerRadius, outerRadius, minHeight, maxHeight);
        }

        // 冲击波粒子：在内外径与高度范围内环形分布。
        private void SpawnShockwaveParticleLocal(Vector3 position, float innerRadius, float outerRadius, float minHeight, float maxHeight)
        {
            int count = shockwaveParticleCount;
            if (count <= 0)
            {
                return;
            }
            Material material = ResolveShockwaveMaterial();
            if (material == null)
            {
                return;
            }
            MaceProceduralParticles.SpawnShockwave(position, material, innerRadius, outerRadius, minHeight, maxHeight, count, GetParticleDestroyDelay(0.8f), shockwaveParticleMinSize, shockwaveParticleMaxSize);
        }

        private void BroadcastStunParticles()
        {
            if (stunParticleCount <= 0 || _stunParticlePositions.Count == 0)
            {
                _stunParticlePositions.Clear();
                return;
            }
            if (!HasAnyMaterial(stunParticleMaterials) && !HasAnyMaterial(hitParticleMaterials))
            {
                WarnMissingParticleMaterialOnce();
                _stunParticlePositions.Clear();
                return;
            }

            // The list is copied to an array for the RPC argument and cleared, so the next
            // shockwave starts with an empty list.
            Vector3[] positions = _stunParticlePositions.ToArray();
            _stunParticlePositions.Clear();

            if (SemiFunc.IsMultiplayer() && _photonView != null)
            {
                _photonView.RPC("StunParticlesRPC", RpcTarget.All, positions);
                return;
            }
            SpawnStunParticlesLocal(positions);
        }

        [PunRPC]
        private void StunParticlesRPC(Vector3[] positions, PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }
            SpawnStunParticlesLocal(positions);
        }

        /// <summary>
        /// A material is chosen again for each position. If none resolves, the remaining positions
        /// are skipped as well.
        /// </summary>
        private void SpawnStunParticlesLocal(Vector3[] positions)
        {
            int count = stunParticleCount;
            if (count <= 0 || positions == null)
            {
                return;
            }
            float destroyDelay = GetParticleDestroyDelay(0.4f);
            // 每个受击者用独立随机材质，简单处理：每次生成都重选
            for (int i = 0; i < positions.Length; i++)
            {
                Material material = ResolveStunMaterial();
                if (material == null)
                {
                    return;
                }
                MaceProceduralParticles.SpawnStun(positions[i], material, count, destroyDelay, stunParticleMinSize, stunParticleMaxSize);
            }
        }

        private Material ResolveShockwaveMaterial()
        {
            Material pick = PickRandomMaterial(shockwaveParticleMaterials);
            return pick != null ? pick : PickRandomMaterial(hitParticleMaterials);
        }

        private Material ResolveStunMaterial()
        {
            Material pick = PickRandomMaterial(stunParticleMaterials);
            return pick != null ? pick : PickRandomMaterial(hitParticleMaterials);
        }

        private static bool HasAnyMaterial(Material[] materials)
        {
            if (materials == null)
            {
                return false;
            }
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Picks uniformly among non-null entries: counts them, draws an index, then walks the
        /// array skipping nulls. Example: for [A, null, B] there are 2 valid entries, and a draw of
        /// 1 returns B.
        /// </summary>
        private static Material PickRandomMaterial(Material[] materials)
        {
            if (materials == null || materials.Length == 0)
            {
                return null;
            }
            int validCount = 0;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != null)
                {
                    validCount++;
                }
            }
            if (validCount == 0)
            {
                return null;
            }
            int target = Random.Range(0, validCount);
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] == null)
                {
                    continue;
                }
                if (target == 0)
                {
                    return materials[i];
                }
                target--;
            }
            return null;
        }

        // Destroy 延后值取 max(particleLifetime, (effectLifetime 若有效否则 0) + 0.25f)；particleLifetime 非法或过小时按 0.1f 计。
        private float GetParticleDestroyDelay(float effectLifetime)
        {
            float delay = particleLifetime;
            if (!IsFinite(delay) || delay < 0.1f)
            {
                delay = 0.1f;
            }
            float extra = (IsFinite(effectLifetime) && effectLifetime > 0f ? effectLifetime : 0f) + 0.25f;
            return delay > extra ? delay : extra;
        }

        /// <summary>
        /// Logs only with debugHeightLogging on, and at most once per instance.
        /// </summary>
        private void WarnMissingParticleMaterialOnce()
        {
            if (_missingParticleMaterialWarned || settings == null || !settings.debugHeightLogging)
            {
                return;
            }
            _missingParticleMaterialWarned = true;
            Plugin.Log?.LogWarning("[Mace] 粒子材质数组没有有效材质：命中粒子跳过；未单独接线的冲击波/眩晕粒子也会回退 hit 数组后跳过。请在 Item Mace 的 MaceBehaviour 上给 hitParticleMaterials 等数组指定 Assets/Mace/Material/particle*.mat。");
        }

        // healthyModel / brokenModel 未接线时按节点名（"Mace Healthy" / "Mace Broken"）在本对象子树中回退查找，包含未激活节点。
        // 手动 Inspector 接线优先：仅在对应字段为 null 时才按名字查找。
        private void ResolveModelReferencesByName()
        {
            bool missingHealthy = healthyModel == null;
            bool missingBroken = brokenModel == null;
            if (!missingHealthy && !missingBroken)
            {
                return;
            }

            Transform[] transforms = GetComponentsInChildren<Transform>(true);
            if (missingHealthy)
            {
                healthyModel = FindGameObjectByName(transforms, HealthyModelName);
            }
            if (missingBroken)
            {
                brokenModel = FindGameObjectByName(transforms, BrokenModelName);
            }

            // Returns without a warning when every field that started out null was found by name.
            if ((!missingHealthy || healthyModel != null) && (!missingBroken || brokenModel != null))
            {
                return;
            }
            if (_modelFallbackWarned || settings == null || !settings.debugHeightLogging)
            {
                return;
            }
            _modelFallbackWarned = true;
            Plugin.Log?.LogWarning("[Mace] 模型引用按名称回退失败（healthyModel=" + (healthyModel != null ? healthyModel.name : "null") + " brokenModel=" + (brokenModel != null ? brokenModel.name : "null") + "）：请确认 prefab 中存在名为 '" + HealthyModelName + "' / '" + BrokenModelName + "' 的节点，或手动接线。");
        }

        /// <summary>
        /// GetComponentsInChildren includes this object's own transform. The first match in that
        /// traversal order wins.
        /// </summary>
        private static GameObject FindGameObjectByName(Transform[] transforms, string name)
        {
            if (transforms == null)
            {
                return null;
            }
            // 先尝试大小写敏感精确匹配，再做大小写不敏感兜底
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform candidate = transforms[i];
                if (candidate != null && string.Equals(candidate.name, name, StringComparison.Ordinal))
                {
                    return candidate.gameObject;
                }
            }
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform candidate = transforms[i];
                if (candidate != null && string.Equals(candidate.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate.gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// The mace counts as broken when the melee state is Broken or the battery is at zero or
        /// below. Models are switched only when that flag changes, plus once on the first call.
        /// </summary>
        private void UpdateBrokenModel()
        {
            bool broken = (_itemMelee != null && _itemMelee.currentState == ItemMelee.State.Broken) ||
                          (_itemBattery != null && _itemBattery.batteryLife <= 0f);
            if (_modelStateInitialized && broken == _modelStateBroken)
            {
                return;
            }
            _modelStateInitialized = true;
            _modelStateBroken = broken;
            if (settings != null && settings.debugHeightLogging)
            {
                string stateText = _itemMelee != null ? _itemMelee.currentState.ToString() : "<none>";
                string batteryText = _itemBattery != null ? _itemBattery.batteryLife.ToString("F1") : "<none>";
                Plugin.Log?.LogInfo("[Mace] 模型状态切换 broken=" + broken + " state=" + stateText + " batteryLife=" + batteryText);
            }
            ApplyModelState(broken);
        }

        /// <summary>
        /// The healthy state shows the healthy model and hides the broken one; unassigned
        /// references are skipped.
        /// </summary>
        private void ApplyModelState(bool broken)
        {
            if (!broken)
            {
                if (healthyModel != null)
                {
                    healthyModel.SetActive(true);
                }
                if (brokenModel != null)
                {
                    brokenModel.SetActive(false);
                }
                return;
            }

            if (brokenModel != null)
            {
                if (healthyModel != null)
                {
                    healthyModel.SetActive(false);
                }
                brokenModel.SetActive(true);
                return;
            }

            // 损坏态却没有损坏模型接线：只记录一次，并保持健康模型可见，避免把武器整体关掉。
            WarnMissingBrokenModelOnce();
            if (healthyModel != null)
            {
                healthyModel.SetActive(true);
            }
        }

        private void WarnMissingBrokenModelOnce()
        {
            if (_missingBrokenModelWarned || settings == null || !settings.debugHeightLogging)
            {
                return;
            }
            _missingBrokenModelWarned = true;
            Plugin.Log?.LogWarning("[Mace] brokenModel 未接线：损坏时保持 healthyModel 可见。请在 Item Mace 的 MaceBehaviour 上指定损坏模型根节点。");
        }

        /// <summary>
        /// Uses the enemy's CenterTransform when present, otherwise its root position. A null enemy
        /// gives the world origin.
        /// </summary>
        private static Vector3 GetEnemyPoint(Enemy enemy)
        {
            if (enemy == null)
            {
                return Vector3.zero;
            }
            Transform center = enemy.CenterTransform;
            return center != null ? center.position : enemy.transform.position;
        }

        /// <summary>
        /// NaN or infinite values give the fallback, and negative values give 0; for example, -2
        /// becomes 0.
        /// </summary>
        private static float SanitizeShockwaveRadius(float value, float fallback)
        {
            if (!IsFinite(value))
            {
                return fallback;
            }
            return value < 0f ? 0f : value;
        }

        // 高度下限允许为任意有限值（地面下取负值合法）；仅 NaN / Infinity 回退默认。
        // 「下限大于上限则交换」由调用处统一处理。
        private static float SanitizeShockwaveHeight(float value, float fallback)
        {
            if (!IsFinite(value))
            {
                return fallback;
            }
            return value;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Disabling the component stops Update. Since registration happens only after every Awake
        /// check passes, a failed instance never enters the static maps, and the TryGet fallback
        /// rejects it through _disabled.
        /// </summary>
        private void Fail(string message)
        {
            _disabled = true;
            enabled = false;
            Plugin.Log?.LogError("[Mace] MaceBehaviour 初始化失败：" + message);
        }

        /// <summary>
        /// One remote report. Time is the master's Time.time when the report arrived, which
        /// GetRemoteHeight compares with remoteHeightMaxAge.
        /// </summary>
        private struct RemoteHeight
        {
            public float Height;
            public float Time;
        }
    }
}
