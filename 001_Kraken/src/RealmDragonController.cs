/*
 * Drives a dragon character in realm combat. Setup loads its animator and, when the dragon sits
 * under an activity, also loads a ground particle effect and a breath particle effect. Both
 * effects stay hidden until the attacking state plays them. Hover, Target, Run and Attack send
 * events to the PlayMaker FSM unless it is already in the wanted state, and any FSM change to a
 * state other than attacking hides both effects again. The effects are created asynchronously, so
 * the play methods do nothing until their loads finish.
 */
using UnityEngine;
using HutongGames.PlayMaker;

[RequireComponent(typeof(RealmDragonAnimator))]
public class RealmDragonController : RealmCharacterController {
    private static readonly string GROUND_EFFECT_SUFFIX = "Ground";
    private static readonly string BREATH_EFFECT_SUFFIX = "Breath";

    public Transform attackEffect;
    
    public Transform groundPivot;
    public Transform breathPivot;
    private ParticleSystem groundEffect;
    private ParticleSystem breathEffect;
    private ParticleSystemWrapper groundEffectWrapper;
    private ParticleSystemWrapper breathEffectWrapper;

    public new RealmDragonAnimator animator {
        get { return base.animator as RealmDragonAnimator; }
    }

    protected override void OnUpdateFacing(Vector2 value) {
        base.OnUpdateFacing(value);
        // Vector2.Angle is unsigned (0 to 180), so facing left and facing right give the same
        // rotation. It is then snapped to 45-degree steps: facing (1, 0.2) gives about 101.3
        // degrees, and 101.3 / 45 = 2.25 rounds to 2, giving 90.
        float angle = Vector2.Angle(Vector2.down, value);
        angle = Mathf.Round(angle / 45f) * 45f;
        attackEffect.localRotation = Quaternion.Euler(new Vector3(0, 0, angle));
    }
    
    public override void Setup(GameObject parent, RealmCharacterType character, CombatSide side, params object[] parameters) {
        if (character == RealmCharacterType.Dragon) {
            // Expects parameters[0] to be a DisplayedHero; the fields read below need it to be
            // non-null.
            DisplayedHero hero = parameters[0] as DisplayedHero;
            InternalSetup(parent, character, side);

            animator.SetupAnimator(hero.heroType, hero.heroRank);
            
            this.hero = hero;
            name = hero.stats.name;
            
            // Must come after hero is assigned, because SetupAttackEffect reads it. Dragons with
            // no parent activity never load effects, so the play methods return early for them.
            if (ParentActivity != null) {
                SetupAttackEffect();
            }
        } else {
            base.Setup(parent, character, side, parameters);
        }
    }

    private void SetupAttackEffect() {
        AssetStore assetStore = AssetStore.Instance;
        
        string groundEffectAsset = assetStore.GetAssetName(AssetChannel.RealmDragon, hero.heroType, hero.heroRank, GROUND_EFFECT_SUFFIX);
        assetStore.GetAssetAsync<GameObject>(this, groundEffectAsset, delegate (GameObject groundEffectPrefab) {
            if (groundEffectPrefab != null) {
                // Instantiated at the origin and then parented with worldPositionStays false, so
                // the effect sits exactly at its pivot's local origin.
                GameObject ground = Instantiate(groundEffectPrefab, Vector3.zero, Quaternion.identity) as GameObject;
                ground.transform.SetParent(this.groundPivot, false);
                this.groundEffectWrapper = ground.GetComponent<ParticleSystemWrapper>();
                this.groundEffect = ground.GetComponent<ParticleSystem>();
                // Kept inactive until PlayGroundEffect turns it on during an attack.
                ground.SetActive(false);
            }
        });
        
        string breathEffectAsset = assetStore.GetAssetName(AssetChannel.RealmDragon, hero.heroType, hero.heroRank, BREATH_EFFECT_SUFFIX);
        assetStore.GetAssetAsync<GameObject>(this, breathEffectAsset, delegate (GameObject breathEffectPrefab) {
            if (breathEffectPrefab != null) {
                GameObject breath = Instantiate(breathEffectPrefab, Vector3.zero, Quaternion.identity) as GameObject;
                breath.transform.SetParent(this.breathPivot, false);
                breath.transform.localRotation = Quaternion.Euler(new Vector3(90, 0, 0));
                this.breathEffectWrapper = breath.GetComponent<ParticleSystemWrapper>();
                this.breathEffect = breath.GetComponent<ParticleSystem>();
                breath.SetActive(false);
            }
        });
    }

