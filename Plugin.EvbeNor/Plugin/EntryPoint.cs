/*
 * Entry point the front host constructs for the plugin: the constructor first builds the global
 * Serilog logger, then hands a shared stack of disposables to Main.Run. The logger comes first so
 * anything logged during startup already reaches the HTTP, Sentry and host sinks. Dispose reverses
 * startup: stop Main, dispose the stack's entries, then flush the logger. Startup failures go to
 * the host log and are rethrown, so the host sees that construction failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.EvbeNor;
using Plugin.EvbeNor.App.Helpers.Config;
using Plugin.Extension;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Organization;
using Sentry.Serilog;
using Serilog;
using Serilog.Sinks.Http;
using PluginContext = Resto.Front.Api.PluginContext;

namespace Plugin
{


    [PluginLicenseModuleId(21016318)]
    public sealed class EntryPoint : IFrontPlugin
    {
        /// <summary>
        /// Shared with Main.Run; as a stack, Dispose releases its entries in reverse of the order
        /// they were pushed.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        public EntryPoint()
        {
            try
            {
                InitializeComponents();
                Main.Run(subscriptions);
            }
            catch (Exception ex)
            {
                // Written to the host log rather than Serilog, because Serilog may not be set up
                // if InitializeLogger itself threw.
                PluginContext.Log.Error(ex.Message, ex);
                throw;
            }
        }

        private void InitializeComponents()
        {
            InitializeLogger();
        }

        private static void InitializeLogger()
        {
            var config = EvbeNorConfigHelper.Load(Consts.ReleaseType);
            // When no host terminal is returned, the TerminalId property is null instead of this
            // line throwing.
            var hostTerminalId = PluginContext.Operations.GetHostTerminal()?.Id.ToString();
            Log.Logger = new LoggerConfiguration()
                .Enrich.WithProperty("Token", config.Token)
                .Enrich.WithProperty("TerminalId", hostTerminalId)
                .Enrich.WithProperty("ProjectName", Consts.ProjectName)
                .Enrich.WithProperty("SourceName", Consts.SourceName)
                .Enrich.WithProperty("ReleaseVersion", Consts.ReleaseVersion)
                .Enrich.WithProperty("ReleaseType", Consts.ReleaseType)
                .WriteTo.Http(
                    requestUri: "https://log-collector.example", 
                    queueLimitBytes: null)
                .WriteTo.Sentry(item =>
                {
                    item.Dsn = "https://PUBLIC_KEY@sentry-host.example/PROJECT_ID";
                    item.SendDefaultPii = true;
                    item.StackTraceMode = Sentry.StackTraceMode.Enhanced;
                    item.MaxBreadcrumbs = 100;
                    item.Environment = Consts.ReleaseType;
                    item.Release = Consts.ReleaseVersion;
                    // Information and above are kept only as breadcrumbs attached to later events,
                    // while Warning and above are sent as Sentry events.
                    item.MinimumBreadcrumbLevel = Serilog.Events.LogEventLevel.Information;
                    item.MinimumEventLevel = Serilog.Events.LogEventLevel.Warning;
                    item.DefaultTags.Add("Token", config.Token);
                    item.DefaultTags.Add("ProjectName", Consts.ProjectName);
                    item.DefaultTags.Add("SourceName", Consts.SourceName);
                    item.DefaultTags.Add("ReleaseVersion", Consts.ReleaseVersion);
                    item.DefaultTags.Add("ReleaseType", Consts.ReleaseType);
                    AddIikoTags(item);
                })
                .WriteTo.IikoSink()
                .CreateLogger();
        }

        private static void AddIikoTags(SentrySerilogOptions item)
        {
            var iikoTerminal = PluginContext.Operations.GetHostTerminal();
            item.DefaultTags.Add("TerminalId", iikoTerminal.Id.ToString());
            item.DefaultTags.Add("TerminalName", iikoTerminal.Name);

            var iikoRestaurant = PluginContext.Operations.GetHostRestaurant();
            item.DefaultTags.Add("RestaurantName", iikoRestaurant.Name);
            item.DefaultTags.Add("CompanyName", iikoRestaurant.CompanyName);
            item.DefaultTags.Add("DepartmentCode", iikoRestaurant.DepartmentCode);
        }

        public void Dispose()
        {
            try
            {
                // A Main.Stop failure is logged and swallowed so the subscriptions and the logger
                // are still released.
                Main.Stop();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message, ex);
            }

            while (subscriptions.Any())
            {
                IDisposable subscription = subscriptions.Pop();
                // Each disposal is guarded separately so one failing entry does not leave the rest
                // undisposed.
                try
                {
                    subscription.Dispose();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.Message, ex);
                }
            }

            // Runs last so errors logged by the steps above are still delivered before the sinks
            // close.
            Log.CloseAndFlush();
            PluginContext.Log.Info("Plugin stopped.");
        }
    }
}
