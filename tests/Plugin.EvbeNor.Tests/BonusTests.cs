/*
 * Exercises the plugin's bonus features end to end through a PluginHost: reserving points against
 * a guest's balance, adding a bonus payment on the payment screen, checking a guest in by phone,
 * and marking orders with or without bonuses. Orders are built on the host's in-memory front. The
 * plugin's web server is reached over HTTP on PluginHost.Port, and its web socket through the
 * service's /api/ws/send route.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Plugin.EvbeNor.App.Extensions;
using Xunit;

namespace Plugin.EvbeNor.Tests
{
    public class BonusTests
    {
        /// <summary>
        /// Posts a JSON body to the plugin's local web server with a bearer key and returns the
        /// status code and parsed JSON reply. The key parameter lets a test send a wrong key. Calls
        /// block on Result, so each request finishes before the next assertion.
        /// </summary>
        static (int status, JObject body) Post(string route, object body, string key = PluginHost.Key)
        {
            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.Add("Authorization", "Bearer " + key);
                var response = http.PostAsync($"http://localhost:{PluginHost.Port}/{route}",
                    new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json")).Result;
                return ((int)response.StatusCode, JObject.Parse(response.Content.ReadAsStringAsync().Result));
            }
        }

        [Fact]
        public void PaymentScreenAddsBonusPaymentForOrderMarkedWithBonuses()
        {
            using (var host = new PluginHost())
            {
                // The guest's order holds one soup at 400, yet the bonus payment the payment
                // screen adds is only 300, the same as the stored points reserve.
                var order = host.Front.CreateOrder(host.Guest, 1, PluginHost.Soup).AsWithBonuses();
                order = host.Front.NavigateToPaymentScreen(order.Id);

                Assert.Equal(300m, order.Payments.Single(payment => payment.Type.Id == host.Bonus.Id).Sum);
                Assert.Equal(300m, order.GetPointsReserve());

                // A cash item of 50 is added in an edit session. Reopening the payment screen must
                // then show both payments: cash at 50 and bonus still at 300.
                var session = host.Front.CreateEditSession();
                session.AddPaymentItem(50m, null, host.Cash, order);
                host.Front.SubmitChanges(null, session);
                order = host.Front.NavigateToPaymentScreen(order.Id);
                Assert.Equal(50m, order.Payments.Single(payment => payment.Type.Id == host.Cash.Id).Sum);
                Assert.Equal(300m, order.Payments.Single(payment => payment.Type.Id == host.Bonus.Id).Sum);
            }
        }

        [Fact]
        public void PointsReserveIsBoundByLeftToPayBalanceOtherReservesAndProgramLimit()
        {
            using (var host = new PluginHost())
            {
                // Worked cases: a 400 soup is capped at 300, and a 120 tea at its own 120 left to
                // pay. Another order reserving 450 leaves 50, so the balance is 500, and raising
                // that reserve to 600 gives 0, not a negative reserve. A closed order reserves 0.
                Assert.Equal(300m, host.Front.CreateOrder(host.Guest, 1, PluginHost.Soup).CalcPointsReserve());
                Assert.Equal(120m, host.Front.CreateOrder(host.Guest, 1, ("Чай", 120m, 1m)).CalcPointsReserve());

                var other = host.Front.CreateOrder(host.Guest, 1, PluginHost.Soup).SetPointsReserve(450m);
                Assert.Equal(50m, host.Front.CreateOrder(host.Guest, 1, PluginHost.Soup).CalcPointsReserve());

                other.SetPointsReserve(600m);
                Assert.Equal(0m, host.Front.CreateOrder(host.Guest, 1, PluginHost.Soup).CalcPointsReserve());

                var paid = host.Front.CreateOrder(PluginHost.Soup);
                host.Front.PayAndClose(paid.Id, host.Cash);
                Assert.Equal(0m, host.Front.GetOrderById(paid.Id).CalcPointsReserve());
            }
        }

        [Fact]
        public void WebServerChecksInGuestAndMarksOrderWithBonuses()
        {
            using (var host = new PluginHost())
            {
                var order = host.Front.CreateOrder(PluginHost.Soup);
                // A wrong bearer key is refused with 401, and the order must stay without
                // customers.
                Assert.Equal(401, Post("checkin", new { order_id = order.Id, phone = PluginHost.GuestPhone }, "other-key").status);
                Assert.Empty(order.GetCurrentVersion().CustomerIds);

                // With the right key, check-in attaches the guest found by phone, stores a reserve
                // of 300 and reports that limit in the reply body.
                var (status, body) = Post("checkin", new { order_id = order.Id, phone = PluginHost.GuestPhone });
                Assert.Equal(200, status);
                Assert.Equal(300m, body.Value<decimal>("limit"));
                order = order.GetCurrentVersion();
                Assert.Equal(host.Guest.Id, order.CustomerIds.Single());
                Assert.Equal(300m, order.GetPointsReserve());

                Assert.Equal(200, Post("with_bonuses", new { order_id = order.Id }).status);
                Assert.True(order.CheckWithBonuses());
                Assert.Equal(200, Post("without_bonuses", new { order_id = order.Id }).status);
                Assert.False(order.CheckWithBonuses());

                // Error mapping: an unknown order id gives 404, an unregistered phone gives 400,
                // and an id that is not a GUID gives 400.
                Assert.Equal(404, Post("checkin", new { order_id = Guid.NewGuid(), phone = PluginHost.GuestPhone }).status);
                Assert.Equal(400, Post("checkin", new { order_id = order.Id, phone = "70000000000" }).status);
                Assert.Equal(400, Post("with_bonuses", new { order_id = "not-a-guid" }).status);
            }
        }

        [Fact]
        public void CheckInIntoSplitOrderReachesChildrenThroughParentId()
        {
            using (var host = new PluginHost())
            {
                var order = host.Front.CreateOrder(PluginHost.Soup, ("Чай", 50m, 1m));
                var children = host.Front.SplitOrder(order.Id, 2);

                // Check-in is sent with the parent's id after the split, yet every child must
                // receive the guest.
                Assert.Equal(200, Post("checkin", new { order_id = order.Id, phone = PluginHost.GuestPhone }).status);
                Assert.All(children, child => Assert.Equal(host.Guest.Id, child.GetCurrentVersion().CustomerIds.Single()));
            }
        }

        [Fact]
        public void WebSocketRequestsChangeOrderAndAnswerLimit()
        {
            using (var host = new PluginHost())
            {
                var order = host.Front.CreateOrder(PluginHost.Soup);
                JToken answer = null;

                // Service returns null on any non-success reply, so the first request is retried
                // until an answer arrives or WaitFor gives up.
                Assert.True(PluginHost.WaitFor(() => (answer = PluginHost.Service("/api/ws/send",
                    new { route = "checkin", @params = new { order_id = order.Id, phone = PluginHost.GuestPhone } })) != null));
                Assert.Equal(200, (int)answer["status"]);
                // The relayed answer carries the body as a JSON string, which is parsed again to
                // read the limit.
                Assert.Equal(300m, JObject.Parse((string)answer["body"]).Value<decimal>("limit"));
                Assert.Equal(host.Guest.Id, order.GetCurrentVersion().CustomerIds.Single());

                answer = PluginHost.Service("/api/ws/send", new { route = "with_bonuses", @params = new { order_id = order.Id } });
                Assert.Equal(200, (int)answer["status"]);
                Assert.True(order.CheckWithBonuses());
            }
        }
    }
}
