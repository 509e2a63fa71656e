using UnityEngine;

/// <summary>
/// A MonoBehaviour with one live instance. Subclasses usually set Instance in their own Awake;
/// when none has, the first read looks the object up among the loaded ones.
/// </summary>
public class SingletonBehaviour<T> : MonoBehaviour where T : MonoBehaviour
{
	protected static T _instance;

	/// <summary>
	/// A destroyed instance compares equal to null, so it is looked up again.
	/// </summary>
	public static T Instance
	{
		get
		{
			if (_instance == null)
			{
				_instance = FindObjectOfType<T>();
			}
			return _instance;
		}
		set
		{
			_instance = value;
		}
	}

	/// <summary>
	/// Forgets the instance when it is this object.
	/// </summary>
	protected virtual void OnDestroy()
	{
		if (object.ReferenceEquals(_instance, this))
		{
			_instance = null;
		}
	}
}
