// The start: does the engine's part for the game (written by the start issue).
public static class Program
{
    public static int Main(string[] args) { return 0; }
}
