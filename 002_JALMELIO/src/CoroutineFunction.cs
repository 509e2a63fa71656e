using System.Collections;

/// <summary>
/// A method that makes a coroutine; CoroutineRunner keys running coroutines by it.
/// </summary>
public delegate IEnumerator CoroutineFunction();
