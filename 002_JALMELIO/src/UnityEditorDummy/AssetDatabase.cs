/*
 * Outside the editor, loading an asset by path only logs an error and returns null.
 */
using System;
using JALMELIO.Utility;
using UnityEngine;

namespace UnityEditorDummy
{
	public class AssetDatabase
	{
		public static UnityEngine.Object LoadAssetAtPath(string assetPath, Type type)
		{
			Logging.LogError("UnityEditorDummy: UnityEditor interface accessed while not in unity editor!");
			return null;
		}
	}
}
