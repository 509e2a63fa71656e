using UnityEngine;

/// <summary>
/// A settings asset with one instance: the asset of the type's name under Resources, or a new one
/// with its default values when the game ships none.
/// </summary>
public class SingletonScriptableObject<T> : ScriptableObject where T : ScriptableObject
{
	private static T _instance;

	public static T Instance
	{
		get
		{
			if (_instance == null)
			{
				_instance = Resources.Load<T>(typeof(T).Name);
				if (_instance == null)
				{
					_instance = ScriptableObject.CreateInstance<T>();
				}
			}
			return _instance;
		}
	}
}
