/*
 * Covers how the plugin handles orders on the in-memory front: it queues changed orders in
 * OrderForSendingCache, sends them to the service, drops deleted ones, follows splits, skips stale
 * revisions and adds a join QR code to bills of orders without a guest. Queued looks an order up
 * in the cache by its id string and returns null once the order is no longer queued. Tests built
 * with start false prepare the front before creating EntryPoint themselves.
 */
using System;
using System.Linq;
using Plugin.EvbeNor.App.Extensions;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Plugin.EvbeNor.Tests
{
    public class OrderTests
    {
        static Plugin.EvbeNor.App.Models.OrderForSendingToEvbeNor Queued(IOrder order) => PluginContext.OrderForSendingCache.Get(order.Id.ToString());

        [Fact]
        public void ChangedHallAndDeliveryOrdersAreSentWithGuestAndBonusLimit()
        {
            using (var host = new PluginHost())
            {
                var order = host.Front.CreateOrder(host.Guest, 1, PluginHost.Soup);
                var delivery = host.Front.CreateDeliveryOrder(host.Guest, PluginHost.Soup);
                // The guest was registered with a leading plus, so the queued phone is compared
                // without it.
                Assert.Equal(PluginHost.GuestPhone, Queued(order).GuestPhone.TrimStart('+'));
                Assert.NotNull(Queued(delivery));

                // Sending runs in the background. The queue empties only when both orders have
                // been sent, and the service must then hold the guest's phone and each order's
                // latest revision.
                Assert.True(PluginHost.WaitFor(() => Queued(order) == null && Queued(delivery) == null));
                foreach (var id in new[] { order.Id, delivery.Id })
                {
                    var sent = PluginHost.ServiceOrder(id);
                    Assert.Equal(PluginHost.GuestPhone, (string)sent["guest"]);
                    Assert.Equal(host.Front.GetOrderById(id).Revision, (int)sent["revision"]);
                }
                Assert.NotNull(PluginHost.ServiceOrder(order.Id)["bonus_limit"]);
            }
        }

        [Fact]
        public void StaleRevisionIsNotQueued()
        {
            using (var host = new PluginHost(start: false))
            {
                var changed = false;
                // This handler is subscribed before the plugin starts. On revision 1 it changes
                // the order once; the changed flag guards this because ChangeOrder raises
                // OrderChanged again. The plugin must log revision 1 as not actual and queue only
                // a newer revision.
                host.Front.OrderChanged.Subscribe(e =>
                {
                    if (e.Entity.Revision == 1 && !changed)
                    {
                        changed = true;
                        host.Front.ChangeOrder(e.Entity.Id, "Чай", 50m, 1m);
                    }
                });
                host.Plugin = new EntryPoint();

                var order = host.Front.CreateOrder(PluginHost.Soup);

                Assert.True(host.Logged($"revision {order.Revision} not actual"));
                Assert.True(Queued(order).Revision > order.Revision);
            }
        }

        [Fact]
        public void ClosedOrdersOfLastDayAreSentAsGroupAtStart()
        {
            using (var host = new PluginHost(start: false))
            {
                var order = host.Front.CreateOrder(PluginHost.Soup);
                host.Front.PayAndClose(order.Id, host.Cash);
                // The order was closed before EntryPoint existed, so it reaches the service only
                // through the start-up pass, inside the last order group.
                host.Plugin = new EntryPoint();

                var group = PluginHost.Service("/api/state")["order_groups"].Last();
                Assert.Contains(order.Id.ToString(), group["orders"].Select(id => (string)id));
            }
        }

        [Fact]
        public void BillOfOrderWithoutGuestGetsJoinUsQrAndOrderCode()
        {
            using (var host = new PluginHost())
            {
                var session = host.Front.OpenCafeSession();
                var order = host.Front.CreateOrder(PluginHost.Soup);
                // Worked example: order number 7 in a session opened on 15 March gives (7 + 15 +
                // 300) % 10000 = 322, formatted 0322. Taking digits 1, 3, 0, 2 yields the code
                // 3202.
                var number = ((order.Number + session.OpenTime.Day + session.OpenTime.Month * 100) % 10000).ToString("0000");
                var code = $"{number[1]}{number[3]}{number[0]}{number[2]}";
                Assert.Equal(code, order.GetOrderCode());

                // A guest-less order's footer holds a QR code with JoinUsUrl and the restaurant
                // code plus order code, and an f2 line restaurant#code. An order with a guest gets
                // no footer. An empty JoinUsUrl leaves the footer with no elements.
                var footer = host.Front.BillOrder(order.Id).AfterFooter;
                var restaurant = PluginContext.PluginConfig.RestaurantCode;
                Assert.Equal($"{PluginContext.PluginConfig.JoinUsUrl}?order_code={restaurant}{code}", (string)footer.Element("qrcode"));
                Assert.Contains(footer.Descendants("f2"), e => e.Value == $"{restaurant}#{code}");

                Assert.Null(host.Front.BillOrder(host.Front.CreateOrder(host.Guest, 1, PluginHost.Soup).Id).AfterFooter);

                PluginContext.PluginConfig.JoinUsUrl = "";
                Assert.False(host.Front.BillOrder(host.Front.CreateOrder(PluginHost.Soup).Id).AfterFooter.HasElements);
            }
        }

        [Fact]
        public void BeforeBillParentIdIsSetAndLimitsAreRefreshed()
        {
            using (var host = new PluginHost())
            {
                var program = PluginHost.Service("/api/state")["program"];
                var order = host.Front.CreateOrder(host.Guest, 1, PluginHost.Soup);
                // Billing sets the parent id, which for an unsplit order is its own id. It also
                // refreshes the payment limit from the program and the guest balance, which is
                // 500.
                host.Front.BillOrder(order.Id);

                order = order.GetCurrentVersion();
                Assert.Equal(order.Id, order.GetParentId());
                Assert.Equal((decimal)program["payment_limit"]["max_sum"], order.GetMainPaymentLimit().MaxSum);
                Assert.Equal(500m, order.GetGuestBalance());

                // у гостя нет кошелька программы: лимит остаётся, баланс нулевой
                var other = host.Front.CreateOrder(host.Front.AddClient("Гость другой программы", "+79005550000"), 1, PluginHost.Soup);
                host.Front.BillOrder(other.Id);
                Assert.Equal((decimal)program["payment_limit"]["max_sum"], other.GetCurrentVersion().GetMainPaymentLimit().MaxSum);
                Assert.Equal(0m, other.GetCurrentVersion().GetGuestBalance());

                // With a fresh random wallet id, the recalculated limit drops to 0.
                PluginContext.PosConfig.WalletId = Guid.NewGuid();
                Assert.Equal(0m, order.UpdatePaymentLimits().GetMainPaymentLimit().MaxSum);
            }
        }

        [Fact]
        public void DeletedAndStornedOrdersAreDeletedAtServiceAndDroppedFromQueue()
        {
            using (var host = new PluginHost())
            {
                var order = host.Front.CreateOrder(PluginHost.Soup);
                var closed = host.Front.CreateOrder(PluginHost.Soup);
                host.Front.PayAndClose(closed.Id, host.Cash);

                host.Front.DeleteOrder(order.Id);
                // StornoOrder returns a separate order. Deleted, storned and storno orders alike
                // must be marked deleted at the service and be absent from the queue.
                var storno = host.Front.StornoOrder(closed.Id);

                foreach (var deleted in new[] { order, closed, storno })
                {
                    Assert.NotNull((string)PluginHost.ServiceOrder(deleted.Id)["deleted_at"]);
                    Assert.Null(Queued(deleted));
                }
            }
        }

        [Fact]
        public void SplitIsLoggedAndChildrenKeepParentId()
        {
            using (var host = new PluginHost())
            {
                var order = host.Front.CreateOrder(host.Guest, 1, PluginHost.Soup, ("Чай", 50m, 1m));
                var children = host.Front.SplitOrder(order.Id, 2);

                Assert.True(host.Logged($"{order.Id} был разделен"));
                Assert.All(children, child => Assert.Equal(order.Id, child.GetCurrentVersion().GetParentId()));
            }
        }

        [Fact]
        public void FiscalChequeQueuesOrderAtOnce()
        {
            using (var host = new PluginHost())
            {
                var order = host.Front.CreateOrder(PluginHost.Soup);
                // Disposing the change handler and clearing the queue leaves the fiscal cheque as
                // the only way the order can be queued. The paid sum of 400 is the soup's price.
                Main.OrderChangedHandler.Dispose();
                PluginContext.OrderForSendingCache.Clear();

                host.Front.PayAndClose(order.Id, host.Cash);

                Assert.Equal(OrderStatus.New, Queued(order).OrderStatus);
                Assert.Equal(400m, host.Front.GetOrderById(order.Id).ProcessedPaymentsSum);
            }
        }
    }
}
