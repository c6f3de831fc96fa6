// Stand-in for the WebView2 control and its Edge browser runtime, for machines that have neither.
// It holds only what src/MainForm.cs uses, under the package's names. It paints nothing, loads no
// pages and fetches nothing: a navigation raises the events a page load raises, and the public
// "page side" (SetDocumentTitle, OpenWindow, FailProcess) plays what a page or the browser does.
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }

        // The runtime is browserExecutableFolder, else WEBVIEW2_BROWSER_EXECUTABLE_FOLDER; none
        // given stands for the installed runtime. Like the runtime, it completes after the caller
        // has returned to its message loop.
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            await Task.Yield();
            string runtime = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(runtime) && !Directory.Exists(runtime))
                throw new WebView2RuntimeNotFoundException("No WebView2 runtime in " + runtime);
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return new CoreWebView2Environment { UserDataFolder = userDataFolder };
        }
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "Mozilla/5.0";
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        internal CoreWebView2(CoreWebView2Environment environment) { Environment = environment; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Environment Environment { get; }
        public string DocumentTitle { get; private set; } = "";
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;
            Console.Error.WriteLine("WebView2 stand-in: " + uri + " (user agent: " + Settings.UserAgent + ")");
            Source = uri;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }

        public void Reload() { Navigate(Source); }

        // Page side.
        public void SetDocumentTitle(string title)
        {
            DocumentTitle = title ?? "";
            DocumentTitleChanged?.Invoke(this, null);
        }

        public CoreWebView2NewWindowRequestedEventArgs OpenWindow(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, e);
            e.Release();
            return e;
        }

        public void FailProcess() { ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs()); }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        // The raising holds one hold and each deferral another; the page lands in NewWindow once
        // all are released.
        private int _holds = 1;

        public string Uri { get; internal set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }

        public CoreWebView2Deferral GetDeferral()
        {
            _holds++;
            return new CoreWebView2Deferral(Release);
        }

        internal void Release()
        {
            if (--_holds == 0 && NewWindow != null) NewWindow.Navigate(Uri);
        }
    }

    public class CoreWebView2Deferral
    {
        private Action _complete;
        internal CoreWebView2Deferral(Action complete) { _complete = complete; }

        public void Complete()
        {
            var complete = _complete;
            _complete = null;
            complete?.Invoke();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : System.Windows.Forms.Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(environment);
            return Task.CompletedTask;
        }
    }
}
