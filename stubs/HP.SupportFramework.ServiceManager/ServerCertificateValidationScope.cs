// Stand-in for the support framework's certificate check of one web request.
using System;
using System.Net;
using System.Net.Security;

namespace HP.SupportFramework.ServiceManager.Utilities
{
    /// <summary>
    /// While it lives, the request accepts a server certificate only without policy errors, or
    /// any certificate when acceptAll is set.
    /// </summary>
    public class ServerCertificateValidationScope : IDisposable
    {
        private HttpWebRequest request;

        public ServerCertificateValidationScope(HttpWebRequest request, bool acceptAll)
        {
            this.request = request;
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => acceptAll || errors == SslPolicyErrors.None;
        }

        public void Dispose()
        {
            if (request != null)
            {
                request.ServerCertificateValidationCallback = null;
                request = null;
            }
        }
    }
}
