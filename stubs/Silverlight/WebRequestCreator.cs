// Stand-in for Silverlight's System.Net.Browser.WebRequestCreator: ClientHttp makes real HttpWebRequests.
using System;
using System.Net;

namespace System.Net.Browser
{
    public static class WebRequestCreator
    {
        public static IWebRequestCreate ClientHttp { get; } = new ClientHttpCreator();

        private class ClientHttpCreator : IWebRequestCreate
        {
            // WebRequest.Create would come back to the prefix registered for this creator.
            public WebRequest Create(Uri uri)
            {
                return WebRequest.CreateHttp(uri);
            }
        }
    }
}
