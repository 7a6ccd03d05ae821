using System;
using System.Net;

namespace MomClientS
{
    /// <summary>
    /// Points the default web proxy at the system proxy, or at none where that proxy bypasses the URL.
    /// </summary>
    class NetworkSetting
    {
        private static readonly NetworkSetting instance = new NetworkSetting();

        public static NetworkSetting it()
        {
            return instance;
        }

        public void UpdateDefaultProxy(string url)
        {
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = CredentialCache.DefaultCredentials;
            WebRequest.DefaultWebProxy = proxy.IsBypassed(new Uri(url)) ? null : proxy;
        }
    }
}
