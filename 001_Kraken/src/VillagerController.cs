/*
 * Villager built on BaseCharacterController: it moves immediately only while assigned and never
 * warps when stuck. On arrival it goes idle and, if a land of interest is set, tweens its rotation
 * to face a point below that land's building.
 */
using DG.Tweening;
using UnityEngine;

public class VillagerController : BaseCharacterController
{
    public float interestDistance = 1.2f;

    public float runMultiplier = 0.0f;

    private bool assigned;
    private float assignmentStartTime;
    private int landOfInterest;

    public SpriteRenderer shadow;
	
    protected override void Awake()
    {
        base.Awake();

        this.assigned = false;
        animator.SetBool("assigned", false);
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        this.FaceForward();
    }

    protected override bool ShouldMoveImmediately()
    {
        return this.assigned;
    }
    protected override bool ShouldWarpIfStuck()
    {
        return false;
    }

    public override void SetMoveTowards(Vector3 destination, float speed)
    {
        base.SetMoveTowards(destination, speed);
        // Kills running tweens on the transform without completing them, so a rotation tween from
        // an earlier arrival does not fight the new movement.
        gameObject.transform.DOKill(false);
    }

    protected override void OnMoveArrived(bool arrived)
    {
        base.OnMoveArrived(arrived);

        if (arrived)
        {
            animator.SetBool("assigned", false);

            SetIdle();

            if (landOfInterest > 0)
            {
                CityLayoutLandController landController = CityLayoutController.Instance.GetLandController(landOfInterest);
                // The point to face is three units below the building location.
                Vector3 characterLocation = landController.buildingLocation.position + new Vector3(0, -3f, 0);

                Vector3 adjDir = characterLocation - myTransform.position;
                float adjAngle = Mathf.Atan2(adjDir.y, adjDir.x) * Mathf.Rad2Deg;
                // Atan2 gives the angle from the x axis; subtracting 90 turns the local up axis
                // toward the target, so a target straight below (-90) gives a rotation of -180.
                Quaternion targetAngle = Quaternion.AngleAxis((adjAngle + -90) * 1, Vector3.forward);

                gameObject.transform.DOLocalRotate(targetAngle.eulerAngles, .4f, RotateMode.Fast);
            }

            // Cleared after every arrival so later arrivals do not rotate unless a land is set
            // again.
            landOfInterest = 0;
        }
    }

    private void CompletedFadeAnimation()
    {
        // Destroys the whole villager object, not just this component.
        Destroy(gameObject);
    }
}
