/*
 * Hosts a map page inside a WKWebView on iOS. PlatformInit builds the view with a handler for the
 * "ms-appx-web" scheme and a navigation delegate, then assigns _map a source whose HTML comes from
 * GetHtmlString with the starting latitude and longitude. SchemeHandler answers that scheme by
 * reading files under the app data directory. InvokeJS runs script in the same view, so it needs
 * PlatformInit to have set _webView first.
 */
using ActDataModels;
using CoreGraphics;
using Foundation;
using Microsoft.Maui.Platform;
using UIKit;
using UniformTypeIdentifiers;
using WebKit;

namespace QualaRen.Platforms.iOS
{
	partial class DriverMapPlugin
	{
        // Add platform specific fields
        WKWebView _webView;

        partial void PlatformInit(double lat, double lon)
		{
            // The scheme handler is registered on the configuration before the configuration is
            // passed to the WKWebView constructor.
            var config = new WKWebViewConfiguration();

            // Allow AJAX to read the local HTML file, which it normally would not be allowed to do
            config.SetUrlSchemeHandler(new SchemeHandler(), "ms-appx-web");
            
            _webView = new WKWebView(CGRect.Empty, config);

            // Set the navigation delegate
            _webView.NavigationDelegate = new MapDelegate();

            var htmlSource = new HtmlWebViewSource();
            // This base URL is the same app data directory that SchemeHandler resolves request
            // paths against.
            htmlSource.BaseUrl = FileSystem.Current.AppDataDirectory;
            htmlSource.Html = GetHtmlString(new object[] { lat, lon },
                                            "AzureMaps", "AzureMapsControl.html");

            _map = _webView.ToView();
            _map.Source = htmlSource;
        }
        
        void InvokeJS(string javascriptFunction)
        {
            // The callback runs asynchronously, so InvokeJS returns before the script finishes.
            // The result or error only goes to debug output and never reaches the caller.
            _webView.EvaluateJavaScript(new NSString(javascriptFunction), (result, error) => {
                if (error != null)
                {
                    System.Diagnostics.Debug.WriteLine(error.ToString());
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine(result?.ToString());
                }
            });
        }
    }

    public class SchemeHandler : NSObject, INSUrlSchemeHandler
    {
        [Export("webView:startURLSchemeTask:")]
        [PreserveSig]
        public void StartUrlSchemeTask(WKWebView webView, INSUrlSchemeTask urlSchemeTask)
        {
            var respData = new NSData();
            var url = urlSchemeTask.Request.Url;

            var urlPath = url.ToString().Replace("ms-appx-web://", "");
            var baseDirectory = Path.GetFullPath(FileSystem.Current.AppDataDirectory);
            var resourcePath = Path.GetFullPath($"{baseDirectory}/{urlPath}");
            // The prefix ends with a separator, so a sibling such as "<base>Other/x" does not pass
            // StartsWith. Because GetFullPath has already resolved "../", paths that climb out of
            // the base fail the check.
            var basePrefix = baseDirectory.EndsWith(Path.DirectorySeparatorChar)
                ? baseDirectory
                : baseDirectory + Path.DirectorySeparatorChar;
            if (!resourcePath.StartsWith(basePrefix, StringComparison.Ordinal) || !File.Exists(resourcePath))
            {
                // A rejected or missing file ends the task with a file-not-found error, and no
                // response is sent.
                urlSchemeTask.DidFailWithError(new NSError(NSError.NSUrlErrorDomain, (int)NSUrlError.FileDoesNotExist));
                return;
            }
            NSString content;
            double expectedLength;
            using (StreamReader sr = new StreamReader(resourcePath))
            {
                content = new NSString(sr.ReadToEnd());
                // The length is the UTF-8 byte count, so it matches the bytes sent later by
                // DidReceiveData.
                expectedLength = content.Encode(NSStringEncoding.UTF8).Length;
            }

            var respUrl = new NSUrl(url.AbsoluteString);
#pragma warning disable CA1422 // Validate platform compatibility
            // The MIME type is looked up from the file extension and falls back to "text/plain"
            // when unknown.
            var response = new NSUrlResponse(respUrl, UTType.CreateFromExtension(Path.GetExtension(resourcePath).TrimStart('.'))?.PreferredMimeType ?? "text/plain", expectedLength, "utf-8");
#pragma warning restore CA1422 // Validate platform compatibility
            // The response is sent first, then the data, then DidFinish, which is the order WebKit
            // expects for a scheme task.
            urlSchemeTask.DidReceiveResponse(response);

            respData = content.Encode(NSStringEncoding.UTF8);
            urlSchemeTask.DidReceiveData(respData);
            urlSchemeTask.DidFinish();
        }

        [Export("webView:stopURLSchemeTask:")]
        [PreserveSig]
        public void StopUrlSchemeTask(WKWebView webView, INSUrlSchemeTask urlSchemeTask)
        {

        }
    }
}
