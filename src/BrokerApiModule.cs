/*
 * Exposes a small local HTTP API through Nancy. Every response gets a wildcard CORS origin header,
 * and an OPTIONS request to any path is answered with the allowed methods and headers. GET /ping
 * reports whether this process runs in the active console session, along with Program.DriverId and
 * Program.CurrentUser.
 */
using Nancy;
using RestSharp;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace TeldaBex
{
    public class BrokerApiModule : NancyModule
    {
        public BrokerApiModule()
        {
            // Added at the end of the After pipeline, so the origin header is also set on /ping
            // responses, not only on the OPTIONS preflight.
            After.AddItemToEndOfPipeline((ctx) => ctx.Response
                .WithHeader("Access-Control-Allow-Origin", "*"));

            Options["/{catchAll*}"] = _ =>
            {
                return new Response
                {
                    Headers =
                    {
                        {"Access-Control-Allow-Origin", "*"},
                        {
                            "Access-Control-Allow-Methods",
                            "GET,POST,PUT,DELETE,OPTIONS"
                        },
                        {
                            "Access-Control-Allow-Headers",
                            "Accept, Origin, Content-type"
                        }
                    }
                };
            };

            Get["/ping"] = _ =>
            {
                bool userSession = BrokerUtil.IsInActiveUserSession();
                return Response.AsJson(new
                {
                    activeSession = userSession,
                    sessionId = Program.DriverId,
                    currentUser = Program.CurrentUser
                });
            };
        }
    }

    public static class BrokerUtil
    {
        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Compares the session attached to the physical console with this process's session, so a
        /// process in a remote desktop session gets false; if no console session is attached, the
        /// native call returns 0xFFFFFFFF, which matches no real session id.
        /// </summary>
        public static bool IsInActiveUserSession()
        {
            uint activeSessionId = WTSGetActiveConsoleSessionId();
            uint currentSessionId = (uint)Process.GetCurrentProcess().SessionId;
            return activeSessionId == currentSessionId;
        }
    }
}
