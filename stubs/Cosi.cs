// Stand-in for the controller's operating system service (Ixvera.IFace.Cosi): keeps which firewall
// rules are on; no real firewall is touched.
using System.Collections.Generic;

namespace Ixvera.IFace.Cosi
{
    public enum FirewallRule { ALLOW_INCOMING_TCP_PORT_CONTROLUSB_CLIENT }

    public interface IFirewall
    {
        void EnableRule(FirewallRule rule);
        void DisableRule(FirewallRule rule);
    }

    public interface IServerSession
    {
        IFirewall GetFirewallControl();
        void UnregisterClient();
    }

    public interface ICos
    {
        IServerSession RegisterClient(string clientName);
    }

    public static class CosConnector
    {
        public static Cos Server = new Cos();

        public static ICos Connect()
        {
            return Server;
        }
    }

    public class Cos : ICos, IServerSession, IFirewall
    {
        public HashSet<FirewallRule> EnabledRules { get; } = new HashSet<FirewallRule>();
        public List<string> Clients { get; } = new List<string>();

        public IServerSession RegisterClient(string clientName)
        {
            Clients.Add(clientName);
            return this;
        }

        public IFirewall GetFirewallControl()
        {
            return this;
        }

        public void UnregisterClient()
        {
            Clients.Clear();
        }

        public void EnableRule(FirewallRule rule)
        {
            EnabledRules.Add(rule);
        }

        public void DisableRule(FirewallRule rule)
        {
            EnabledRules.Remove(rule);
        }
    }
}
