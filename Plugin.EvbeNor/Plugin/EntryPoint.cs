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
            var config = EvbeNorConfigHelper.Load("dev");
            var hostTerminalId = PluginContext.Operations.GetHostTerminal()?.Id.ToString();
            Log.Logger = new LoggerConfiguration()
                .Enrich.WithProperty("Token", config.Token)
                .Enrich.WithProperty("TerminalId", hostTerminalId)
                .Enrich.WithProperty("ProjectName", "iiko-bit")
                .Enrich.WithProperty("SourceName", "plugin")
                .Enrich.WithProperty("ReleaseVersion", "2.5.32")
                .Enrich.WithProperty("ReleaseType", "dev")
                .WriteTo.Http(
                    requestUri: "https://log-collector.example", 
                    queueLimitBytes: null)
                .WriteTo.Sentry(item =>
                {
                    item.Dsn = "https://PUBLIC_KEY@sentry-host.example/PROJECT_ID";
                    item.SendDefaultPii = true;
                    item.StackTraceMode = Sentry.StackTraceMode.Enhanced;
                    item.MaxBreadcrumbs = 100;
                    item.Environment = "dev";
                    item.Release = "2.5.32";
                    item.MinimumBreadcrumbLevel = Serilog.Events.LogEventLevel.Information;
                    item.MinimumEventLevel = Serilog.Events.LogEventLevel.Warning;
                    item.DefaultTags.Add("Token", config.Token);
                    item.DefaultTags.Add("ProjectName", "iiko-bit");
                    item.DefaultTags.Add("SourceName", "plugin");
                    item.DefaultTags.Add("ReleaseVersion", "2.5.32");
                    item.DefaultTags.Add("ReleaseType", "dev");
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
                Main.Stop();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message, ex);
            }

            while (subscriptions.Any())
            {
                IDisposable subscription = subscriptions.Pop();
                try
                {
                    subscription.Dispose();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.Message, ex);
                }
            }

            PluginContext.Log.Info("Plugin stopped.");
        }
    }
}
