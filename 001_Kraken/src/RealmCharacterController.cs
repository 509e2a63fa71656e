/*
 * Drives one pooled realm character sprite through march, site and combat behaviour by configuring
 * a PlayMaker state machine and firing its events by name. Public methods such as Leave, Arrive,
 * Spawn, Deploy and Celebrate write positions, speeds and delays straight into tween or movement
 * actions found at fixed indices inside FSM states, set facing, and then send the matching event.
 * Combat is a loop between opposing characters: Target picks an opponent, Run moves toward it,
 * Attack calls the opponent's SetAttackedBy, and OnKilled tells the characters in sortedTargets
 * that this one died. Setup and Destroy bracket each reuse from the pool, re-enabling components
 * and clearing targeting state.
 */
using UnityEngine;
using JALMELIO.Extension;
using JALMELIO.Utility;
using System;
using System.Collections.Generic;
using Random = UnityEngine.Random;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

[RequireComponent(typeof(RealmCharacterAnimator))]
public class RealmCharacterController : PoolableObject, IRealmTarget
{
    #region FSM
    /// <summary>
    /// These values are indices into fsm.Fsm.States, not an enum, so they must match the order of
    /// states in the FSM asset; the numbering is not grouped by category (returning is 15, hovering
    /// is 16).
    /// </summary>
    protected static readonly int BASE_STATE_IDLE = 0;
    public static readonly int MARCH_STATE_MOVING = 1;
    public static readonly int MARCH_STATE_ARRIVING = 2;
    public static readonly int MARCH_STATE_ARRIVED = 3;
    public static readonly int MARCH_STATE_LEAVING = 4;
    public static readonly int COMBAT_STATE_TARGETING = 5;
    public static readonly int COMBAT_STATE_RUNNING = 6;
    public static readonly int COMBAT_STATE_ATTACKING = 7;
    public static readonly int COMBAT_STATE_CELEBRATING = 8;
    public static readonly int COMBAT_STATE_ENTERING = 9;
    public static readonly int COMBAT_STATE_KILLED = 10;
    public static readonly int COMBAT_STATE_DEPLOYING = 11;
    public static readonly int COMBAT_STATE_ENTERED = 12;
    public static readonly int COMBAT_STATE_RETURNING = 15;
    public static readonly int SITE_STATE_SPAWNING = 13;
    public static readonly int SITE_STATE_SPAWNED = 14;
    public static readonly int SITE_STATE_HOVERING = 16;
    /// <summary>
    /// Fsm.Event takes an event by name, so each string must match an event name defined on the FSM
    /// exactly; a mismatch means the transition simply does not happen.
    /// </summary>
    protected static string EVENT_TO_BASE_STATE_IDLE = "ToBaseStateIdle";
    protected static string EVENT_TO_MARCH_STATE_LEAVING = "ToMarchStateLeaving";
    protected static string EVENT_TO_MARCH_STATE_MOVING = "ToMarchStateMoving";
    protected static string EVENT_TO_MARCH_STATE_ARRIVING = "ToMarchStateArriving";
    protected static string EVENT_TO_MARCH_STATE_ARRIVED = "ToMarchStateArrived";
    protected static string EVENT_TO_SITE_STATE_SPAWNING = "ToSiteStateSpawning";
    protected static string EVENT_TO_SITE_STATE_SPAWNED = "ToSiteStateSpawned";
    protected static string EVENT_TO_SITE_STATE_HOVERING = "ToSiteStateHovering";
    protected static string EVENT_TO_COMBAT_STATE_ATTACKING = "ToCombatStateAttacking";
    protected static string EVENT_TO_COMBAT_STATE_CELEBRATING = "ToCombatStateCelebrating";
    protected static string EVENT_TO_COMBAT_STATE_DEPLOYING = "ToCombatStateDeploying";
    protected static string EVENT_TO_COMBAT_STATE_ENTERING = "ToCombatStateEntering";
    protected static string EVENT_TO_COMBAT_STATE_KILLED = "ToCombatStateKilled";
    protected static string EVENT_TO_COMBAT_STATE_ENTERED = "ToCombatStateEntered";
    protected static string EVENT_TO_COMBAT_STATE_RUNNING = "ToCombatStateRunning";
    protected static string EVENT_TO_COMBAT_STATE_TARGETING = "ToCombatStateTargeting";
    protected static string EVENT_TO_COMBAT_STATE_RETURNING = "ToCombatStateReturning";

    /// <summary>
    /// Static and shared by every instance: GetEvent fills it once from whichever character's FSM
    /// asks first, so all characters are assumed to use FSMs with the same event list.
    /// </summary>
    protected static Dictionary<string, int> eventIndices;
    #endregion FSM

    #region Constants
    /// <summary>
    /// Scales march speed down for movement relative to the parent container; Leave and Arrive both
    /// use it to size the local tween.
    /// </summary>
    private static float CHARACTER_LOCAL_SPEED_MULTIPLIER = 0.1f;
    /// <summary>
    /// Distance in local units at which TargetInRange is true; Run also passes it to MoveTowards as
    /// the stop distance, so running halts where attacking can begin.
    /// </summary>
    private static float ATTACK_RANGE = 1f;
    #endregion Constants

    public SpriteRenderer circleRenderer;

    public RealmCharacterType character { get; protected set; }

