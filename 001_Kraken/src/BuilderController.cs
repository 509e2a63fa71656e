/*
 * Builder villager that, once assigned a land id, repeatedly repositions around that land and
 * works there until the land no longer has a construction; a landId of zero means unassigned. The
 * work cycle runs through the base warp. DoWorkUpdate waits out workDuration, picks a spot near
 * the land and calls SetMoveTowards. That call warps the builder and triggers the overridden
 * OnMoveArrived, which faces the building, sends startWork and draws a new duration. Land
 * selections from the city layout are observed from Start until Clean.
 */
using UnityEngine;

public class BuilderController : BaseCharacterController {
	public float workRange = 1.2f;
	public float runMultiplier;
	public float minWorkTime;
	public float maxWorkTime;
	public int landId { get; private set; }

	private Vector3 workPosition;
	private float workStartTime;
	private float workDuration;
	private int selectedLandId;

    /// <summary>
    /// A new work spot replaces the current one only if it is at least this far away; closer picks
    /// keep the old spot.
    /// </summary>
    private float MIN_WORK_POSITION_DIFF = 0.05f;

	protected override void Awake () {
        base.Awake();
		landId = 0;
		animator.SetBool("assigned", false);
	}

	protected virtual void Start () {
		if (SingletonBehaviour<CityLayoutController>.Instance != null) {
			// Subscribes in Start rather than OnEnable, so Clean must be called to unsubscribe.
			SingletonBehaviour<CityLayoutController>.Instance.ObserveLandSelections(OnLandSelected);
		}
	}

	public void Clean () {
		landId = 0;

		if (SingletonBehaviour<CityLayoutController>.Instance != null) {
			SingletonBehaviour<CityLayoutController>.Instance.RemoveLandSelectionObservation(OnLandSelected);
		}
	}

	public override void DoIdle () {
		base.DoIdle();
		// An assigned builder goes straight from idle back into work; an unassigned one faces
		// forward.
		if (landId != 0) {
			fsm.SendEvent(CHARACTER_START_WORK);
		} else {
			FaceForward();
		}
	}

	public override void DoMove () {
		base.DoMove();
	}

	public override void DoMoveUpdate () {
		base.DoMoveUpdate();
	}

	public override void DoWorkUpdate () {
        LandStore landStore = Singleton<LandStore>.Instance;
        // If the land exists and has a construction, the builder repositions once the work timer
        // expires; if the land is missing from the store, nothing happens.
        if (landStore.lands.ContainsKey(landId) && landStore.lands[landId].construction != null) {
            if (Time.time - workStartTime > workDuration) {
                Vector3 workPosition = SingletonBehaviour<VillageController>.Instance.GetRandomPositionAroundLand(landId, true, workRange);
                if ((workPosition - this.workPosition).magnitude >= MIN_WORK_POSITION_DIFF) {
                    this.workPosition = workPosition;    
                }
                // Moves even when the spot was not replaced, which restarts the work timer through
                // OnMoveArrived.
                SetMoveTowards(this.workPosition, moveSpeed * runMultiplier);
            }
        } else if (landId != 0 && landStore.lands.ContainsKey(landId) && landStore.lands[landId].construction == null) {
            //The land does not longer have a construction. Finish working.
            fsm.SendEvent(CHARACTER_END_WORK);
            // Clearing landId makes the next DoIdle face forward instead of resuming work.
            animator.SetBool("assigned", false);
            landId = 0;
        }
	}

	public override void DoReturnFromWork () {
		SetMoveTowards(SingletonBehaviour<VillageController>.Instance.builderSpawnPoint.position, moveSpeed);
	}

	public override void DoWork () {
		CityLayoutLandController landController = SingletonBehaviour<CityLayoutController>.Instance.GetLandController(landId);
		Vector3 direction = (landController.buildingLocation.position - transform.position).normalized;
		animator.SetBool("moving", false);
		// The direction floats are updated only when the current state on layer 0 isn't tagged
		// moving.
		if (!animator.GetCurrentAnimatorStateInfo(0).IsTag("moving")) {
			animator.SetFloat("direction_x", direction.x);
			animator.SetFloat("direction_y", direction.y);
		}
	}

	protected override void OnMoveArrived (bool arrived) {
		if (landId == 0) {
			SetIdle();
		}	else {
		    //Look at building when started working.
        	Vector3 goalPosition = SingletonBehaviour<CityLayoutController>.Instance.GetLandController(landId).buildingLocation.position + new Vector3(0, 0.85f, 0);
        	// Aims at 0.85 units above the building point. For a target straight above, atan2
        	// gives 90 degrees, and subtracting 90 gives a rotation of 0.
        	Vector3 vector = goalPosition - myTransform.position;
        	float angle = Mathf.Atan2(vector.y, vector.x) * Mathf.Rad2Deg;
        	myTransform.localRotation = Quaternion.AngleAxis(angle - 90, Vector3.forward);

			fsm.SendEvent(CHARACTER_START_WORK);
			workStartTime = Time.time;
			// Each arrival draws a new work length between minWorkTime and maxWorkTime.
			workDuration = Random.Range(minWorkTime, maxWorkTime);
		}
	}

	public void SetAssignedToLand (int landId) {
		LandStore landStore = Singleton<LandStore>.Instance;
		// Land ids unknown to the store are ignored, and the builder stays as it was.
		if (landStore.lands.ContainsKey(landId)) {
			this.landId = landId;
			animator.SetBool("assigned", true);
			fsm.SendEvent(CHARACTER_START_WORK);
			// Seeds the first work spot; repositioning only starts after DoWorkUpdate's timer
			// check.
			workPosition = SingletonBehaviour<VillageController>.Instance.GetRandomPositionAroundLand(landId, true, workRange);
			OnLandSelected(selectedLandId);
		}
	}

	public void OnLandSelected (int selectedLandId) {
		this.selectedLandId = selectedLandId;
	}
}
