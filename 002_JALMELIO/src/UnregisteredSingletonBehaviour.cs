using UnityEngine;

/// <summary>
/// A singleton MonoBehaviour that manages its own instance: subclasses set _instance themselves
/// (and keep themselves across scenes), and nothing registers it for clearing.
/// </summary>
public class UnregisteredSingletonBehaviour<T> : MonoBehaviour where T : MonoBehaviour
{
	protected static T _instance;
}