    #region Attack
    /// <summary>
    /// Target uses this count to prefer opponents nobody else is already going after.
    /// </summary>
    public int TargetedByCount { get { return targetedBy.Count; } }
    public IRealmTarget target { get; protected set; }
    protected bool HasTarget { get { return target != null && target.GetTargetGameObject() != null && !target.IsKilled; } }
    protected bool TargetInRange { get { return target != null && target.GetTargetGameObject() != null && (transform.localPosition - target.GetTargetTransform().localPosition).magnitude <= ATTACK_RANGE; } }
    /// <summary>
    /// Filled by Deploy with the opposing side's troops; Target reads it as the candidate pool.
    /// </summary>
    protected readonly List<IRealmTarget> otherSideCharacters = new List<IRealmTarget>();
    /// <summary>
    /// Rebuilt on every Target call with live candidates ordered by horizontal distance; OnKilled
    /// also walks this list to notify them.
    /// </summary>
    protected readonly List<IRealmTarget> sortedTargets = new List<IRealmTarget>();
    /// <summary>
    /// Characters that currently hold this one as their target, added and removed through
    /// SetTargetedBy and SetUntargetedBy; a set, so repeated adds count once.
    /// </summary>
    protected readonly HashSet<IRealmTarget> targetedBy = new HashSet<IRealmTarget>();
    #endregion Attack

    #region Variables
    private GameObject _parent;
    protected GameObject parent
    {
        get
        {
            return _parent;
        }
        // Changing the parent drops all three cached controller lookups, so the next ParentMarch,
        // ParentSite or ParentActivity access queries the new parent.
        set
        {
            _parentMarch = null;
            _parentSite = null;
            _parentActivity = null;

            _parent = value;
        }
    }
    protected MarchController ParentMarch
    {
        get
        {
            if (parent == null) { return null; }
            // Only a found component is cached; when the parent has no MarchController,
            // GetComponent runs again on every access.
            if (_parentMarch == null) { _parentMarch = parent.GetComponent<MarchController>(); }
            return _parentMarch;
        }
    }
    protected SiteController ParentSite
    {
        get
        {
            if (parent == null) { return null; }
            if (_parentSite == null) { _parentSite = parent.GetComponent<SiteController>(); }
            return _parentSite;
        }
    }
    protected ActivityController ParentActivity
    {
        get
        {
            if (parent == null) { return null; }
            if (_parentActivity == null) { _parentActivity = parent.GetComponent<ActivityController>(); }
            return _parentActivity;
        }
    }
    private bool toLeaving = false;
    private bool offensiveToTent = false;
    private MarchController _parentMarch;
    private SiteController _parentSite;
    private ActivityController _parentActivity;


    private RealmCharacterAnimator _animator;
    public RealmCharacterAnimator animator
    {
        get
        {
            // Lazily fetched; the RequireComponent attribute on the class keeps this component on
            // the object.
            if (_animator == null)
            {
                _animator = GetComponent<RealmCharacterAnimator>();
            }
            return _animator;
        }
    }
    private Vector2 _facing;
    public Vector2 facing
    {
        get { return _facing; }
        // OnUpdateFacing sees the raw value; the stored and animated value is normalized, so (3,
        // 4) becomes (0.6, 0.8).
        set
        {
            OnUpdateFacing(value);
            _facing = value.normalized;
            animator.UpdateFacing(_facing.x, _facing.y);
        }
    }
    protected virtual void OnUpdateFacing(Vector2 value)
    {
        // NOTE: the FSM just sets the values this method is just a callback to allow derived classes to act on setting _facing
        Vector2 direction = value;
        // at this time if the attacking character has washed past the defending site only allow it to update when pursuing left/right
        if (ParentActivity as CombatActivityController != null && ((side == CombatSide.ATTACKER && value.y < 0) || (side == CombatSide.DEFENDER && value.y > 0)))
        {
            direction = new Vector2(value.x, 0);
        }
        if(direction.magnitude < 0.0001f)
        {
            if(side == CombatSide.ATTACKER)
            {
                direction = Vector2.up;
            }
            else if(side == CombatSide.DEFENDER)
            {
                direction = Vector2.down;
            }
        }
    }

    private PlayMakerFSM _fsm;
    public PlayMakerFSM fsm
    {
        get
        {
            // Logs when no PlayMakerFSM exists but still returns null, so callers guard with fsm
            // != null.
            if (_fsm == null)
            {
                _fsm = GetComponent<PlayMakerFSM>();
                if (_fsm == null)
                {
                    Exception exception = new Exception("PlayMakerFSM is null");
                    Logging.LogException(exception, "RealmCharacterController.fsm does not exist");
                }
            }
            return _fsm;
        }
    }
    public PlayMakerFSMStateNotifier fsmStateNotifier
    {
        get
        {
            // May stay null; Awake and OnDestroy check for that before touching its event.
            if (_fsmStateNotifier == null)
            {
                _fsmStateNotifier = GetComponent<PlayMakerFSMStateNotifier>();
            }
            return _fsmStateNotifier;
        }
    }
    private PlayMakerFSMStateNotifier _fsmStateNotifier;
    #endregion Variables