    protected virtual void ClearAttackEffect(bool destroy = false) {
        if (groundEffect != null) {
            // Destroy passes true, which removes the effects for good. An FSM change passes false,
            // which only hides them so the next attack can reuse them.
            if (destroy) {
                Destroy(this.groundEffect.gameObject);
            } else {
                this.groundEffect.gameObject.SetActive(false);
            }
        }

        if (breathEffect != null) {
            if (destroy) {
                Destroy(this.breathEffect.gameObject);
            } else {
                this.breathEffect.gameObject.SetActive(false);
            }
        }
    }

    public virtual void PlayGroundEffect() {
        // Plays only once the prefab has loaded and while the FSM is in the attacking state.
        if (groundEffect == null || !FsmActiveStateEquals(COMBAT_STATE_ATTACKING)) {
            return;
        }

        groundEffect.gameObject.SetActive(true);
        // Prefers the wrapper when present. Clearing before playing restarts the effect from empty
        // instead of adding to leftover particles.
        if (groundEffectWrapper != null) {
            groundEffectWrapper.Clear(true);
            groundEffectWrapper.Play(true);
        } else {
            groundEffect.Clear();
            groundEffect.Play();
        }
    }

    public virtual void StopGroundEffect() {

    }

    public virtual void PlayBreathEffect() {
        // Same rule as the ground effect: the effect must be loaded and the FSM must be attacking.
        if (breathEffect == null || !FsmActiveStateEquals(COMBAT_STATE_ATTACKING)) {
            return;
        }

        breathEffect.gameObject.SetActive(true);

        if (breathEffectWrapper != null) { 
            breathEffectWrapper.Clear(true);
            breathEffectWrapper.Play(true);
        } else {
            breathEffect.Clear();
            breathEffect.Play();
        }
    }

    public virtual void StopBreathEffect() {
    }

    public override void Hover() {
        if (fsm != null && fsm.Fsm != null && !FsmActiveStateEquals(SITE_STATE_HOVERING)) {
            fsm.Fsm.Event(EVENT_TO_SITE_STATE_HOVERING);
        }

        // Facing is reset to down every time, even when the FSM is already hovering.
        facing = Vector2.down;
    }

    public override bool Target() {
        // Does not interrupt an attack; it only moves into running from states other than running
        // and attacking. Always reports true.
        if (fsm != null && fsm.Fsm != null && !FsmActiveStateEquals(COMBAT_STATE_RUNNING) && !FsmActiveStateEquals(COMBAT_STATE_ATTACKING)) {
            fsm.Fsm.Event(EVENT_TO_COMBAT_STATE_RUNNING);
        }

        return true;
    }

    public override bool Run() {
        // Sends the attacking event rather than the running one, and always reports true.
        if (fsm != null && fsm.Fsm != null && !FsmActiveStateEquals(COMBAT_STATE_ATTACKING)) {
            fsm.Fsm.Event(EVENT_TO_COMBAT_STATE_ATTACKING);
        }

        return true;
    }

    public override bool Attack() {
        // Refreshes the animation variation before every attack request, even when the FSM is
        // already attacking.
        animator.UpdateAnimationVariation();

        if (fsm != null && fsm.Fsm != null && !FsmActiveStateEquals(COMBAT_STATE_ATTACKING)) {
            fsm.Fsm.Event(EVENT_TO_COMBAT_STATE_ATTACKING);
        }

        // Attackers turn toward the upper tile center and defenders toward the lower one. Facing
        // is that point minus the local position, so a dragon at (0, -1) facing (0, 1) points
        // straight up.
        Vector2 target = (side == CombatSide.ATTACKER) ? RealmLayoutTileController.TILE_UPPER_CENTER : RealmLayoutTileController.TILE_LOWER_CENTER;
        facing = target - (Vector2)transform.localPosition;

        return false;
    }

    public override void OnKilled() {
        base.OnKilled();
        // After death the sorting order is recalculated against the activity parent type.
        animator.SetSortingOrder(false, RealmCharacterAnimator.ParentType.ACTIVITY);
    }

    public override bool Destroy() {
        // Removes the effect objects before the base teardown runs.
        ClearAttackEffect(true);
        return base.Destroy();
    }

    public override void OnFsmStateChanged(FsmState state) {
        // Any state other than attacking hides the effects, so a breath cannot stay visible after
        // running or dying.
        if (fsm != null && fsm.Fsm != null && !FsmStateEquals(state, COMBAT_STATE_ATTACKING)) {
            ClearAttackEffect(false);
        }
    }
}
