/*
 * Once the scene starts, loads the MainPostLoadServices prefab from Resources asynchronously and
 * instantiates it as a child of this object.
 */
using JALMELIO;
using System.Collections;
using UnityEngine;

public class MainPostLoadController : MonoBehaviour
{
	void Start ()
	{
		StartCoroutine(LoadExtraServices());
	}

	IEnumerator LoadExtraServices ()
	{
		var request = Resources.LoadAsync<GameObject>("Prefabs/Utility/MainPostLoadServices");
		yield return request;

		Instantiate(request.asset as GameObject, transform);
	}
}
