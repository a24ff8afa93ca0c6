// Stand-in for the vendor's client, identity, notification and payment services: the host. One
// ASP.NET Core process on loopback with minimal APIs and the two SignalR hubs; tests host it in-process.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace meldaTo.Server
{
    public class PaymentHub : Hub
    {
    }

    public class PosHub : Hub
    {
    }

    public sealed class ServerHost : IDisposable, IAsyncDisposable
    {
        public WebApplication App { get; }
        public Store Store { get; }

        private ServerHost(WebApplication app, Store store)
        {
            App = app;
            Store = store;
        }

        public static string DefaultSeedPath
        {
            get
            {
                var path = Path.Combine(AppContext.BaseDirectory, "seed.json");
                return File.Exists(path) ? path : Path.Combine(Path.GetDirectoryName(typeof(ServerHost).Assembly.Location) ?? ".", "seed.json");
            }
        }

        // Builds the app bound to url (use "http://127.0.0.1:0" for a free port).
        public static WebApplication Build(string url, Store store = null, string[] args = null)
        {
            store ??= Store.Load(DefaultSeedPath);
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args ?? Array.Empty<string>(), ContentRootPath = AppContext.BaseDirectory });
            if (url != null)
            {
                builder.WebHost.UseUrls(url);
            }
            builder.Logging.ClearProviders();
            builder.Logging.AddSimpleConsole().SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddSingleton(store);
            builder.Services.AddSignalR();
            builder.Services.ConfigureHttpJsonOptions(o =>
            {
                o.SerializerOptions.PropertyNamingPolicy = null;
                o.SerializerOptions.PropertyNameCaseInsensitive = true;
            });
            var app = builder.Build();
            app.UseWebSockets();
            app.Use(async (ctx, next) =>
            {
                var path = ctx.Request.Path.Value ?? "";
                if (NeedsToken(path))
                {
                    var user = store.Authenticate(ctx, false);
                    if (user == null)
                    {
                        ctx.Response.StatusCode = 401;
                        return;
                    }
                    ctx.Items["user"] = user;
                }
                await next();
                if (store.StatePath != null && ctx.Request.Method != "GET" && ctx.Response.StatusCode < 400)
                {
                    store.Save();
                }
            });
            app.MapHub<PaymentHub>("/ws/notification/paymenthub");
            app.MapHub<PosHub>("/ws/notification/poshub");
            ClientServiceEndpoints.Map(app, store);
            IdentityEndpoints.Map(app, store);
            PaymentEndpoints.Map(app, store);
            return app;
        }

        private static bool NeedsToken(string path)
        {
            path = path.ToLowerInvariant().TrimEnd('/');
            if (path.StartsWith("/ws/"))
            {
                return true;
            }
            if (!path.StartsWith("/api/"))
            {
                return false;
            }
            string[] open =
            {
                "/api/user/connect/token", "/api/user/account/register", "/api/user/account/resetpassword",
                "/api/user/account/resetpassword-requests", "/api/user/account/externallogin", "/api/client/clientservice/serviceinfo",
            };
            return !open.Contains(path);
        }

        // Starts the server on url (default: a free loopback port) and returns once it listens.
        public static ServerHost Start(string url = "http://127.0.0.1:0", Store store = null)
        {
            store ??= Store.Load(DefaultSeedPath);
            var host = new ServerHost(Build(url, store), store);
            host.App.StartAsync().GetAwaiter().GetResult();
            return host;
        }

        public void Dispose()
        {
            DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        public async ValueTask DisposeAsync()
        {
            await App.StopAsync();
            await App.DisposeAsync();
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var hasUrls = args.Any(a => a.StartsWith("--urls"));
            var statePath = Environment.GetEnvironmentVariable("MELDATO_SERVER_STATE");
            var store = statePath == null ? null : Store.Resume(statePath, ServerHost.DefaultSeedPath);
            var app = ServerHost.Build(hasUrls ? null : "http://127.0.0.1:5080", store, args);
            app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("meldaTo server stand-in listening on " + string.Join(", ", app.Urls)));
            app.Run();
        }
    }
}
