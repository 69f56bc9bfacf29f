// Stand-in for the Mycelium networking plug-in (another mod, not available here): mod messages polled every frame from
// an in-memory inbox (no Steam here).
using System.Collections.Generic;
using BepInEx;

namespace MyceliumNetworking
{
    [BepInPlugin("rugbugredfern.myceliumnetworking", "MyceliumNetworking", "1.1.17")]
    public class MyceliumNetworkingPlugin : BaseUnityPlugin
    {
        private void Update() { MyceliumNetwork.ReceiveMessages(); }
    }

    public static class MyceliumNetwork
    {
        public static readonly Queue<string> Inbox = new Queue<string>();
        public static readonly List<string> Received = new List<string>();

        // Takes the messages that arrived since the last poll.
        public static void ReceiveMessages()
        {
            while (Inbox.Count > 0) Received.Add(Inbox.Dequeue());
        }
    }
}
