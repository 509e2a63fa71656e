/// <summary>
/// Build version and commit identifier as constants, inlined into callers when compiled.
/// </summary>
public static class BuildInfo
{
  public const int version = 663445687;
  public const string commit = "bdb9621c11c72af3b840eabebd8485a55dda02e6";
}
