/*
 * Holds two public static short names, one for game, one for agent.
 */
namespace WebGameShellNet
{
    public class AllConfig
    {
        public static string GAMENAMESIMPLE = "game";//游戏简称
        public static string GAMENAMESIMPLEAGENT = "agent";//代理简称
    }
}
