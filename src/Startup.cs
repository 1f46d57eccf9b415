/*
 * Configures the OWIN pipeline hosting the SignalR hub: a CORS policy built from configured
 * origins, then SignalR with generated JavaScript proxies and without JSONP or detailed errors.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Owin;
using System;
using System.Threading.Tasks;
using System.Web.Cors;
using TeldaBex.Properties;

namespace TeldaBex
{
    class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            GlobalHost.DependencyResolver = new DefaultDependencyResolver();
            // Clients not heard from for 10 seconds are treated as disconnected.
            GlobalHost.Configuration.DisconnectTimeout = TimeSpan.FromSeconds(10);
            // Only the signing pages' origins in AllowedOrigins may call the hub from a browser.
            var policy = new CorsPolicy { AllowAnyHeader = true, AllowAnyMethod = true, SupportsCredentials = true };
            // Origins may be separated by spaces, commas or semicolons; empty entries are dropped,
            // so "a, b;" yields two origins.
            foreach (var origin in Settings.Default.AllowedOrigins.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                policy.Origins.Add(origin);
            }
            // The same policy object answers every request.
            app.UseCors(new CorsOptions { PolicyProvider = new CorsPolicyProvider { PolicyResolver = request => Task.FromResult(policy) } });
            app.MapSignalR(new HubConfiguration
            {
                EnableJSONP = false,
                EnableDetailedErrors = false,
                EnableJavaScriptProxies = true,
            });
        }
    }
}
