using UnityEngine;

/// <summary>
/// A pool of copies of any GameObject (pooledObject); the copies need no poolable component.
/// </summary>
public class ObjectPool : BaseObjectPool
{
	public GameObject pooledObject;

	protected override GameObject Template
	{
		get { return pooledObject != null ? pooledObject : base.Template; }
	}
}
