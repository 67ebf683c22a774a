/*
 * Stand-in for Microsoft.Web.WebView2.WinForms, the WebView2 control, which needs Windows. An empty
 * control that makes its CoreWebView2 from the stand-in environment.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.CompletedTask;
        }
    }
}
