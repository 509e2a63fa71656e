using UnityEngine;

/// <summary>
/// A component of an object that comes from a pool. Destroy gives the object back to its pool
/// (or destroys it when its pool is gone); Setup runs each time the pool hands it out. An object
/// no pool made (one a prefab holds in place) is let go of where it is, for its holder to fill again.
/// </summary>
public class BasePoolableObject : MonoBehaviour
{
	/// <summary>
	/// When on, a returned object moves back under its pool; off leaves it where it is.
	/// </summary>
	public bool reparentOnReturn = true;

	protected BaseObjectPool parentPool;
	private bool madeByPool;

	internal void AttachToPool(BaseObjectPool pool)
	{
		madeByPool = true;
		Init(pool);
	}

	/// <summary>
	/// Runs once, when the pool makes the object.
	/// </summary>
	protected virtual void Init(BaseObjectPool parent)
	{
		parentPool = parent;
	}

	public virtual void Setup()
	{
	}

	/// <summary>
	/// Returns true when the object went back to its pool (or was let go of in place), false when it was destroyed.
	/// </summary>
	public virtual bool Destroy()
	{
		if (ReturnToPool())
		{
			return true;
		}
		if (!madeByPool)
		{
			foreach (IPoolableLifecycleListener listener in BaseObjectPool.GetListeners(gameObject))
			{
				listener.OnReturnToPool();
			}
			return true;
		}
		Destroy(gameObject);
		return false;
	}

	protected virtual bool ReturnToPool()
	{
		return parentPool != null && parentPool.ReturnObject(gameObject);
	}
}
