/*
 * Registers the plugin's services in a Ninject kernel. Front API services are bound by method
 * without a scope, so every resolution reads the static front context again. Everything else is a
 * singleton that lives as long as the kernel that made it. This covers the PIN credentials, the
 * three configs loaded from their helpers, the registry, the HTTP clients, the web server handler,
 * the in-memory cache and the file-backed order queue. Building a new kernel from this module
 * reloads the configs and authenticates again.
 */
using System;
using System.IO;
using Awesome.Iiko.Cache;
using Clients.EvbeNor.Clients;
using Clients.IikoCard.Pos;
using Clients.IikoCard.Pos.Interfaces;
using LazyCache;
using Ninject.Modules;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Helpers.Config;
using Plugin.EvbeNor.App.Interfaces;
using Plugin.EvbeNor.App.Models;
using Plugin.EvbeNor.App.WebServer;
using Plugin.Extension;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Serilog;
using FrontContext = Resto.Front.Api.PluginContext;

namespace Plugin.EvbeNor.App.DependencyInjection.Modules
{
    /// <summary> Привязки всех сервисов, которые раздает <see cref="Plugin.EvbeNor.PluginContext"/>.</summary>
    public class PluginContextModule : NinjectModule
    {
        /// <summary> Папка очереди заказов на отправку в папке конфигураций.</summary>
        const string OrdersForSendingFolderName = "orders_for_sending";

        public override void Load()
        {
            // These bindings have no scope, so every injection returns whatever the front context
            // holds at that moment.
            Bind<ILog>().ToMethod(context => FrontContext.Log);
            Bind<IServiceProvider>().ToMethod(context => FrontContext.Services);
            Bind<ILicensingService>().ToMethod(context => FrontContext.Licensing);
            Bind<IOperationService>().ToMethod(context => FrontContext.Operations);
            Bind<INotificationService>().ToMethod(context => FrontContext.Notifications);
            Bind<IPluginIntegrationService>().ToMethod(context => FrontContext.Integration);

            // The PIN lookup runs once per kernel, on the first resolution of credentials.
            Bind<ICredentials>().ToMethod(context => AuthenticatePluginUser()).InSingletonScope();

            // Each config is loaded from its helper on first request and then kept for the
            // kernel's lifetime.
            Bind<IPluginConfig>().ToMethod(context => PluginConfigHelper.Load()).InSingletonScope();
            Bind<IWebServerConfig>().ToMethod(context => WebServerConfigHelper.Load()).InSingletonScope();
            Bind<IPosConfig>().ToMethod(context => PosConfigHelper.Load()).InSingletonScope();
            Bind<IRegistry>().To<WindowsRegistry>().InSingletonScope();

            Bind<IAuthClient>().To<AuthClient>().InSingletonScope();
            Bind<IOrdersClient>().To<OrdersClient>().InSingletonScope();
            Bind<IPaymentClient>().To<PaymentClient>().InSingletonScope();
            Bind<IGuestClient>().To<GuestClient>().InSingletonScope();

            Bind<IWebServerHandler>().To<WebServerHandler>().InSingletonScope();
            Bind<IAppCache>().ToMethod(context => new CachingService()).InSingletonScope();
            // The queue folder is the orders_for_sending subfolder of the front's configs
            // directory. Its path is computed when the cache is first resolved.
            Bind<ICache<OrderForSendingToEvbeNor>>().ToMethod(context => new FileCache<OrderForSendingToEvbeNor>(
                Path.Combine(FrontContext.Integration.GetConfigsDirectoryPath(), OrdersForSendingFolderName))).InSingletonScope();
        }

        /// <summary> Пользователь фронта для плагина по пин коду, null если такого нет.</summary>
        private static ICredentials AuthenticatePluginUser()
        {
            try
            {
                // Authenticates with the fixed PIN from the plugin constants.
                return FrontContext.Operations.AuthenticateByPin(Consts.IikoUserPin);
            }
            catch (Exception ex)
            {
                // The failure is logged and null is returned, so the exception does not escape
                // from the binding.
                Log.Error(ex, "Не удалось найти пользователя по пин коду: {ErrorMessage}", ex.Message);
                return null;
            }
        }
    }
}
