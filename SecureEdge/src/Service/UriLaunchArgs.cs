using System;

namespace SecureEdge.Service
{
    public class UriLaunchArgs : EventArgs
    {
        public string Uri { get; }

        public UriLaunchArgs(string uri)
        {
            _ = new Uri(uri);   // force exception if URI is invalid

            Uri = uri;
        }
    }
}
