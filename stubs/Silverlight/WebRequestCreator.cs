// Stand-in for Silverlight's System.Net.Browser.WebRequestCreator: ClientHttp makes real HttpWebRequests.
using System;
using System.Net;
using System.Reflection;

namespace System.Net.Browser
{
    public static class WebRequestCreator
    {
        public static IWebRequestCreate ClientHttp { get; } = new ClientHttpCreator();

        private class ClientHttpCreator : IWebRequestCreate
        {
            // .NET's own creator calls this constructor; WebRequest.Create and CreateHttp would look up
            // the prefix registered for this creator again.
            private static readonly ConstructorInfo HttpWebRequestConstructor = typeof(HttpWebRequest).GetConstructor(
                BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(Uri) }, null);

            public WebRequest Create(Uri uri)
            {
                return (WebRequest)HttpWebRequestConstructor.Invoke(new object[] { uri });
            }
        }
    }
}
