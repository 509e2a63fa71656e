/*
 * Drives a character's sprite animation on the realm map through one AnimatorParameterController.
 * It picks and loads an animator controller by character type, sets render sorting from what the
 * character is attached to, and sets the animator's facing, "moving" and "random" parameters. Each
 * public Play or Update method hands primaryAnimator to a protected virtual Set method, so a
 * subclass can change one state's parameters alone. Reset returns the character to an empty,
 * site-sorted state.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(AnimatorParameterController))]
public class RealmCharacterAnimator : MonoBehaviour
{
    public enum ParentType
    {
        SITE, MARCH, ACTIVITY
    }

    public LayeredRendererGroup rendererGroup;

    public AnimatorParameterController primaryAnimator;
    
    private SpriteRenderer spriteRenderer;

    /// <summary>
    /// Shared singleton asset source; requests made here pass this component as owner, which lets
    /// Reset release them.
    /// </summary>
    protected AssetStore assetStore
    {
        get
        {
            return AssetStore.Instance;
        }
    }

    #region Animation Management
    public static void SetupAnimator(AnimatorParameterController animator, RuntimeAnimatorController runtimeAnimatorController)
    {
        animator.runtimeAnimatorController = runtimeAnimatorController;
    }

    public void SetupAnimator(RuntimeAnimatorController runtimeAnimatorController)
    {
        SetupAnimator(primaryAnimator, runtimeAnimatorController);
        
        // Every newly applied controller puts the character back to site sorting, as if it were
        // alive and on a site.
        SetSortingOrder(false, ParentType.SITE);
    }

    public void SetupAnimator(RealmCharacterType characterType)
    {
        DeviceConfig.AssetDisplayConfig display = Singleton<ConfigStore>.Instance.DeviceConfig.realmCharacterDisplay;
        string assetName;

        // A missing display config or showUnique picks the asset named for this character type;
        // otherwise every type shares commonDisplayedAsset.
        if(display == null || display.showUnique)
        {
            assetName = assetStore.GetAssetName(AssetChannel.RealmCharacter,
                                                (int)characterType);
        }
        else
        {
            assetName = display.commonDisplayedAsset;
        }

        // Loading is asynchronous, so the controller and site sorting are applied only when the
        // callback runs, not when this method returns.
        assetStore.GetAssetAsync(this,
                                 assetName,
                                 (RuntimeAnimatorController animatorController) =>
                                 {
                                     SetupAnimator(animatorController);
                                 });
    }

    private void Awake()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
    }

    public virtual void SetSortingOrder(bool killed, ParentType type)
    {
        // killed takes precedence: a dead character gets the base object order whatever its parent
        // type.
        if (killed)
        {
            rendererGroup.sortingOrder = RealmHelper.GetObjectBaseSortingOrder();
        }
        else
        {
            switch (type)
            {
                case ParentType.SITE:
                    rendererGroup.sortingOrder = RealmHelper.GetSiteSortingOrder();
                    break;
                case ParentType.MARCH:
                    rendererGroup.sortingOrder = RealmHelper.GetMarchSortingOrder();
                    break;
                case ParentType.ACTIVITY:
                    rendererGroup.sortingOrder = RealmHelper.GetActivitySortingOrder();
                    break;
                default:
                    rendererGroup.sortingOrder = RealmHelper.GetObjectBaseSortingOrder();
                    break;
            }
        }
    }

    protected virtual void SetFacing(AnimatorParameterController animator, float x, float y)
    {
        animator.SetFloat("direction_x", x);
        animator.SetFloat("direction_y", y);
    }
    
    public virtual void UpdateFacing(float x, float y)
    {
        SetFacing(primaryAnimator, x, y);
        
        // Mirrors the character horizontally: scale x is 1 when x exceeds
        // -Mathf.Sin(MathUtils.PiOverEight), else -1; with x = -1 the test fails for any sine
        // value, so a character facing fully left is flipped.
        transform.localScale = new Vector3(x > -Mathf.Sin(MathUtils.PiOverEight) ? 1 : -1, 1, 1);
    }

    protected virtual void SetIdleAnimation(AnimatorParameterController animator)
    {
        animator.SetBool("moving", false);
    }

    public virtual void PlayIdleAnimation()
    {
        SetIdleAnimation(primaryAnimator);
    }

    protected virtual void SetMoveAnimation(AnimatorParameterController animator)
    {
        animator.SetBool("moving", true);
    }

    public virtual void PlayMoveAnimation()
    {
        SetMoveAnimation(primaryAnimator);
    }

    /// <summary>
    /// Attack, death and win only clear "moving" here; any further parameter changes are left to
    /// overrides.
    /// </summary>
    protected virtual void SetAttackAnimation(AnimatorParameterController animator)
    {
        animator.SetBool("moving", false);
    }

    public virtual void PlayAttackAnimation()
    {
        SetAttackAnimation(primaryAnimator);
    }

    protected virtual void SetDeathAnimation(AnimatorParameterController animator)
    {
        animator.SetBool("moving", false);
    }

    public virtual void PlayDeathAnimation()
    {
        SetDeathAnimation(primaryAnimator);
    }

    protected virtual void SetWinAnimation(AnimatorParameterController animator)
    {
        animator.SetBool("moving", false);
    }

    public virtual void PlayWinAnimation()
    {
        SetWinAnimation(primaryAnimator);
    }

    protected virtual void SetAnimationVariation(AnimatorParameterController animator)
    {
        // Feeds a value from 0 to 1 into the "random" parameter for the animator to vary on.
        animator.SetFloat("random", UnityEngine.Random.value);
    }

    public virtual void UpdateAnimationVariation()
    {
        SetAnimationVariation(primaryAnimator);
    }

    public void Reset()
    {
        spriteRenderer.sprite = null;
        primaryAnimator.Reset();
        rendererGroup.sortingOrder = RealmHelper.GetSiteSortingOrder();

        // Releases assets requested with this component as owner, including those from
        // SetupAnimator by character type.
        assetStore.ClearQueriedAssets(this);
    }
    #endregion
}
