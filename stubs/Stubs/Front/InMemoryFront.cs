// Stand-in for iikoFront itself: an in-memory front behind the Resto.Front.Api stand-in; its host actions raise what iikoFront raises.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Security.Authentication;
using System.Threading;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using ItemSpec = (string product, decimal price, decimal amount);

namespace Stubs.Front
{
    public class InMemoryFront : IOperationService, INotificationService, IPluginIntegrationService, ILicensingService, ILog, IBillChequePrintingNotification
    {
        readonly string _configsDirectory;
        readonly Terminal _terminal;
        readonly Restaurant _restaurant = new Restaurant { Name = "Demo restaurant", CompanyName = "Demo company", DepartmentCode = "D-001" };
        readonly CashRegister _cashRegister = new CashRegister { Name = "Cash register 1" };
        readonly ViewManager _view = new ViewManager();
        readonly List<User> _users = new();
        readonly List<IPaymentType> _paymentTypes = new();
        readonly List<Client> _clients = new();
        readonly List<ICafeSession> _sessions = new();
        readonly List<IChequeTaskProcessor> _processors = new();
        readonly List<Func<Guid, BillCheque>> _billHandlers = new();
        readonly Dictionary<Guid, Order> _orders = new();
        readonly List<string> _lines = new();
        int _number;
        Guid? _onScreen;

        readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new();
        readonly Subject<(IOrder, IUser, IOperationService, IViewManager)> _beforeOrderBill = new();
        readonly Subject<(IOrder, Guid[], IUser)> _orderSplitted = new();
        readonly Subject<(IOrder, IUser)> _orderStorned = new(), _beforeDeleteOrder = new();
        readonly Subject<(IReceiptPrinter, IViewManager)> _cafeSessionOpening = new();
        readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> _navigating = new();

        public InMemoryFront(string configsDirectory, bool isMainTerminal = true)
        {
            _configsDirectory = Directory.CreateDirectory(configsDirectory).FullName;
            _terminal = new Terminal { Name = "Front terminal 1", IsMainTerminal = isMainTerminal };
        }

        public void Install()
        {
            PluginContext.Log = this;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
            PluginContext.Services = null;
            PluginContext.Licensing = this;
        }

        // Setup.
        public IUser AddUser(string name, string pin) => Add(_users, new User { Name = name, Pin = pin });
        public IPaymentType AddPaymentType(string name) => Add(_paymentTypes, new PaymentType { Name = name });
        public IClient AddClient(string name, string phone) =>
            Add(_clients, new Client { Name = name, Phones = new[] { new Phone { Value = phone, IsMain = true } } });

        // ILog: the console and Lines.
        public string[] Lines { get { lock (_lines) return _lines.ToArray(); } }
        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception e) => Write("ERROR", message + Environment.NewLine + e);

        void Write(string level, string message)
        {
            var line = $"{DateTime.Now:HH:mm:ss.fff} {level} {message}";
            lock (_lines) _lines.Add(line);
            Console.WriteLine(line);
        }

        // iiko's licence server refuses every module.
        public bool IsModuleLicensed(int moduleId) => false;
        public string GetConfigsDirectoryPath() => _configsDirectory;

