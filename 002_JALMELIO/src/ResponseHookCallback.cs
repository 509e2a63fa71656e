/// <summary>
/// Hook callback that receives the typed response data.
/// </summary>
public delegate void ResponseHookCallback<T>(T reponseData);
