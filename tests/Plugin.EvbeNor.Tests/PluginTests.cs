/*
 * Checks the plugin's life cycle. At start it connects to the service and stores the reply; on
 * dispose it disconnects and closes the web server. With a refused token it keeps running, and its
 * workers start only on the main terminal. Count reads the length of a list in the service's
 * state. Listening tells whether anything accepts TCP connections on PluginHost.Port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Workers;
using Xunit;

namespace Plugin.EvbeNor.Tests
{
    public class PluginTests
    {
        static int Count(string list) => PluginHost.Service("/api/state")[list].Count();

        static bool Listening()
        {
            try
            {
                using (new TcpClient("localhost", PluginHost.Port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void StartConnectsAndStoresReplyThenDisposeDisconnects()
        {
            // The service's lists persist across tests, so counts are taken before the host starts
            // and only the difference is checked.
            var connects = Count("connects");
            var disconnects = Count("disconnects");
            var reply = PluginHost.Service("/api/state")["restaurant"];

            using (new PluginHost())
            {
                Assert.Equal(connects + 1, Count("connects"));
                Assert.Equal((string)reply["restaurant_code"], PluginContext.PluginConfig.RestaurantCode);
                Assert.Equal((string)reply["join_us_url"], PluginContext.PluginConfig.JoinUsUrl);
                Assert.Equal((int)reply["pos_port"], PluginContext.PosConfig.Port);
                Assert.True(PluginContext.PosConfig.IsEnabled);
                Assert.True(Listening());
            }

            Assert.Equal(disconnects + 1, Count("disconnects"));
            Assert.False(Listening());
        }

        [Fact]
        public void RefusedTokenLeavesConfigsAndKeepsPluginRunning()
        {
            var connects = Count("connects");
            using (var host = new PluginHost(token: "refused-token"))
            {
                // A refused token adds no connect, leaves the configs at their defaults and
                // disables POS, yet orders can still be created.
                Assert.Equal(connects, Count("connects"));
                Assert.Equal("", PluginContext.PluginConfig.RestaurantCode);
                Assert.False(PluginContext.PosConfig.IsEnabled);
                Assert.NotNull(host.Front.CreateOrder(PluginHost.Soup));
            }
        }

        [Fact]
        public void WorkersRunOnlyOnMainTerminal()
        {
            using (new PluginHost(isMainTerminal: false))
                Assert.False(Listening());
        }

        [Fact]
        public void CafeSessionOpeningLogsComponentsAnalysis()
        {
            using (var host = new PluginHost())
            {
                host.Front.OpenCafeSession();
                // The analysis is logged as one table line, and each component row must read True.
                var table = host.Front.Lines.Single(line => line.Contains("Имя теста"));
                Assert.Matches(@"Пользователь для плагина\s*\|\s*True", table);
                Assert.Matches(@"Бонусный тип\s*\|\s*True", table);
                Assert.Matches(@"Доступ к POS-серверу\s*\|\s*True", table);
            }

            // A cashier pin other than Consts.IikoUserPin makes the plugin-user row False when the
            // analysis is run directly.
            using (new PluginHost(pin: "0000"))
                Assert.Matches(@"Пользователь для плагина\s*\|\s*False", NecessaryComponentsAnalysisHelpers.RunAnalysis());
        }

        [Fact]
        public void OrderChangedHandlerRestartKeepsOneSubscription()
        {
            using (var host = new PluginHost())
            {
                // Even with the restart worker created, the order's change must be logged exactly
                // once, so a single subscription handles it.
                using (new OrderChangedHandlerRestartWorker(TimeSpan.FromDays(1)))
                {
                    var order = host.Front.CreateOrder(PluginHost.Soup);
                    Assert.Single(host.Front.Lines, line => line.Contains($"{order.Id} changed. Revision:{order.Revision}."));
                    Assert.NotNull(PluginContext.OrderForSendingCache.Get(order.Id.ToString()));
                }
            }
        }

        [Fact]
        public void CryptographyRoundTrip()
        {
            // A 32-character key and 16-character IV. The test only checks that encryption changes
            // the text and that decryption restores it.
            const string key = "0123456789abcdef0123456789abcdef", iv = "fedcba9876543210";
            var encrypted = Cryptography.Encrypt("Секрет 42", key, iv);

            Assert.NotEqual("Секрет 42", encrypted);
            Assert.Equal("Секрет 42", Cryptography.Decrypt(encrypted, key, iv));
        }
    }
}
