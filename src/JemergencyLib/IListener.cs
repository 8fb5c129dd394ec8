/*
 * Callbacks for readiness, with a UDP-mode flag, and for each arriving JSON message.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace JemergencyLib
{
    public interface IListener
    {
        public void OnReady(bool udpMode);
        public void OnMessageArrive(IPEndPoint from, JsonObject data);
    }
}