    #region State
    public bool IsKilled
    {
        get
        {
            // A character counts as killed when flagged, destroyed, inactive, without an FSM, or
            // when the FSM is sitting in the killed state, so pooled and hidden characters are
            // never picked as targets.
            return _isKilled ||
                gameObject == null ||
                !gameObject.activeSelf ||
                fsm == null ||
                (fsm.Fsm.ActiveState == fsm.Fsm.States[COMBAT_STATE_KILLED]);
        }
    }
    private bool _isKilled = false;
    #endregion State

    #region Identity
    public DisplayedTroop troop { get; protected set; }
    public DisplayedHero hero { get; protected set; }
    /// <summary>
    /// 0 when no troop is assigned.
    /// </summary>
    public int ModelId { get { return (troop != null) ? troop.troopId : 0; } }
    public CombatSide side { get; set; }
    #endregion Identity
    /// <summary>
    /// Chooses the owner used to colour the ground circle from whichever controller the parent
    /// carries, checked in the order site, march, activity; sites and parentless characters get no
    /// circle.
    /// </summary>
    protected void UpdateCircleFromOwner()
    {
        if (ParentSite != null)
        {
            circleRenderer.enabled = false;
        }
        else if (ParentMarch != null)
        {
            UpdateCircleFromOwner(ParentMarch.march.ownerUserId, ParentMarch.march.ownerGroupId, false);
        }
        else if (ParentActivity != null)
        {
            //ugly but fast enough
            int? player = null, group = null;
            bool isPve = false;
            Activity activity = ParentActivity.activity;
            CombatActivityController combatActivityController = ParentActivity as CombatActivityController;
            GatheringActivityController gatheringActivityController = ParentActivity as GatheringActivityController;
            if (combatActivityController != null) 
            {
                // Attackers take the activity's owner; defenders take the combat's defender group,
                // a player id only when the defender is a user city, and a PvE flag when it is a
                // world PvE site.
                if (side == CombatSide.ATTACKER)
                {
                    player = activity.ownerUserId;
                    group = activity.ownerGroupId;
                }
                else if (side == CombatSide.DEFENDER && combatActivityController.combat != null)
                {
                    if (combatActivityController.combat.defenderType == SiteType.USER_CITY)
                    {
                        player = combatActivityController.combat.defenderId;
                    }
                    group = combatActivityController.combat.defenderGroupId;
                    isPve = combatActivityController.combat.defenderType == SiteType.WORLD_PVE;
                }
            }
            else if (gatheringActivityController != null)
            {
                player = activity.ownerUserId;
                group = activity.ownerGroupId;
            }
            UpdateCircleFromOwner(player, group, isPve);
        }
        else
        {
            circleRenderer.enabled = false;
        }
    }
    /// <summary>
    /// Always shows the circle here, but SetCircleColor hides it again for colour types outside its
    /// three cases.
    /// </summary>
    private void UpdateCircleFromOwner(int? ownerUserId, int? ownerGroupId, bool isPve)
    {
        RealmHelper.OwnerColorType oct = RealmHelper.GetOwnerColorType(ownerUserId, ownerGroupId, isPve);
        SetCircleColor(oct);
        circleRenderer.enabled = true;
    }
    
    /// <summary>
    /// Maps clan, enemy and other to colours from the shared colour asset; any other type hides the
    /// circle.
    /// </summary>
    public void SetCircleColor(RealmHelper.OwnerColorType oct)
    {
        switch (oct)
        {
            case RealmHelper.OwnerColorType.CLAN:
                {
                    circleRenderer.color = SingletonBehaviour<AssetContainerController>.Instance.colorAsset.troopClan;
                    circleRenderer.enabled = true;
                    break;
                }
            case RealmHelper.OwnerColorType.ENEMY:
                {
                    circleRenderer.color = SingletonBehaviour<AssetContainerController>.Instance.colorAsset.troopEnemy;
                    circleRenderer.enabled = true;
                    break;
                }
            case RealmHelper.OwnerColorType.OTHER:
                {
                    circleRenderer.color = SingletonBehaviour<AssetContainerController>.Instance.colorAsset.troopOther;
                    circleRenderer.enabled = true;
                    break;
                }
            default:
                {
                    circleRenderer.enabled = false;
                    break;
                }
        }
    }
    public bool ShouldBeRemoved { get; set; }
    #region Pool
    /// <summary>
    /// Subscribes the private adapter so derived classes only override the single-argument
    /// OnFsmStateChanged.
    /// </summary>
    protected virtual void Awake()
    {
        if (fsmStateNotifier != null)
        {
            fsmStateNotifier.StateChanged += OnFsmStateChanged;
        }
    }
    /// <summary>
    /// Unsubscribes to match Awake so the notifier does not keep calling a destroyed controller.
    /// </summary>
    protected virtual void OnDestroy()
    {
        if (fsmStateNotifier != null)
        {
            fsmStateNotifier.StateChanged -= OnFsmStateChanged;
        }
    }
    public override void Setup()
    {
        base.Setup();
        // Resets position on each reuse from the pool.
        transform.position = Vector3.zero;
    }
    /// <summary>
    /// You should not seed parent.activeSelf = false...The game object must be active for coroutine to work
    /// </summary>
    public virtual void Setup(GameObject parent, RealmCharacterType character, CombatSide side, params object[] parameters)
    {
        InternalSetup(parent, character, side);
        animator.SetupAnimator(character);
    }
    /// <summary>
    /// Prepares a reused instance: assigns identity, clears troop, hero and the killed flag,
    /// re-enables the FSM, the Animator and every MonoBehaviour on the object, then recolours the
    /// circle for the new owner.
    /// </summary>
    protected void InternalSetup(GameObject parent, RealmCharacterType character, CombatSide side)
    {
        this.character = character;
        this.parent = parent;
        this.side = side;

        troop = null;
        hero = null;
        _isKilled = false;

        // The pool's Destroy disables the FSM, so it is turned back on here.
        fsm.enabled = true;
        gameObject.GetComponent<Animator>().enabled = true;
        foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>()) { mb.enabled = true; }

