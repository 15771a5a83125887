// Stand-in for the controller service's server registry: a module registers the server it serves,
// other modules reach it by Connect() (null when none is registered).
namespace Ixvera.IFace
{
    public class Connector<TServer> where TServer : class
    {
        private static TServer smServer;

        public static void RegisterServer(TServer server)
        {
            smServer = server;
        }

        public static void UnregisterServer()
        {
            smServer = null;
        }

        public static TServer Connect()
        {
            return smServer;
        }
    }
}
