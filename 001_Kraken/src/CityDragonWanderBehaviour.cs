using UnityEngine;
using DG.Tweening;
using System.Collections.Generic;
using JALMELIO.Extension;
using HutongGames.PlayMaker;
using System;

public class CityDragonWanderBehaviour : CityDragonBehaviour {
	readonly List<Vector3> path = new List<Vector3>();
	Vector3[] waypoints;
	Vector3 velocity;
	Vector3 facing;
	double steeringAngle;
	float speed;
	float turningSpeed;
	float prevZ;

	public override void OnEnter () {
		// Asks the controller to start wandering when there are too few waypoints, then checks the
		// count again.
		if (Controller.waypoints.Count < 2) {
			Controller.StartWander();
		}

		if (Controller.waypoints.Count < 2) {
			// With one waypoint the segment loop never runs, so only the exit leg toward x = ±10
			// is built.
			waypoints = new []{ Controller.transform.localPosition };
			MoveBetweenWaypoints();
		} else {
			waypoints = Controller.waypoints.ToArray();
            RandomizeWaypoints();
		    MoveBetweenWaypoints();
		}

		// Any earlier rotation tween is killed first so the 90 degree yaw is not fought by a
		// leftover tween.
		AnimationTransform.DOKill();
		Vector3 angles = AnimationTransform.localEulerAngles;
		angles.y = 90;
		AnimationTransform.DOLocalRotate(angles, 0.25f, RotateMode.Fast);
	}

	public override void OnExit () {
		// Killing the path tween also fires its OnKill, which calls Finish.
		GOTransform.DOKill();
	    Controller.EndWander();
	}

    /// <summary>
    /// Shuffles the waypoints and swaps the first two 
    /// if the first one lies too close to the current position.
    /// </summary>
	void RandomizeWaypoints() {
		waypoints.FisherYatesShuffle();
	    waypoints.FisherYatesShuffle();
	    waypoints.FisherYatesShuffle();

        // Needs at least two waypoints, which the caller guarantees on this branch.
        if (Vector3.Distance(GOTransform.localPosition, waypoints[0]) < 1.5f) {
		    // Swap first two waypoints to ensure dragon doesn't start too close to the goal endpoint
		    Vector3 swapWaypoint = waypoints[1];
		    waypoints[1] = waypoints[0];
		    waypoints[0] = swapWaypoint;
		}
	}

