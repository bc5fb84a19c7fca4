/*
 * Adds nothing to ApiAddin; the constructor passes the add-in host and web server to it.
 */
using UC.Common.Extensibility.WebServer;

namespace Addin.Api
{
    public class HostedApiAddin : ApiAddin
    {
        public HostedApiAddin(UC.AddinHost.IAddinHost addinHost, IWebServerExtensibility webServer) : base(addinHost, webServer)
        {
        }
    }
}
