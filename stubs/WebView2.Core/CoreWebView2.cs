/*
 * Stand-in for Microsoft.Web.WebView2.Core, the API of the Edge WebView2 Runtime, which needs
 * Windows. Used when the app is built elsewhere; it holds only the members DesktopApp calls. There
 * is no browser and no script engine: CreateAsync makes the profile folder, Navigate raises
 * NavigationStarting and, when not cancelled, WebResourceRequested for that address through the
 * registered filters and keeps the response, and scripts and the print dialog are written to
 * stdout with JSON null as their result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2WebResourceContext { All }

    public enum CoreWebView2PrintDialogKind { Browser, System }

    public sealed class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, object options = null) {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public sealed class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public sealed class CoreWebView2WebResourceRequest {
        public string Uri { get; internal set; }
    }

    public sealed class CoreWebView2WebResourceResponse {
        public Stream Content { get; internal set; }
        public int StatusCode { get; internal set; }
        public string ReasonPhrase { get; internal set; }
        public string Headers { get; internal set; }
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2 {
        private readonly List<Regex> filters = new List<Regex>();
        internal readonly Dictionary<string, object> HostObjects = new Dictionary<string, object>();
        /// <summary>
        /// The response to the last navigation that was not cancelled.
        /// </summary>
        internal CoreWebView2WebResourceResponse Response;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public bool ContainsFullScreenElement { get; internal set; }
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;

        public void AddHostObjectToScript(string name, object rawObject) {
            HostObjects[name] = rawObject;
        }

        /// <summary>
        /// The filter's only wildcard is *, which matches any run of characters.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) {
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));
        }

        public void Navigate(string uri) {
            var navigation = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, navigation);
            if (!navigation.Cancel) Response = Request(uri);
        }

        /// <summary>
        /// What a request from the page would meet: the handlers' response when a filter matches,
        /// else null, which lets the request go to the network.
        /// </summary>
        internal CoreWebView2WebResourceResponse Request(string uri) {
            if (!filters.Exists(filter => filter.IsMatch(uri))) return null;
            var request = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
            WebResourceRequested?.Invoke(this, request);
            return request.Response;
        }

        /// <summary>
        /// What the page itself would raise: a window.open or a change of its fullscreen element.
        /// </summary>
        internal bool OpenWindow() {
            var window = new CoreWebView2NewWindowRequestedEventArgs();
            NewWindowRequested?.Invoke(this, window);
            return window.Handled;
        }

        internal void SetFullScreen(bool value) {
            ContainsFullScreenElement = value;
            ContainsFullScreenElementChanged?.Invoke(this, null);
        }

        public Task<string> ExecuteScriptAsync(string javaScript) {
            Console.WriteLine(javaScript);
            return Task.FromResult("null");
        }

        public void ShowPrintUI(CoreWebView2PrintDialogKind printDialogKind) {
            Console.WriteLine("ShowPrintUI(" + printDialogKind + ")");
        }
    }
}