	const float ARC_SEGMENT_LENGTH_DEG = 22.5f;
	const float SEGMENT_LENGTH_FTS = 1f;
	/// <summary>
    /// Creates a circuitous path consisting of mostly straight 
    /// lines and arcs and then plays it as a speed-based path tween
	/// </summary>
	void MoveBetweenWaypoints() {
	    Vector3 currPos = GOTransform.localPosition;
		path.Clear ();
		prevZ = 0f;
		int k = 0; // COUNT OF TOTAL POSITIONS IN PATH
		int waypointCount = waypoints.Length;
		Vector3 vector;
		for (int i = 0; i < waypointCount - 1; i++) {
			Vector3 p1 = waypoints[i];
			// Each waypoint gets the flight altitude with ±0.25 of jitter, so successive segments
			// bob up and down.
			p1.z = -Controller.flightAltitude + UnityEngine.Random.Range(-0.25f, 0.25f);
            
			// ANGLE 1 FROM prev TO p1
			vector = p1 - currPos;
			// The -90 turns the heading into the angle on a unit circle around p1 where the arc
			// starts.
			float angle1 = Mathf.Atan2(vector.y, vector.x) * Mathf.Rad2Deg - 90;

			Vector3 p2 = waypoints[i + 1];
		    // The final segment's target is pushed to x = ±10 so the last arc heads off the map.
		    if (i == waypointCount - 2) { // adjust last dest outside of map bounds
		        p2.x = p2.x < 0 ? -10f : 10f;
		    }
			vector = p2 - p1;

			// ANGLE 2 FROM p1 TO p2
			float angle2 = Mathf.Atan2(vector.y, vector.x) * Mathf.Rad2Deg - 90;
			// Keeps angle2 at or above angle1 so the arc always sweeps counter-clockwise.
			if (angle2 < angle1) 
				angle2 += 360;

			// PROBABILITY-BASED (i.e. random) SPIRAL TECHNIQUE
			if (UnityEngine.Random.Range(0f, 1f) < .2f) angle2 += 360;

			// ARC 1 - STRAIGHT-LINE SEGMENT OUT FROM prev IN DIRECTION OF angle1
			Vector3 startPos1 = p1 + new Vector3(Mathf.Cos(angle1 * Mathf.Deg2Rad), Mathf.Sin (angle1 * Mathf.Deg2Rad), 0);
		    vector = startPos1 - currPos;
			// Two points per unit of length, e.g. 3.2 units gives k2 = 7.
			int k2 = (int) Math.Ceiling(vector.magnitude * 2);
		    vector /= k2;
		    // The first and last points are skipped because the arc ends and starts there already.
		    for (int m = 1; m < k2 - 1; m++) // Account for each end already follows a straight segment
		    {
		        path.Add(currPos + vector*m);
                k++;
		    }

		    // CIRCLE 2 - ARC-LENGTH-SEGMENTED SEGMENT FROM A2 (startPos1) THROUGH (ccw) ANGLE2
            int k3 = (int)Math.Ceiling((angle2 - angle1) / ARC_SEGMENT_LENGTH_DEG);
			// With fewer than 3 points a near-zero sweep would make thetaIncr undefined or send
			// the path backward.
			k3 = Math.Max(k3, 3); // at least 3 to prevent going backwards
            // Dividing by k3 - 1 puts both ends of the sweep on the path, e.g. a 90 degree sweep
            // gives k3 = 4 and a 30 degree step.
            float thetaIncr = (angle2 - angle1) / (k3 - 1);
			for (int j = 0; j < k3; j++) {
				float theta = angle1 + j * thetaIncr;
				path.Add (p1 + new Vector3(Mathf.Cos(theta * Mathf.Deg2Rad), Mathf.Sin(theta * Mathf.Deg2Rad), 0));
			    k++;
			}
            // The next segment starts where this arc ended. k always equals path.Count here.
            currPos = path[k - 1];
		}

        // extend the path with a straight-line segment towards the exit point

		// STRAIGHT-LINE - SEGMENT OUT FROM waypoints.last IN DIRECTION OF angle1a
        int waypointIndex = waypointCount - 1;
	    Vector3 endpoint = waypoints[waypointIndex];
		endpoint.z = -Controller.flightAltitude + UnityEngine.Random.Range(-0.25f, 0.25f);
	    endpoint.x = endpoint.x < 0 ? -10f : 10f; // to make sure dragon leaves map
        vector = endpoint - currPos;
		// Adding 180 points back toward currPos, so startPos1a lies one unit short of the exit
		// point.
		float angle1a = Mathf.Atan2(vector.y, vector.x) * Mathf.Rad2Deg + 180;
		Vector3 startPos1a = endpoint + new Vector3(Mathf.Cos (angle1a * Mathf.Deg2Rad), Mathf.Sin (angle1a * Mathf.Deg2Rad), 0);
        
        Vector3 currPosBeforeFinalArc = startPos1a;
        vector = currPosBeforeFinalArc - currPos;
        int k6 = (int)Math.Ceiling(vector.magnitude * 2);
        vector /= k6;
	    for (int m = 1; m < k6; m++)
	    {
	        path.Add(currPos + vector * m);
            k++;
	    }

		GOTransform.DOKill ();
		try {
            // Speed-based, so 1.25 is units per second, not a duration.
            GOTransform.DOLocalPath(path.ToArray(), 1.25f, PathType.CatmullRom, PathMode.TopDown2D, 10)
				.SetLookAt(0.001f / waypoints.Length)
				.SetEase(Ease.Linear)
				.SetSpeedBased()
				.SetOptions(false, AxisConstraint.None, AxisConstraint.None)
				.SetDelay(UnityEngine.Random.Range(0f, 0.5f))
                .OnWaypointChange(OnWaypointChanged)
                .OnKill(Finish)
				.Play();
		} catch (Exception) {
			Finish();
		}
	}

    public void OnWaypointChanged(int waypoint) {
        float z = Controller.transform.localPosition.z;
        float deltaz = z - prevZ;
        // Reads as gliding only while below z = 0 and rising by more than 0.025 since the last
        // waypoint.
        bool isGliding = prevZ < 0 && deltaz > 0.025f;
        Controller.animator.SetBool("gliding", isGliding);
        prevZ = z;
    }
}
