/*
 * Checks that a client plush takes the enemy filter from the host over the stub loopback. The
 * host's plush sits at 100, out of reach of the enemies at 3 and 4, and HostSends sends the host's
 * filter message by hand.
 */
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using VelreNia.Example;
using Xunit;

namespace VelreNia.Tests
{
    // A host and a client peer in one process: the host's plush answers the client's request. The
    // client has two plushes; the second one registers the shared handler last.
    public class NetworkTests
    {
        EnemyAI crawler, giant;
        NetworkManager host;
        PlushBehaviour hostPlush, clientPlush, otherPlush;

        // The host's config filters to Crawler; the client's own config, loaded after the answer, is empty.
        void HostAndClient(string hostSync = "true")
        {
            // Starting the client after the host's Load makes the client the Singleton for the
            // plushes created next.
            Harness.Load("[Enemies]", "EnemyFilter = Crawler", "[Network]", "HostSync = " + hostSync);
            host = NetworkManager.Singleton;
            hostPlush = Scene.Plush(new Vector3(100, 0, 0), 3f, 3f);
            FrameLoop.Step();
            Scene.Make("ClientNetworkManager", Vector3.zero).AddComponent<NetworkManager>().StartClient();
            clientPlush = Harness.Plush();
            otherPlush = Harness.Plush();
            crawler = Scene.Enemy<EnemyAI>("Crawler", new Vector3(3, 0, 0));
            giant = Scene.Enemy<EnemyAI>("Giant", new Vector3(4, 0, 0));
            clientPlush.ItemActivate(true, true);
            Harness.LoadPlugin();
        }

        void HostSends(string filter, int length)
        {
            // The payload is a 4-byte length followed by the UTF-8 text; the length is passed as a
            // separate argument.
            byte[] bytes = Encoding.UTF8.GetBytes(filter);
            using (var w = new FastBufferWriter(4 + bytes.Length, Allocator.Temp))
            {
                w.WriteValueSafe(in length);
                w.WriteBytesSafe(bytes);
                host.CustomMessagingManager.SendNamedMessageToAll("VelreNiaEnemyFilter", w, NetworkDelivery.Reliable);
            }
        }

        [Fact]
        public void TheClientFiltersByTheHostsFilter()
        {
            HostAndClient();
            FrameLoop.Run(2);
            // The client's own filter is empty, which freezes every enemy when sync is off, so
            // Giant staying free shows the host's Crawler filter was applied.
            Assert.True(crawler.agent.isStopped);
            Assert.False(giant.agent.isStopped);
        }

        [Fact]
        public void ABadLengthIsIgnoredAndNoHandlerListensWithoutSyncOrAfterTheLastDestroy()
        {
            HostAndClient();
            // A filter of 4097 characters is ignored by the client, so Giant stays free.
            string giants = "Giant" + new string(',', 4092);
            HostSends(giants, giants.Length);
            FrameLoop.Run(2);
            Assert.False(giant.agent.isStopped);

            // With the last-registered plush destroyed, the other plush's handler must still take
            // the next filter.
            Object.Destroy(otherPlush.gameObject);
            HostSends("Giant", 5);
            FrameLoop.Run(7);
            Assert.True(giant.agent.isStopped);

            Object.Destroy(clientPlush.gameObject);
            Object.Destroy(hostPlush.gameObject);
            // No plush is left to listen, so nothing logs the filter.
            HostSends("Ox", 2);
            Assert.DoesNotContain("host enemy filter = 'Ox'", Harness.Log);

            // With HostSync off, nothing is logged and the empty local filter freezes both
            // enemies.
            HostAndClient("false");
            Assert.DoesNotContain("host enemy filter", Harness.Log);
            FrameLoop.Run(2);
            Assert.True(crawler.agent.isStopped && giant.agent.isStopped);
        }
    }
}
