/*
 * Runs the plugin for tests on an in-memory front. Each host gets its own temporary configs
 * folder. The constructor seeds a cashier, cash and bonus payment types and a guest, writes the
 * configs, resets PluginContext and, unless told not to, starts EntryPoint. Dispose stops the
 * plugin and resets the context again. Test parallelization is off because hosts share
 * PluginContext, the registry key and port 9102.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Plugin.EvbeNor;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Helpers.Config;
using Plugin.EvbeNor.App.Models;
using Plugin.Extension;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Payments;
using Stubs.Front;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.EvbeNor.Tests
{
    /// <summary> Запускает плагин на фронте в памяти, как это делает iikoFront, и обращается к заглушке сервиса лояльности.</summary>
    public sealed class PluginHost : IDisposable
    {
        public const string Token = "standin-token";
        public const string Key = "standin-key";
        public const int Port = 9102;
        public const string GuestPhone = "79001234567";
        public static readonly (string, decimal, decimal) Soup = ("Суп", 400m, 1m);
        static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// A new folder per host keeps each test's config files apart.
        /// </summary>
        public readonly string Configs = Path.Combine(Path.GetTempPath(), "evbenor-tests", Guid.NewGuid().ToString("N"));
        public readonly InMemoryFront Front;
        public readonly IPaymentType Cash, Bonus;
        public readonly IClient Guest;
        public EntryPoint Plugin;

        /// <summary>
        /// Another pin makes the plugin-user check fail. With token null no token file is written,
        /// so defaults apply. With start false a test can prepare the front before creating
        /// EntryPoint itself.
        /// </summary>
        public PluginHost(string token = Token, bool start = true, bool isMainTerminal = true, string pin = Consts.IikoUserPin)
        {
            Front = new InMemoryFront(Configs, isMainTerminal);
            Front.AddUser("Кассир", pin);
            Cash = Front.AddPaymentType("Наличные");
            Bonus = Front.AddPaymentType(OperationServiceExtensions.BonusPaymentTypeName);
            Guest = Front.AddClient("Гость", "+" + GuestPhone);
            Front.Install();
            if (token != null)
                File.WriteAllText(Path.Combine(Configs, "bit_plugin_config.xml"), new EvbeNorConfig { Token = token }.ToXml());
            File.WriteAllText(Path.Combine(Configs, "web_server_config.xml"), new WebServerConfig { Port = Port, Ips = new string[0] }.ToXml());
            // The reset comes before start, so PluginContext reads the files just written rather
            // than values left by an earlier host.
            PluginContext.ResetModule();
            if (start)
                Plugin = new EntryPoint();
        }

        public void Dispose()
        {
            // Plugin stays null when start was false and the test never created one.
            Plugin?.Dispose();
            PluginContext.ResetModule();
        }

        /// <summary> Запрос к заглушке сервиса лояльности.</summary>
        public static JToken Service(string path, object body = null, string method = null)
        {
            // Without a method, a request with no body is a GET and one with a body is a POST.
            var request = new HttpRequestMessage(new HttpMethod(method ?? (body == null ? "GET" : "POST")), EvbeNorConfigHelper.DevServer + path);
            request.Headers.Add("Authorization", "Bearer " + Token);
            if (body != null)
                request.Content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            var response = Http.SendAsync(request).Result;
            var text = response.Content.ReadAsStringAsync().Result;
            // Any non-success reply gives null, which callers pair with WaitFor to retry.
            return response.IsSuccessStatusCode ? JToken.Parse(text) : null;
        }

        /// <summary> Заказ, каким его хранит сервис лояльности.</summary>
        public static JToken ServiceOrder(Guid id) => Service("/api/orders/" + id);

        /// <summary>
        /// Polls every 200 ms until the condition holds, and returns false once the deadline has
        /// passed.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 25)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public bool Logged(string text) => Front.Lines.Any(line => line.Contains(text));
    }
}
