#if ANDROID
using Android.Runtime;
using Javax.Net.Ssl;
#endif

namespace QualaRen.Services
{
    public class HttpsClientHandlerService
    {
        public HttpMessageHandler GetPlatformMessageHandler()
        {
#if !ANDROID
            return new HttpClientHandler();
#else
            var handler = new CustomAndroidMessageHandler();
            handler.ServerCertificateCustomValidationCallback =
                (message, cert, chain, errors) =>
                {
                    if (cert != null && cert.Issuer.Equals("CN=localhost") && message?.RequestUri?.Host == "10.0.2.2")
                        return true;
                    return errors == System.Net.Security.SslPolicyErrors.None;
                };
            return handler;
#endif
        }
#if ANDROID

        internal sealed class CustomAndroidMessageHandler : Xamarin.Android.Net.AndroidMessageHandler
        {
            protected override IHostnameVerifier? GetSSLHostnameVerifier(HttpsURLConnection connection)
                => new CustomHostnameVerifier();

            private sealed class CustomHostnameVerifier : Java.Lang.Object, IHostnameVerifier
            {
                /// <summary>
                /// The localhost exception is used only after the default verifier rejects the
                /// name, and only for 10.0.2.2.
                /// </summary>
                public bool Verify(string? hostname, ISSLSession? session)
                {
                    bool verified = HttpsURLConnection.DefaultHostnameVerifier.Verify(hostname, session);
                    if (verified is false)
                    {
                        if (hostname == "10.0.2.2" && session.PeerPrincipal?.Name == "CN=localhost")
                            return true;
                        else
                            return false;
                    }
                    else
                        return true;

                }
            }
        }
#endif
    }
}
