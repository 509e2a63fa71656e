/*
 * Adds combat flags to each animation state set by the base animator. Each setter calls the base
 * version first and then writes the win and attacking bools, so at most one of the two is true at
 * a time. Death also clears alive and fires the death trigger.
 */
using UnityEngine;
using JALMELIO;

public abstract class RealmCombatCharacterAnimator : RealmCharacterAnimator {
    protected RealmCombatCharacterAnimator() {}

    protected override void SetIdleAnimation(AnimatorParameterController animator) {
        base.SetIdleAnimation(animator);
        animator.SetBool("win", false);
        animator.SetBool("attacking", false);
    }

    protected override void SetMoveAnimation(AnimatorParameterController animator) {
        base.SetMoveAnimation(animator);
        animator.SetBool("win", false);
        animator.SetBool("attacking", false);
    }

    protected override void SetAttackAnimation(AnimatorParameterController animator) {
        base.SetAttackAnimation(animator);
        animator.SetBool("win", false);
        animator.SetBool("attacking", true);
    }

    protected override void SetDeathAnimation(AnimatorParameterController animator) {
        base.SetDeathAnimation(animator);
        animator.SetBool("win", false);
        animator.SetBool("attacking", false);
        // Alive is only ever cleared in this class; none of these setters sets it back to true.
        animator.SetBool("alive", false);
        animator.SetTrigger("death_trigger");
    }

    protected override void SetWinAnimation(AnimatorParameterController animator) {
        base.SetWinAnimation(animator);
        animator.SetBool("win", true);
        animator.SetBool("attacking", false);
    }
}