        // IOperationService.
        public ITerminal GetHostTerminal() => _terminal;
        public IRestaurant GetHostRestaurant() => _restaurant;
        public ITerminalSettings GetHostTerminalSettings() => _terminal;

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeDeletedItems = false)
        {
            lock (_orders) return _orders.Values.Where(o => includeDeleted || o.Status != OrderStatus.Deleted).OrderBy(o => o.Number).ToList();
        }

        public IOrder GetOrderById(Guid id) => Find(id);
        public IOrder TryGetOrderById(Guid id) { lock (_orders) return _orders.TryGetValue(id, out var o) ? o : null; }
        public IClient GetClientById(Guid id) => TryGetClientById(id) ?? throw new EntityNotFoundException(id, typeof(IClient));
        public IClient TryGetClientById(Guid id) => Snapshot(_clients).FirstOrDefault(c => c.Id == id);
        public IClient TryGetClientByPhone(ICredentials credentials, string phone) =>
            Snapshot(_clients).FirstOrDefault(c => c.Phones.Any(p => Digits(p.Value) == Digits(phone)));
        public ICredentials AuthenticateByPin(string pin) =>
            Snapshot(_users).FirstOrDefault(u => u.Pin == pin) ?? throw new AuthenticationException("No user has this PIN.");
        public IReadOnlyList<IPaymentType> GetPaymentTypes() => Snapshot(_paymentTypes);
        public IReadOnlyList<ICafeSession> GetCafeSessions() => Snapshot(_sessions);
        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            foreach (var g in ((EditSession)editSession).Changes.GroupBy(c => c.OrderId))
                Apply(g.Key, o => { foreach (var c in g) c.Change(o); });
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            string value = null;
            ((Order)TryGetOrderById(order.Id))?.Data.TryGetValue(key, out value);
            return value;
        }

        public void AddClientToOrder(ICredentials credentials, IOrder order, IClient client) =>
            Apply(order.Id, o => o.CustomerIds = o.CustomerIds.Union(new[] { client.Id }).ToList());

        public void TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> editAction)
        {
            if (_onScreen == null)
                throw new NotSupportedException("No order is open on the screen.");
            editAction((Find(_onScreen.Value), this, _view));
        }

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor) => Register(_processors, processor);

        // INotificationService.
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;
        public IObservable<(IOrder order, IUser user, IOperationService os, IViewManager vm)> BeforeOrderBill => _beforeOrderBill;
        public IBillChequePrintingNotification BillChequePrinting => this;
        public IObservable<(IOrder order, Guid[] childOrderIds, IUser user)> OrderSplittedByCashRegisters => _orderSplitted;
        public IObservable<(IOrder order, IUser user)> OrderStorned => _orderStorned;
        public IObservable<(IOrder order, IUser user)> BeforeDeleteOrder => _beforeDeleteOrder;
        public IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening => _cafeSessionOpening;
        public IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => _navigating;
        IDisposable IBillChequePrintingNotification.Subscribe(Func<Guid, BillCheque> handler) => Register(_billHandlers, handler);

        // Host actions: what a cashier's work makes iikoFront do.
        public IOrder CreateOrder(params ItemSpec[] items) => CreateOrder(null, 1, items);

        public IOrder CreateOrder(IClient customer, int guestCount, params ItemSpec[] items) =>
            Raise(NewOrder(new Order { CustomerIds = customer == null ? new Guid[0] : new[] { customer.Id } }, guestCount, items));

        public IDeliveryOrder CreateDeliveryOrder(IClient client, params ItemSpec[] items) =>
            (IDeliveryOrder)Raise(NewOrder(new DeliveryOrder
            {
                Client = client,
                Phone = client.Phones.FirstOrDefault(p => p.IsMain)?.Value,
                DeliveryStatus = DeliveryStatus.New
            }, 1, items));

        public IOrder ChangeOrder(Guid orderId, string product, decimal price, decimal amount) =>
            Apply(orderId, o => o.Items = o.Items.Append(Item((product, price, amount))).ToList());

        public BillCheque BillOrder(Guid orderId)
        {
            _beforeOrderBill.OnNext((Find(orderId), Cashier, this, _view));
            Apply(orderId, o => o.Status = OrderStatus.Bill);
            var footers = Snapshot(_billHandlers).Select(h => h(orderId)?.AfterFooter).Where(f => f != null).ToList();
            return new BillCheque { AfterFooter = footers.Any() ? new XElement("doc", footers.SelectMany(f => f.Nodes())) : null };
        }

        public IOrder NavigateToPaymentScreen(Guid orderId)
        {
            _navigating.OnNext((Find(orderId), _cashRegister, this, _view, _view));
            return Find(orderId);
        }

        public IOrder PayAndClose(Guid orderId, IPaymentType type)
        {
            var task = new ChequeTask { OrderId = orderId, Sum = Find(orderId).ResultSum };
            var processors = Snapshot(_processors);
            foreach (var p in processors)
                p.BeforeDoCheckAction(task, _cashRegister, _view);
            // The fiscal cheque: the order's payments are processed and the rest is paid with the given type.
            Apply(orderId, o =>
            {
                var rest = o.ResultSum - o.Payments.Sum(p => p.Sum);
                o.Payments = o.Payments.Select(p => ((Payment)p).Processed())
                    .Concat(rest > 0 ? new[] { new Payment { Type = type, Sum = rest, IsProcessed = true } } : new Payment[0]).ToList();
            });
            foreach (var p in processors)
                p.AfterDoCheckAction(task, _cashRegister, _view);
            return Apply(orderId, o => o.Status = OrderStatus.Closed);
        }

        public IOrder DeleteOrder(Guid orderId)
        {
            _beforeDeleteOrder.OnNext((Find(orderId), Cashier));
            return Apply(orderId, o => o.Status = OrderStatus.Deleted);
        }

        public IOrder StornoOrder(Guid orderId)
        {
            var source = Find(orderId);
            var storno = Raise(NewOrder(new Order
            {
                Status = OrderStatus.Closed,
                StornedOrderId = orderId,
                CustomerIds = source.CustomerIds,
                Payments = source.Payments.Select(p => new Payment { Type = p.Type, Sum = -p.Sum, IsProcessed = true }).ToList()
            }, source.Guests.Count, source.Items.OfType<IOrderProductItem>().Select(i => (i.Product.Name, i.Product.Price, -i.Amount)).ToArray()));
            _orderStorned.OnNext((storno, Cashier));
            return storno;
        }

        public IReadOnlyList<IOrder> SplitOrder(Guid orderId, int parts)
        {
            var parent = Find(orderId);
            var children = Enumerable.Range(0, parts).Select(n =>
            {
                var c = parent.Copy();
                c.Id = Guid.NewGuid();
                c.Number = Interlocked.Increment(ref _number);
                c.Revision = 1;
                c.Items = parent.Items.Where((_, i) => i % parts == n).ToList();
                c.Payments = new IPaymentItem[0];
                c.Data = new Dictionary<string, string>(parent.Data);
                return Store(c);
            }).ToList();
            lock (_orders) _orders.Remove(orderId);
            children.ForEach(c => Raise(c));
            _orderSplitted.OnNext((parent, children.Select(c => c.Id).ToArray(), Cashier));
            return children;
        }

        public ICafeSession OpenCafeSession()
        {
            var session = new CafeSession { OpenTime = DateTime.Now };
            lock (_sessions)
            {
                session.Number = _sessions.Count + 1;
                _sessions.Add(session);
            }
            _cafeSessionOpening.OnNext((_cashRegister, _view));
            return session;
        }

        public void OpenOnScreen(Guid orderId) => _onScreen = Find(orderId).Id;
        public void CloseScreen() => _onScreen = null;

        IUser Cashier => Snapshot(_users).FirstOrDefault();

        Order Find(Guid id) => (Order)TryGetOrderById(id) ?? throw new EntityNotFoundException(id, typeof(IOrder));

        Order NewOrder(Order o, int guestCount, ItemSpec[] items)
        {
            o.Number = Interlocked.Increment(ref _number);
            o.Guests = Enumerable.Range(1, guestCount).Select(i => new Guest { Name = "Guest " + i }).ToList();
            o.Items = items.Select(Item).ToList();
            return Store(o);
        }

        static IOrderRootItem Item(ItemSpec i) =>
            new ProductItem { Product = new Product { Name = i.product, Price = i.price }, Amount = i.amount };

        // Every change is applied to a copy: a new snapshot with Revision + 1, then OrderChanged.
        Order Apply(Guid id, Action<Order> change)
        {
            Order o;
            lock (_orders)
            {
                o = Find(id).Copy();
                change(o);
                o.Revision++;
                _orders[id] = o;
            }
            return Raise(o);
        }

        Order Store(Order o)
        {
            lock (_orders) _orders[o.Id] = o;
            return o;
        }

        Order Raise(Order o)
        {
            _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(o));
            return o;
        }

        static T Add<T>(List<T> list, T item)
        {
            lock (list) list.Add(item);
            return item;
        }

        static T[] Snapshot<T>(List<T> list) { lock (list) return list.ToArray(); }

        static IDisposable Register<T>(List<T> list, T item)
        {
            Add(list, item);
            return Disposable.Create(() => { lock (list) list.Remove(item); });
        }

        static string Digits(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());
    }
}