        // Two above the base order so the circle draws above the base layer objects.
        circleRenderer.sortingOrder = RealmHelper.GetObjectBaseSortingOrder() + 2;
        ShouldBeRemoved = false;
        UpdateCircleFromOwner();
    }


    /// <summary>
    /// May or may not be useful.  
    /// </summary>
    public void HandoffTo(GameObject parent)
    {
        // Setting parent clears the cached controller lookups before they are queried below.
        this.parent = parent;

        // Defaults to the raw parent transform with SITE sorting when the new parent carries none
        // of the three controllers.
        Transform parentTransform = parent.transform;
        RealmCharacterAnimator.ParentType parentType = RealmCharacterAnimator.ParentType.SITE;
        // A march keeps the current side; a site clears it to NONE; an activity makes the
        // character a defender.
        if (ParentMarch != null)
        {
            parentTransform = ParentMarch.characterContainer;
            parentType = RealmCharacterAnimator.ParentType.MARCH;
        }
        else if(ParentSite != null)
        {
            side = CombatSide.NONE;
            parentTransform = ParentSite.characterContainer;
            parentType = RealmCharacterAnimator.ParentType.SITE;
        }
        else if (ParentActivity != null)
        {
            side = CombatSide.DEFENDER;
            parentTransform = ParentActivity.characterContainer;
            parentType = RealmCharacterAnimator.ParentType.ACTIVITY;
        }
        // True keeps the world position, so the character does not jump when it changes container.
        transform.SetParent(parentTransform, true);
        animator.SetSortingOrder(false, parentType);
        ShouldBeRemoved = false;
        UpdateCircleFromOwner();
    }

    public GameObject GetTargetGameObject()
    {
        // Unity's overloaded == reports a destroyed component as null, so other characters holding
        // a stale reference get null instead of an exception.
        return (this == null) ? null : gameObject;
    }
    public Transform GetTargetTransform()
    {
        return (this == null) ? null : transform;
    }
    public void SetTargetedBy(IRealmTarget target)
    {
        targetedBy.Add(target);
    }
    public void SetUntargetedBy(IRealmTarget target)
    {
        targetedBy.Remove(target);
    }
    /// <summary>
    /// Called by an attacker each time it attacks; a character already marked for removal dies at
    /// once instead of fighting back.
    /// </summary>
    public void SetAttackedBy(IRealmTarget attacker)
    {
        if (ShouldBeRemoved)
        {
            OnKilled();
        }
        else
        {
            if (!attacker.IsKilled)
            {
                // Retargets to the attacker unless this character is already in range of a live
                // target that is fighting it back; switching first releases the old target's
                // targetedBy entry, then Run starts moving toward the attacker.
                if (!HasTarget || target.target != (IRealmTarget)this || !TargetInRange || attacker.ShouldBeRemoved)
                {
                    if(target != null) { target.SetUntargetedBy((IRealmTarget)this); }

                    target = attacker;
                    attacker.SetTargetedBy((IRealmTarget)this);
                    Run();
                }
            }
        }
    }
    /// <summary>
    /// Called on each character in the dead one's sortedTargets; clears the target only if it was
    /// the dead one, then searches again.
    /// </summary>
    public void SetTargetKilled(IRealmTarget character)
    {
        if (target == (IRealmTarget)character)
        {
            target = null;
        }
        SetUntargetedBy(character);
        Target();
    }

    public virtual void Idle()
    {
        // Avoids re-sending the event, which would restart the state.
        if (FsmActiveStateEquals(BASE_STATE_IDLE)) return;

        if (fsm != null && fsm.Fsm != null) { fsm.Fsm.Event(EVENT_TO_BASE_STATE_IDLE); }
    }

    /// <summary>
    /// Reached directly from Leave or later through Invoke; clearing toLeaving lets a future Leave
    /// schedule again.
    /// </summary>
    public virtual void ToLeavingState()
    {
        toLeaving = false;
        if (FsmActiveStateEquals(MARCH_STATE_LEAVING)) return;

        // Reactivates the object because OnArrived may have hidden it.
        gameObject.SetActive(true);

        facing = ParentMarch.march.direction;

        if (fsm != null && fsm.Fsm != null) { fsm.Fsm.Event(EVENT_TO_MARCH_STATE_LEAVING); }
    }

    public virtual void Leave()
    {
        // Configures the leaving tween, then enters the leaving state now or once the march's
        // source time is reached.
        if (FsmActiveStateEquals(MARCH_STATE_LEAVING)) return;

        March march = ParentMarch.march;

        if (character == RealmCharacterType.Trader)
        {
            animator.primaryAnimator.SetBool("returning", march.returning);
        }



        // Seconds from the current server time to the march's start; a start already in the past
        // clamps to 0 so leaving begins at once.
        float delay = (float)(march.SourceDateTime - Singleton<TimeSyncStore>.Instance.CurrentServerTime).TotalSeconds;
        if (delay < 0) { delay = 0; }

        if (fsm != null)
        {
            // The cast assumes the leaving state's fourth action is an iTweenMoveTo; reordering
            // actions in the FSM asset breaks it.
            iTweenMoveTo iTweenMoveTo = (iTweenMoveTo)fsm.FsmStates[MARCH_STATE_LEAVING].Actions[3];
            iTweenMoveTo.space = Space.Self;
            iTweenMoveTo.transformPosition = parent;
            // Moves to this character's slot in the march formation when one is recorded,
            // otherwise stays where it is.
            CharacterPositionInfo positionInfo = ParentMarch.positionInfo.GetValueOrDefault<RealmCharacterController, CharacterPositionInfo>(this);
            if (positionInfo != null) { iTweenMoveTo.vectorPosition = (Vector3)positionInfo.position; }
            else { iTweenMoveTo.vectorPosition = transform.localPosition; }
            float magnitude = (iTweenMoveTo.vectorPosition.Value - transform.localPosition).magnitude;
            // Takes the faster of the scaled march speed and the speed that covers the distance in
            // half the march time; for example a distance of 2 over a march time of 10 needs 0.4,
            // which wins over any scaled speed below 0.4.
            iTweenMoveTo.speed = Mathf.Max(
                march.speed * RealmLayoutTileController.TILE_SIZE * CHARACTER_LOCAL_SPEED_MULTIPLIER,
                magnitude / ((march.destinationTime - march.sourceTime)/2));
        }

        facing = march.direction;

        if (delay > 0)
        {
            // toLeaving makes repeated Leave calls during the wait schedule only one Invoke.
            if (!toLeaving)
            {
                toLeaving = true;
                Invoke("ToLeavingState", delay);
            }
        }
        else
        {
            ToLeavingState();
        }
    }
    /// <summary>
    /// Tweens the character from its formation slot back to the arrival offset so it settles there
    /// no later than the march reaches its destination tile.
    /// </summary>
    public virtual void Arrive(Vector2 offset, bool offensiveToTent)
    {
        if (FsmActiveStateEquals(MARCH_STATE_ARRIVING)) return;

        this.offensiveToTent = offensiveToTent;


        March march = ParentMarch.march;
        if (fsm != null)
        {
            iTweenMoveTo iTweenMoveTo = (iTweenMoveTo)fsm.FsmStates[MARCH_STATE_ARRIVING].Actions[2];
            iTweenMoveTo.space = Space.Self;
            iTweenMoveTo.transformPosition = parent;
            CharacterPositionInfo positionInfo = ParentMarch.positionInfo.GetValueOrDefault<RealmCharacterController, CharacterPositionInfo>(this);
            Vector2 projection = offset;
            // While the march is still moving, the slot's projection along the march direction is
            // added to the offset.
            if (positionInfo != null && march.CurrentPosition != march.DestinationPosition)
            {
                projection = projection + (march.direction * positionInfo.projection);
            }
            // Remaining distance from the march's current position to the destination plus offset,
            // used for time left until arrival.
            Vector2 posDelta = RealmLayoutTileController.GetTilePosition(march.destinationX, march.destinationY) + offset - (march.CurrentPosition + projection);
            Vector2 resetDelta = (Vector2)transform.localPosition - projection;
            float timeToArrive = posDelta.magnitude / (march.speed * RealmLayoutTileController.TILE_SIZE);
            // Local travel runs at the reduced formation speed; with a march speed times tile size
            // of 1, a remaining distance of 5 gives timeToArrive 5, and a local distance of 0.3
            // gives travelTime 3.
            float travelTime = resetDelta.magnitude / (march.speed * RealmLayoutTileController.TILE_SIZE * CHARACTER_LOCAL_SPEED_MULTIPLIER);
            float delay = 0;
            // Continuing that example, the tween waits 2 seconds and then runs 3; with a local
            // distance of 0.8 the travel time of 8 is cut to 5 with no delay, so the tween still
            // ends on arrival.
            if (travelTime > timeToArrive)
            {
                travelTime = timeToArrive;
            }
            else
            {
                delay = timeToArrive - travelTime;
            }
            iTweenMoveTo.vectorPosition = (Vector3)projection;
            iTweenMoveTo.time = travelTime;
            iTweenMoveTo.delay = delay;
        }

        facing = march.direction;

        if (fsm != null && fsm.Fsm != null) { fsm.Fsm.Event(EVENT_TO_MARCH_STATE_ARRIVING); }
    }
    /// <summary>
    /// Returning marches hide the character; otherwise the march type decides whether it hides,
    /// faces down, or faces down-right, which the facing setter normalizes to about (0.71, -0.71).
    /// </summary>
    public virtual void OnArrived()
    {
        March march = ParentMarch.march;
        if (march.returning)
        {
            gameObject.SetActive(false);
        }
        else
        {
            animator.PlayIdleAnimation();

            if (march.marchType == MarchType.USER_DEFENSIVE || march.marchType == MarchType.USER_RALLY_JOIN)
            {
                gameObject.SetActive(false);
            }
            else if (march.marchType == MarchType.USER_SCOUTING || march.marchType == MarchType.USER_GATHERING)
            {
                facing = Vector2.down;
            }
            else if (march.marchType == MarchType.USER_CASTING)
            {
                facing = Vector2.down + Vector2.right;
            }
        }
    }

    public virtual void Spawn(Vector2 spawnPosition)
    {
        // Returns when already spawning or spawned, so a second call cannot restart the walk.
        if (FsmActiveStateEquals(SITE_STATE_SPAWNING) || FsmActiveStateEquals(SITE_STATE_SPAWNED)) { return; }

        if (fsm != null)
        {
            iTweenMoveTo iTweenMoveTo = (iTweenMoveTo)fsm.FsmStates[SITE_STATE_SPAWNING].Actions[3];
            iTweenMoveTo.space = Space.Self;
            iTweenMoveTo.transformPosition = parent;
            iTweenMoveTo.vectorPosition = (Vector3)spawnPosition;
            iTweenMoveTo.speed = March.DEFAULT_MARCH_SPEED * RealmLayoutTileController.TILE_SIZE;
        }

        // Faces the spawn point measured from the current local position, before the tween moves
        // it.
        facing = spawnPosition - (Vector2)transform.localPosition;

        if (fsm != null && fsm.Fsm != null) { fsm.Fsm.Event(EVENT_TO_SITE_STATE_SPAWNING); }
    }
    public virtual void OnSpawned(Vector2 spawnPosition)
    {

        if (FsmActiveStateEquals(SITE_STATE_SPAWNED)) { return; }

        facing = Vector2.down;

        if (fsm != null && fsm.Fsm != null)
        {
            fsm.Fsm.Event(EVENT_TO_SITE_STATE_SPAWNED);
            // Snaps onto the spawn position in case the tween stopped short of it.
            fsm.Fsm.GameObject.transform.localPosition = spawnPosition;
        }
    }

    public virtual void Hover()
    {
    }

    /// <summary>
    /// Returns false without changes when already deploying; otherwise records the opposing side's
    /// characters, faces and tweens toward deployPosition, and enters the deploying state.
    /// </summary>
    public virtual bool Deploy(Vector2 deployPosition, CombatSide side, float additionalDelay = 0, bool toEnter =false)
    {
        if (FsmActiveStateEquals(COMBAT_STATE_DEPLOYING)) { return false; }
        CombatActivityController combatController = ParentActivity as CombatActivityController;
        otherSideCharacters.Clear();
        // Attackers may target the defenders plus the titan when there is one; defenders may
        // target only offensive troops.
        if (side == CombatSide.ATTACKER)
        {
            for (int i = 0; i < combatController.defensiveTroops.Count; i++)
            {
                otherSideCharacters.Add(combatController.defensiveTroops[i]);
            }
            if (combatController.titan != null)
            {
                otherSideCharacters.Add(combatController.titan);
            }
        }
        else
        {
            for (int i = 0; i < combatController.offensiveTroops.Count; i++)
            {
                otherSideCharacters.Add(combatController.offensiveTroops[i]);
            }
        }

        Vector2 temp = deployPosition - (Vector2)transform.localPosition;
        // When already at the deploy point the direction would be zero, so the side decides:
        // attackers face up, defenders face down.
        if(temp.magnitude < 0.0001f)
        {
            facing = side == CombatSide.ATTACKER ? Vector2.up : Vector2.down;
        }
        else
        {
            facing = temp;
        }
       

        if (fsm != null)
        {
            iTweenMoveTo iTweenMoveTo = (iTweenMoveTo)fsm.FsmStates[COMBAT_STATE_DEPLOYING].Actions[3];
            iTweenMoveTo.space = Space.Self;
            iTweenMoveTo.transformPosition = parent;
            iTweenMoveTo.vectorPosition = (Vector3)deployPosition;
            iTweenMoveTo.speed = March.DEFAULT_MARCH_SPEED * RealmLayoutTileController.TILE_SIZE;
            // A random extra 0 to 0.5 seconds staggers characters deployed together.
            iTweenMoveTo.delay = (additionalDelay + Random.Range(0f, 0.5f));
            // With toEnter the deploy tween finishes by moving straight into the entering state,
            // whose tween is preset to the tile's upper centre.
            if (toEnter)
            {
                iTweenMoveTo.finishEvent = GetEvent(EVENT_TO_COMBAT_STATE_ENTERING);
                iTweenMoveTo toDeployIterson = (iTweenMoveTo)fsm.FsmStates[COMBAT_STATE_ENTERING].Actions[3];
                toDeployIterson.vectorPosition = (Vector3)RealmLayoutTileController.TILE_UPPER_CENTER;
                toDeployIterson.space = Space.Self;
                toDeployIterson.transformPosition = parent;
                toDeployIterson.speed = March.DEFAULT_MARCH_SPEED * RealmLayoutTileController.TILE_SIZE;
                toDeployIterson.delay = 0;
            }
            else
            {
                iTweenMoveTo.finishEvent = fsm.FsmEvents[10];
            }
            if (fsm.Fsm != null) { fsm.Fsm.Event(EVENT_TO_COMBAT_STATE_DEPLOYING); }
        }



        return true;
    }

    /// <summary>
    /// Picks an opponent from otherSideCharacters by three passes over the closest first: removable
    /// ones nobody targets, then any untargeted ones, then the nearest regardless.
    /// </summary>
    public virtual bool Target()
    {
        if (fsm != null && fsm.Fsm != null && !FsmActiveStateEquals(COMBAT_STATE_TARGETING)) { fsm.Fsm.Event(EVENT_TO_COMBAT_STATE_TARGETING); }

        // An existing live target is kept and pursued; no new search is made.
        if (HasTarget) { Run(); return true; }

        sortedTargets.Clear();
        foreach (var c in otherSideCharacters)
        {
            if (!(c.GetTargetGameObject() != null && !c.IsKilled)) continue;
            sortedTargets.Add(c);
        }
        // Sorted by horizontal distance only; from x = 0, candidates at x = -2, 1 and 3 order as
        // 1, -2, 3.
        sortedTargets.Sort(
            delegate (IRealmTarget c1, IRealmTarget c2)
            {
                float d1 = Mathf.Abs(transform.localPosition.x - c1.GetTargetTransform().localPosition.x);
                float d2 = Mathf.Abs(transform.localPosition.x - c2.GetTargetTransform().localPosition.x);
                return d1.CompareTo(d2);
            }
        );


        foreach (var c in sortedTargets)
        {
            if (!(c.ShouldBeRemoved && c.TargetedByCount <= 0)) continue;
            target = c;
            break;
        }

        //attack closest troop that nobody is attacking
        if (!HasTarget)
        {
            foreach (var c in sortedTargets)
            {
                if (!(c.TargetedByCount <= 0)) continue;
                target = c;
                break;
            }
        }

        //attack closest troop that is being attacked
        if (!HasTarget)
        {
            foreach (var c in sortedTargets)
            {
                target = c;
                break;
            }
        }


        CombatActivityController combatController = ParentActivity as CombatActivityController;
        // A found target is faced, told it is being targeted, and chased through Run.
        if (HasTarget)
        {
            facing = (Vector2)(target.GetTargetTransform().localPosition - transform.localPosition);
            target.SetTargetedBy((IRealmTarget)this);
            Run();
            return true;
        }
        else if (combatController != null 
            && combatController.combat != null
            && combatController.combat.completed 
            && combatController.combat.startTime == combatController.combat.endTime) 
        { 
            Celebrate(true, RealmLayoutTileController.TILE_UPPER_CENTER);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Without a target this falls back to Target and reports true; with one it points the running
    /// state's MoveTowards at it and attacks once in range.
    /// </summary>
    public virtual bool Run()
    {
        if (!HasTarget)
        {
            Target();
            return true;
        }

        if (fsm != null)
        {
            // The running state's fourth action must be a MoveTowards for this cast.
            MoveTowards moveTowards = (MoveTowards)fsm.FsmStates[COMBAT_STATE_RUNNING].Actions[3];
            moveTowards.targetObject = target.GetTargetGameObject();
            moveTowards.finishDistance = ATTACK_RANGE;
            moveTowards.maxSpeed = March.DEFAULT_MARCH_SPEED * RealmLayoutTileController.TILE_SIZE;
            if (fsm.Fsm != null && !FsmActiveStateEquals(COMBAT_STATE_RUNNING)) { fsm.Fsm.Event(EVENT_TO_COMBAT_STATE_RUNNING); }
        }
        if (target != null)
        {
            facing = (Vector2)(target.GetTargetTransform().localPosition - transform.localPosition);
        }

        if (TargetInRange)
        {
            Attack();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Plays an attack variation and hits the target through SetAttackedBy, which may make the
    /// target turn on this character; with no live target it searches again.
    /// </summary>
    public virtual bool Attack()
    {
        animator.UpdateAnimationVariation();

        if (fsm != null && fsm.Fsm != null && !FsmActiveStateEquals(COMBAT_STATE_ATTACKING)) { 

            fsm.Fsm.Event(EVENT_TO_COMBAT_STATE_ATTACKING); 
        }

        if (HasTarget)
        {
            facing = (Vector2)(target.GetTargetTransform().localPosition - transform.localPosition);
            target.SetAttackedBy((IRealmTarget)this);
            return false;
        }
        else
        {

            Target();
            return true;
        }
    }
    /// <summary>
    /// Marks the character dead before notifying, so the characters' own HasTarget and IsKilled
    /// checks already see it as killed when they retarget.
    /// </summary>
    public virtual void OnKilled()
    {
        animator.UpdateAnimationVariation();
        _isKilled = true;
        if (fsm != null && fsm.Fsm != null && !FsmActiveStateEquals(COMBAT_STATE_KILLED)) { fsm.Fsm.Event(EVENT_TO_COMBAT_STATE_KILLED); }
        // Re-sorts as an activity child so the corpse draws at the dead layer.
        animator.SetSortingOrder(true, RealmCharacterAnimator.ParentType.ACTIVITY);
        circleRenderer.enabled = false;

        foreach (var c in sortedTargets)
        {
            c.SetTargetKilled(this);
        }
    }
    /// <summary>
    /// Returns false when already celebrating; otherwise faces down, and the celebrating state's
    /// InvokeMethod calls Enter or Return after 4.5 seconds, whose tween has been set toward
    /// nextPosition.
    /// </summary>
    public virtual bool Celebrate(bool shouldEnter, Vector2 nextPosition)
    {
        if (FsmActiveStateEquals(COMBAT_STATE_CELEBRATING)) { return false; }

        if (fsm != null)
        {
            InvokeMethod invokeMethod = (InvokeMethod)fsm.FsmStates[COMBAT_STATE_CELEBRATING].Actions[2];
            // InvokeMethod finds the behaviour by this type name, so renaming the class silently
            // stops the follow-up call.
            invokeMethod.behaviour = "RealmCharacterController";
            invokeMethod.delay = 4.5f;
            iTweenMoveTo itweenMoveTo = null;

            if (shouldEnter)
            {
                invokeMethod.methodName = "Enter";
                itweenMoveTo = (iTweenMoveTo)fsm.FsmStates[COMBAT_STATE_ENTERING].Actions[3];
            }
            else
            {
                invokeMethod.methodName = "Return";
                itweenMoveTo = (iTweenMoveTo)fsm.FsmStates[COMBAT_STATE_RETURNING].Actions[3];
            }

            itweenMoveTo.vectorPosition = (Vector3)nextPosition;
            itweenMoveTo.space = Space.Self;
            itweenMoveTo.transformPosition = parent;
            itweenMoveTo.speed = March.DEFAULT_MARCH_SPEED * RealmLayoutTileController.TILE_SIZE;
            itweenMoveTo.delay = 0;
        }

        facing = Vector2.down;
        if (fsm != null && fsm.Fsm != null) { fsm.Fsm.Event(EVENT_TO_COMBAT_STATE_CELEBRATING); }
        return true;
    }
    public virtual void Enter()
    {
        if (fsm != null && fsm.Fsm != null && !FsmActiveStateEquals(COMBAT_STATE_ENTERING)) { fsm.Fsm.Event(EVENT_TO_COMBAT_STATE_ENTERING); }
        iTweenMoveTo itweenMoveTo = (iTweenMoveTo)fsm.FsmStates[COMBAT_STATE_ENTERING].Actions[3];
        // Faces the destination already stored in the entering tween by Celebrate or Deploy.
        facing = (Vector2)(itweenMoveTo.vectorPosition.Value - transform.localPosition);
    }
    public virtual void Return()
    {
        if (fsm != null && fsm.Fsm != null && !FsmActiveStateEquals(COMBAT_STATE_RETURNING)) { fsm.Fsm.Event(EVENT_TO_COMBAT_STATE_RETURNING); }
        iTweenMoveTo itweenMoveTo = (iTweenMoveTo)fsm.FsmStates[COMBAT_STATE_RETURNING].Actions[3];
        facing = (Vector2)(itweenMoveTo.vectorPosition.Value - transform.localPosition);
    }
    public virtual void OnEntered()
    {
        if (fsm != null && fsm.Fsm != null && !FsmActiveStateEquals(COMBAT_STATE_ENTERED)) { fsm.Fsm.Event(EVENT_TO_COMBAT_STATE_ENTERED); }

        CombatActivityController combatController = ParentActivity as CombatActivityController;
        // Only attackers reaching the tile tell the combat controller that looting has begun.
        if (side == CombatSide.ATTACKER && combatController != null) { combatController.OnOffensiveCharacterLooting(); }
    }

    public virtual void OnFsmStateChanged(FsmState state)
    {
        //NOTE: override this to check for state changes, and register for StateChanged event
    }
    /// <summary>
    /// Adapts the notifier's three-argument event to the virtual single-argument hook.
    /// </summary>
    private void OnFsmStateChanged(GameObject gameObject, Fsm fsm, FsmState newState)
    {
        OnFsmStateChanged(newState);
    }
    public override bool Destroy()
    {
        // Cancels any delayed ToLeavingState first so it cannot fire on an instance that has gone
        // back to the pool.
        CancelInvoke("ToLeavingState");
        bool result = base.Destroy();
        // Resets only when the base class accepts the release, clearing parent, identity and all
        // targeting collections so the next Setup starts fresh.
        if (result == true)
        {
            fsm.enabled = false;
            parent = null;
            side = CombatSide.NONE;
            troop = null;
            hero = null;
            animator.Reset();
            circleRenderer.enabled = false;
            target = null;
            otherSideCharacters.Clear();
            sortedTargets.Clear();
            targetedBy.Clear();
            toLeaving = false;
            offensiveToTent = false;

            AssetStore.Instance.ClearQueriedAssets(this);
        }
        return result;
    }
    #endregion Pool

    #region Utility Methods
    public bool FsmStateEquals(FsmState state, int stateIndex)
    {
        if (fsm == null || fsm.Fsm == null) { return false; }
        // Compares by reference against the state at that index in the FSM's state array.
        return (state == fsm.Fsm.States[stateIndex]);
    }
    public bool FsmActiveStateEquals(int stateIndex)
    {
        return FsmStateEquals(fsm.Fsm.ActiveState, stateIndex);
    }
    /// <summary>
    /// Resolves an event name to the FsmEvent object needed for an action's finishEvent; an unknown
    /// name throws from the dictionary lookup.
    /// </summary>
    protected FsmEvent GetEvent(string eventName)
    {
        if (eventIndices == null)
        {
            eventIndices = new System.Collections.Generic.Dictionary<string, int>();
            for (int i = 0; i < fsm.Fsm.Events.Length; i++)
            {
                eventIndices[fsm.Fsm.Events[i].Name] = i;
            }
        }
        int index = eventIndices[eventName];
        return fsm.Fsm.Events[index];
    }
    #endregion Utility Methods
}
