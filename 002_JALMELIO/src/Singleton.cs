using System;
using System.Linq;
using JALMELIO.Utility;

/// <summary>
/// Holds the one instance of a plain (non-MonoBehaviour) class such as a store or a manager.
/// Nothing else constructs them: the first read of Instance (or _instance) creates it, and it is
/// registered with SingletonUtility so a restart can drop it and the next read builds a fresh one.
/// When T has a concrete subclass (BaseUserStore -> UserStore) the most derived one is built, so
/// Singleton&lt;BaseUserStore&gt; and UserStore.Instance share one object.
/// </summary>
public class Singleton<T> : IClearableSingleton where T : class
{
	private static T instance;
	private static bool creating = false;

	/// <summary>
	/// Clears this type's slot on a restart, also when the object kept there is cleared through
	/// another slot (Singleton&lt;UserStore&gt; and Singleton&lt;BaseUserStore&gt; hold the same store).
	/// </summary>
	private class Slot : IClearableSingleton
	{
		public void ClearSingletonInstance()
		{
			instance = null;
		}
	}

	private static readonly Slot slot = new Slot();

	/// <summary>
	/// The first object built fills the slot of the type it derives from, so a subclass built
	/// through its own Singleton is also the base type's instance.
	/// </summary>
	protected Singleton()
	{
		if (instance == null && this is T)
		{
			instance = this as T;
			SingletonUtility.RegisterSingleton(slot);
			SingletonUtility.RegisterSingleton(this);
		}
	}

	/// <summary>
	/// While the instance is being built a read answers the raw (null) field, so a constructor that
	/// checks or replaces _instance itself does not build a second one.
	/// </summary>
	protected static T _instance
	{
		get
		{
			if (instance == null && !creating)
			{
				CreateInstance();
			}
			return instance;
		}
		set
		{
			instance = value;
		}
	}

	public static T Instance
	{
		get { return _instance; }
	}

	private static void CreateInstance()
	{
		creating = true;
		try
		{
			Type type = FindInstanceType();
			T created = (T)Activator.CreateInstance(type, true);
			// A constructor may already have stored itself (or another instance); that one wins.
			if (instance == null)
			{
				instance = created;
			}
			SingletonUtility.RegisterSingleton(slot);
			SingletonUtility.RegisterSingleton(instance);
		}
		finally
		{
			creating = false;
		}
	}

	/// <summary>
	/// T itself when nothing derives from it; otherwise the concrete subclass that no other
	/// concrete subclass derives from.
	/// </summary>
	private static Type FindInstanceType()
	{
		Type baseType = typeof(T);
		Type[] candidates = baseType.Assembly.GetTypes()
			.Where(t => t != baseType && !t.IsAbstract && !t.ContainsGenericParameters && baseType.IsAssignableFrom(t))
			.ToArray();
		Type[] leaves = candidates.Where(t => !candidates.Any(other => other != t && t.IsAssignableFrom(other))).ToArray();
		if (leaves.Length == 0)
		{
			return baseType;
		}
		if (leaves.Length > 1)
		{
			Logging.LogWarning("Singleton<{0}>: several subclasses ({1}); using {2}", baseType.Name, string.Join(", ", leaves.Select(t => t.Name).ToArray()), leaves[0].Name);
		}
		return leaves[0];
	}

	/// <summary>
	/// Drops the stored instance when it is this one; the next read of Instance builds a new one.
	/// </summary>
	public virtual void ClearSingletonInstance()
	{
		if (object.ReferenceEquals(instance, this))
		{
			instance = null;
		}
	}
}
