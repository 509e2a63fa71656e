/*
 * Asset listing, per building id, the named audio parameters and the values they take when that
 * building is selected or not; BackgroundAudioStateController indexes melodyParameters by
 * buildingId and applies these values on each land selection.
 */
using UnityEngine;

public class CityBuildingAudioParameters : ScriptableObject
{
	[System.Serializable]
	public class ParameterSetting
	{
		[Tooltip("FMOD parameter name")]
		public string parameterName;

		[Tooltip("FMOD parameter value when the building is not selected")]
		public float deselectedParameterValue;

		/// <summary>
		/// A new entry switches its parameter from 0 when deselected to 1 when selected unless the
		/// values are changed in the asset.
		/// </summary>
		[Tooltip("FMOD parameter value when the building is selected")]
		public float selectedParameterValue = 1f;
	}

	[System.Serializable]
	public class MelodyParameter
	{
		[Tooltip("Name shown in editor just for convenience")]
		public string editorName;

		[Tooltip("Building ID from the database")]
		public int buildingId;

		[Tooltip("List of parameters which should be changed when the building is selected/deselected")]
		public ParameterSetting[] parameterSettings;
	}

	public MelodyParameter[] melodyParameters;
}
