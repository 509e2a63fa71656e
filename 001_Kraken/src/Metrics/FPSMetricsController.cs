/*
 * Measures average milliseconds per frame in separate contexts for the city and realm views.
 * Contexts are split by whether UI layers are open and, in the realm, by whether the camera is
 * panning. Camera, UI-stack and camera-position callbacks only mark the context set dirty;
 * LateUpdate rebuilds the set when dirty, then adds the frame length to every active context. A
 * context that has gathered 30 seconds of frame time flushes its average into a timing metric
 * queued on the shared client metrics. Frames are skipped while paused and for the first frame
 * after resume.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Utility;
using JALMELIO.Observation;

namespace Metrics
{
	public class FPSMetricsController : MonoBehaviour
	{
		/// <summary>
		/// Accumulates frame samples for one named timing metric and reuses the same ClientMetric
		/// for every flush.
		/// </summary>
		public class FPSMetricContext
		{
			public string Name
			{
				get
				{
					return metric.name;
				}
			}

			public FPSMetricContext(string name)
			{
				metric = new ClientMetric(name, 0, ClientMetric.MetricType.TIMING);
				accumulator = new AverageAccumulator();
				totalTime = TimeSpan.Zero;
			}

			public TimeSpan TotalTime
			{
				get
				{
					return totalTime;
				}
			}

			public void AddSample(TimeSpan span, float milliseconds)
			{
				totalTime += span;
				accumulator.AddSample(milliseconds);
			}

			/// <summary>
			/// The accumulator's average is cast to int, dropping any fraction, and then both the
			/// accumulator and the total time are reset. The same instance is returned each time,
			/// which works because AddMetric copies it.
			/// </summary>
			public ClientMetric Flush()
			{
				metric.value = (int)accumulator.Average;
				accumulator.Clear();
				totalTime = TimeSpan.Zero;
				return metric;
			}

			private TimeSpan totalTime;
			private ClientMetric metric;
			private AverageAccumulator accumulator;
		}

		/// <summary>
		/// ignoreAllFrames holds while paused, and ignoreLastFrame drops exactly one frame after
		/// resume.
		/// </summary>
		private bool ignoreAllFrames;
		private bool ignoreLastFrame;

		// Time per metric sample. Ideally this should line up to a capture time short enough to capture UI animations
		// and scrolling and city camera motion that won't skew a complete session's metrics. Note: the smaller this is, 
		// the more frequently metrics will get sent.
		private TimeSpan requiredSampleLength = TimeSpan.FromSeconds(30);

		/// <summary>
		/// Contexts fed by each frame, rebuilt by CalculateContext; the set holds at most two, an
		/// overall context plus one sub-case.
		/// </summary>
		private HashSet<FPSMetricContext> activeContexts = new HashSet<FPSMetricContext>();
		private FPSMetricContext cityOverallContext;
		private FPSMetricContext cityWithNoUIStackContext;
		private FPSMetricContext cityWithUIStackContext;
		private FPSMetricContext realmOverallContext;
		private FPSMetricContext realmIdleWithNoUIStackContext;
		private FPSMetricContext realmPanningWithNoUIStackContext;
		private FPSMetricContext realmWithUIStackContext;
		/// <summary>
		/// Dirty flag set by the callbacks and by LateUpdate, and cleared by CalculateContext after
		/// it rebuilds the set.
		/// </summary>
		private bool contextNeedsCalculation;
		private bool isCameraPositionSubscribed;
		private bool realmCameraPositionChanged;

		private void Start()
		{
			KrakenApplication.Instance.OnApplicationPaused += new Action(ApplicationWasPaused);
			KrakenApplication.Instance.OnApplicationResumed += new Action(ApplicationWasResumed);

			KrakenClientMetrics clientMetrics = KrakenApplication.Instance.clientMetrics;
			bool metricIncludesBuildNumber = true;
			bool metricIncludesDeviceModel = true;

			// Names get build and device prefixes from FormatMetricName, such as
			// build_123.Pixel_7.ms_per_frame.city_overall.
			cityOverallContext = new FPSMetricContext(clientMetrics.FormatMetricName("ms_per_frame.city_overall", metricIncludesBuildNumber, metricIncludesDeviceModel));
			cityWithNoUIStackContext = new FPSMetricContext(clientMetrics.FormatMetricName("ms_per_frame.city_with_no_ui_stack", metricIncludesBuildNumber, metricIncludesDeviceModel));
			cityWithUIStackContext = new FPSMetricContext(clientMetrics.FormatMetricName("ms_per_frame.city_with_ui_stack", metricIncludesBuildNumber, metricIncludesDeviceModel));

			realmOverallContext = new FPSMetricContext(clientMetrics.FormatMetricName("ms_per_frame.realm_overall", metricIncludesBuildNumber, metricIncludesDeviceModel));
			realmIdleWithNoUIStackContext = new FPSMetricContext(clientMetrics.FormatMetricName("ms_per_frame.realm_idle_with_no_ui_stack", metricIncludesBuildNumber, metricIncludesDeviceModel));
			realmPanningWithNoUIStackContext = new FPSMetricContext(clientMetrics.FormatMetricName("ms_per_frame.realm_panning_with_no_ui_stack", metricIncludesBuildNumber, metricIncludesDeviceModel));
			realmWithUIStackContext = new FPSMetricContext(clientMetrics.FormatMetricName("ms_per_frame.realm_with_ui_stack", metricIncludesBuildNumber, metricIncludesDeviceModel));
		}

		private void OnEnable()
		{
			NavigationController.Instance.ObserveCamera(OnCameraUpdate);
			KrakenScreenController.Instance.ObserveUIStack(OnUIStackUpdate);
		}

		private void OnDisable()
		{
			// The realm camera handler is detached only when it was attached and the realm view is
			// still active, and the instance checks skip controllers that are already gone.
			if (isCameraPositionSubscribed && NavigationController.Instance != null && NavigationController.Instance.inRealmView)
			{
				RealmCameraController realmCameraController = NavigationController.Instance.realmCameraController;
				if (realmCameraController != null)
				{
					realmCameraController.OnPositionChanged -= OnRealmCameraPositionChanged;
				}
				isCameraPositionSubscribed = false;
			}

			if (KrakenScreenController.Instance != null)
			{
				KrakenScreenController.Instance.RemoveUIStackObservation(OnUIStackUpdate);
			}

			if (NavigationController.Instance != null)
			{
				NavigationController.Instance.RemoveCameraObservation(OnCameraUpdate);
			}
		}

		private void CalculateContext()
		{
			// Skipping when clean keeps the set unchanged across frames where nothing changed.
			if (!contextNeedsCalculation)
			{
				return;
			}

			activeContexts.Clear();
			bool activityIndicatorVisible = ActivityIndicatorController.IsRunning;
			// While the activity indicator runs the set stays empty, so those frames are not
			// sampled; the same holds outside both the city and realm views.
			if (!activityIndicatorVisible)
			{
				NavigationController navigationController = NavigationController.Instance;
				int uiLayerCount = KrakenScreenController.Instance.GetUIStackCount();

				if (navigationController.inCityView)
				{
					activeContexts.Add(cityOverallContext);

					if (uiLayerCount <= 0)
					{
						activeContexts.Add(cityWithNoUIStackContext);
					}
					else
					{
						activeContexts.Add(cityWithUIStackContext);
					}
				}
				else if (navigationController.inRealmView)
				{
					activeContexts.Add(realmOverallContext);

					if (uiLayerCount <= 0)
					{
						// Panning is chosen when the camera moved since the last LateUpdate reset:
						// realm view, no UI and a moving camera give realmOverall plus
						// realmPanning.
						if (realmCameraPositionChanged)
						{
							activeContexts.Add(realmPanningWithNoUIStackContext);
						}
						else
						{
							activeContexts.Add(realmIdleWithNoUIStackContext);
						}
					}
					else
					{
						activeContexts.Add(realmWithUIStackContext);
					}
				}
			}

			contextNeedsCalculation = false;
		}

		private void OnCameraUpdate()
		{
			if (NavigationController.Instance.inRealmView)
			{
				// The position handler is attached once while the realm view stays active.
				if (!isCameraPositionSubscribed)
				{
					RealmCameraController realmCameraController = NavigationController.Instance.realmCameraController;
					realmCameraController.OnPositionChanged += OnRealmCameraPositionChanged;
				}
				isCameraPositionSubscribed = true;
			}
			else
			{
				isCameraPositionSubscribed = false;
			}

			contextNeedsCalculation = true;
		}

		private void OnUIStackUpdate()
		{
			contextNeedsCalculation = true;
		}

		private void OnRealmCameraPositionChanged()
		{
			realmCameraPositionChanged = true;
			contextNeedsCalculation = true;
		}

		private void ApplicationWasPaused()
		{
			// Do NOT sample frames during pause. If paused, the clock stops, and an arbitrarily
			// long time might have been spent until a single frame performs a medium-length
			// time; this would artificially reduce FPS.
			ignoreAllFrames = true;
		}

		private void ApplicationWasResumed()
		{
			ignoreAllFrames = false;

			// Don't sample immediately on resumption; the first frame after a pause is not representative.
			ignoreLastFrame = true;
		}

		private void LateUpdate()
		{
			if (ignoreAllFrames)
			{
				return;
			}

			if (ignoreLastFrame)
			{
				ignoreLastFrame = false;
				return;
			}

			CalculateContext();

			// Do calculations in float to avoid multiple conversions
			float lastFrameLengthMilliseconds = Time.unscaledDeltaTime * 1000f;
			TimeSpan lastFrameLength = TimeSpan.FromMilliseconds(lastFrameLengthMilliseconds);
			foreach (FPSMetricContext context in activeContexts)
			{
				try
				{
					context.AddSample(lastFrameLength, lastFrameLengthMilliseconds);
					// Each context flushes on its own, so the overall context and its sub-case
					// reach 30 seconds on different frames.
					if (context.TotalTime >= requiredSampleLength)
					{
						ClientMetric metric = context.Flush();
						KrakenApplication.Instance.clientMetrics.AddMetric(metric);
					}
				}
				catch (OverflowException)
				{
					// On overflow the partial data is discarded through Flush and is not queued.
					Logging.LogError(string.Format(
						"{0} metric accumulator overflowed trying to add sample {1}, clearing...",
						context.Name,
						lastFrameLengthMilliseconds));
					context.Flush();
				}
			}

			// Clear the flag set in the update callback, after the accumulators have all read it:
			if (realmCameraPositionChanged)
			{
				// Resetting the pan flag and marking the set dirty lets the next frame fall back
				// to the idle context once position changes stop.
				realmCameraPositionChanged = false;
				contextNeedsCalculation = true;
			}
		}
	}
}
