// The game server stand-in (written by the start issue).
public static class Program
{
    public static int Main(string[] args) { return 0; }
}
