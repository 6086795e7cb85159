/*
 * Navigation delegate for the map web view that approves every navigation request without
 * inspecting it.
 */
using Foundation;
using Security;
using WebKit;

namespace QualaRen.Platforms.iOS
{
    public class MapDelegate : WKNavigationDelegate
    {

        [Export("webView:decidePolicyForNavigationAction:decisionHandler:")]
        [PreserveSig]
        public override void DecidePolicyForNavigationAction(WKWebView webView, WKNavigationAction navigationAction,
                                                             Action<WKNavigationActionPolicy> decisionHandler)
        {
            // Allowed whatever the URL or the source of the action.
            decisionHandler(WKNavigationActionPolicy.Allow);
        }
    }
}
