using System;
using System.Net;

namespace TalneNia
{
    /// <summary>
    /// A WebClient whose requests give up after Timeout milliseconds (100 seconds by default).
    /// </summary>
    public class WebClient2 : WebClient
    {
        public int Timeout { get; set; } = 100000;

        public WebClient2()
        {
        }

        public WebClient2(int timeout)
        {
            Timeout = timeout;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = Timeout;
            return request;
        }
    }
}
