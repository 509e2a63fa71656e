using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps copies of a template object for reuse. GetObject hands out a returned copy when there is
/// one and makes a new one otherwise (only while grows is on, or while the pool is still empty);
/// a copy given back is switched off and waits under the pool. Reset takes every copy back.
/// </summary>
public class BaseObjectPool : MonoBehaviour
{
	public BasePoolableObject poolableObject;
	public bool grows = true;

	private readonly List<GameObject> available = new List<GameObject>();
	private readonly List<GameObject> inUse = new List<GameObject>();

	/// <summary>
	/// What the pool copies.
	/// </summary>
	protected virtual GameObject Template
	{
		get { return poolableObject != null ? poolableObject.gameObject : null; }
	}

	void Awake()
	{
		OnAwake();
	}

	protected virtual void OnAwake()
	{
	}

	/// <summary>
	/// Copies still handed out lose their link to the pool, so giving them back destroys them.
	/// </summary>
	protected virtual void OnDestroy()
	{
		foreach (GameObject obj in inUse)
		{
			if (obj != null)
			{
				BasePoolableObject poolable = obj.GetComponent<BasePoolableObject>();
				if (poolable != null)
				{
					poolable.AttachToPool(null);
				}
			}
		}
		inUse.Clear();
		available.Clear();
	}

	public GameObject GetObject()
	{
		GameObject obj = null;
		while (obj == null && available.Count > 0)
		{
			// Copies destroyed from outside are skipped.
			obj = available[available.Count - 1];
			available.RemoveAt(available.Count - 1);
		}

		if (obj == null)
		{
			if (!grows && (available.Count + inUse.Count) > 0)
			{
				return null;
			}
			obj = CreateObject();
			if (obj == null)
			{
				return null;
			}
		}

		inUse.Add(obj);
		obj.SetActive(true);
		BasePoolableObject poolable = obj.GetComponent<BasePoolableObject>();
		if (poolable != null)
		{
			poolable.Setup();
		}
		foreach (IPoolableLifecycleListener listener in GetListeners(obj))
		{
			listener.OnGrantedFromPool();
		}
		return obj;
	}

	public T GetObject<T>() where T : Component
	{
		GameObject obj = GetObject();
		return obj != null ? obj.GetComponent<T>() : null;
	}

	/// <summary>
	/// Takes back every copy handed out. A poolable copy goes back through its own Destroy, so it
	/// can let go of what it watched.
	/// </summary>
	public void Reset()
	{
		List<GameObject> handedOut = new List<GameObject>(inUse);
		foreach (GameObject obj in handedOut)
		{
			if (obj == null)
			{
				inUse.Remove(obj);
				continue;
			}
			BasePoolableObject poolable = obj.GetComponent<BasePoolableObject>();
			if (poolable != null)
			{
				poolable.Destroy();
			}
			if (inUse.Contains(obj))
			{
				ReturnObject(obj);
			}
		}
	}

	/// <summary>
	/// Switches the copy off and keeps it for the next GetObject. Returns false for an object this
	/// pool did not hand out.
	/// </summary>
	public bool ReturnObject(GameObject obj)
	{
		if (obj == null || !inUse.Remove(obj))
		{
			return false;
		}
		foreach (IPoolableLifecycleListener listener in GetListeners(obj))
		{
			listener.OnReturnToPool();
		}
		obj.SetActive(false);
		BasePoolableObject poolable = obj.GetComponent<BasePoolableObject>();
		if (poolable == null || poolable.reparentOnReturn)
		{
			obj.transform.SetParent(transform, false);
		}
		available.Add(obj);
		return true;
	}

	private GameObject CreateObject()
	{
		GameObject template = Template;
		if (template == null)
		{
			JALMELIO.Utility.Logging.LogError("{0}: no object to pool", JALMELIO.Utility.Logging.GetLogPrefix(this));
			return null;
		}
		GameObject obj = Instantiate(template, transform, false);
		obj.name = template.name;
		obj.SetActive(false);
		BasePoolableObject poolable = obj.GetComponent<BasePoolableObject>();
		if (poolable != null)
		{
			poolable.AttachToPool(this);
		}
		foreach (IPoolableLifecycleListener listener in GetListeners(obj))
		{
			listener.OnInitialized();
		}
		return obj;
	}

	internal static List<IPoolableLifecycleListener> GetListeners(GameObject obj)
	{
		List<IPoolableLifecycleListener> listeners = new List<IPoolableLifecycleListener>();
		foreach (MonoBehaviour behaviour in obj.GetComponents<MonoBehaviour>())
		{
			IPoolableLifecycleListener listener = behaviour as IPoolableLifecycleListener;
			if (listener != null)
			{
				listeners.Add(listener);
			}
		}
		return listeners;
	}
}
