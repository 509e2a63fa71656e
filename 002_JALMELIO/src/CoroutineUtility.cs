using System.Collections;

public static class CoroutineUtility
{
	public delegate void IteratorCompletionCallback();

	public delegate IEnumerator IteratorCreator();

	/// <summary>
	/// Runs the iterator to its end, then calls the callback.
	/// </summary>
	public static IEnumerator IteratorWithCompletionCallback(IEnumerator iterator, IteratorCompletionCallback completionCallback)
	{
		if (iterator != null)
		{
			yield return iterator;
		}
		if (completionCallback != null)
		{
			completionCallback();
		}
	}

	/// <summary>
	/// The iterator is made when the coroutine starts.
	/// </summary>
	public static IEnumerator IteratorWithCompletionCallback(IteratorCreator iteratorCreator, IteratorCompletionCallback completionCallback)
	{
		return IteratorWithCompletionCallback(iteratorCreator != null ? iteratorCreator() : null, completionCallback);
	}
}
