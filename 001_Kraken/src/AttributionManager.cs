/*
 * A MonoBehaviour whose Awake hook runs no code, so adding it to an object changes nothing.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Kraken.Utility;
using UnityEngine.UI;
using Facebook.Unity;
using Newtonsoft.Json;


public class AttributionManager : MonoBehaviour
{
	public void Awake()
	{
		
	}
}
