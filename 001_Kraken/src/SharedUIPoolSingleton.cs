/*
 * Scene-wide singleton that holds the shared object pools for prerequisite, attribute, title and
 * resource-cost displays. The first instance to wake becomes Instance. A later duplicate logs an
 * error, destroys the GameObjects of its pools and then destroys its own component.
 */
using UnityEngine;

public class SharedUIPoolSingleton : SingletonBehaviour<SharedUIPoolSingleton>
{
	public BaseObjectPool prerequisiteTextDisplayPool;
	public BaseObjectPool prerequisiteBasicDisplayPool;
	public BaseObjectPool prerequisiteSetDisplayPool;
	public BaseObjectPool attributeDisplayPool;
	public BaseObjectPool columnarAttributeDisplayPool;
	public BaseObjectPool listTitleDisplayPool;
	public BaseObjectPool resourceCostDisplayPool;

	private void Awake()
	{
		// Only the first instance keeps its pools. A duplicate must not leave its pool objects
		// behind in the scene.
		if (_instance == null)
		{
			Instance = this;
			return;
		}
		JALMELIO.Utility.Logging.LogError((object)"SharedUIPoolSingleton: another Instance already exists. Destroying myself.");
		SingletonBehaviour<SharedUIPoolSingleton>.Destroy(prerequisiteTextDisplayPool.gameObject);
		SingletonBehaviour<SharedUIPoolSingleton>.Destroy(prerequisiteBasicDisplayPool.gameObject);
		SingletonBehaviour<SharedUIPoolSingleton>.Destroy(prerequisiteSetDisplayPool.gameObject);
		SingletonBehaviour<SharedUIPoolSingleton>.Destroy(attributeDisplayPool.gameObject);
		SingletonBehaviour<SharedUIPoolSingleton>.Destroy(listTitleDisplayPool.gameObject);
		SingletonBehaviour<SharedUIPoolSingleton>.Destroy(resourceCostDisplayPool.gameObject);
		// Destroys only this component. The GameObject it sits on is not destroyed.
		SingletonBehaviour<SharedUIPoolSingleton>.Destroy(this);
	}
}
