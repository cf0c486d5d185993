// Stand-in for the Platinum message client's proxy settings (outside code, not available here).
using System.Net;

namespace Torritix.Pla.P1.MessageClient
{
    public class ProxySettings
    {
        public IWebProxy Proxy { get; set; }
    }
}
