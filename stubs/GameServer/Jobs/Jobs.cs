// Stands in for the game server's endpoints of the player's jobs; each group of jobs is answered in a file of its own.
namespace GameServerStandIn
{
    /// <summary>The paths of the player's jobs, by group.</summary>
    public static partial class Jobs
    {
        public static void Register(GameServer server)
        {
            RegisterCity(server);
            RegisterRealm(server);
            RegisterSocial(server);
            RegisterMeta(server);
            RegisterCompetitions(server);
        }

        static partial void RegisterCity(GameServer server);
        static partial void RegisterRealm(GameServer server);
        static partial void RegisterSocial(GameServer server);
        static partial void RegisterMeta(GameServer server);
        static partial void RegisterCompetitions(GameServer server);
    }
}
