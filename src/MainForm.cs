/*
 * Hosts a single web application in an embedded WebView2 browser window and keeps navigation on a
 * fixed list of hosts, sending any other link to the default system browser. MainForm creates the
 * browser environment once at load, using a profile folder under local app data, and navigates to
 * the start address. Pop-up requests for allowed hosts open in a ChildForm that shares that
 * environment. The child form hands its new browser core back through its Ready event, which
 * completes the pending pop-up request. Program allows only one running copy, using a named mutex.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RennoRia
{
    /// <summary>Cửa sổ chính: app ZENLARIX ERP chạy trong WebView2 (Edge Chromium).</summary>
    public class MainForm : Form
    {
        private const string START_URL = "https://crm2.company.example";
        /// <summary>
        /// Hosts must match exactly, ignoring case, so a subdomain such as sub.crm2.company.example
        /// is not allowed unless it is listed here.
        /// </summary>
        private static readonly string[] AllowedHosts = {
            "crm2.company.example", "company.example", "www.company.example",
            "api.company.example", "erp-api.company-net.example", "api-gateway.company-net.example"
        };

        private WebView2 _web;
        private bool _fullscreen;
        /// <summary>
        /// Starts as Maximized because the constructor maximizes the window, and it is only
        /// overwritten when fullscreen is entered.
        /// </summary>
        private FormWindowState _stateBeforeFull = FormWindowState.Maximized;

        public MainForm()
        {
            Text = "ZENLARIX ERP";
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(900, 600);
            // A missing or unreadable icon file is ignored, and the window keeps the default icon.
            try { Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico")); }
            catch { }

            _web = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_web);

            // Browser setup waits for Load, so it runs after the window handle exists; any failure
            // is handled inside InitWebAsync.
            Load += async (s, e) => await InitWebAsync();
            Activated += (s, e) => _web.Focus();
            // KeyPreview routes key events to OnKeyDown before the focused child control handles
            // them.
            KeyPreview = true;
            KeyDown += OnKeyDown;
        }

        private async Task InitWebAsync()
        {
            try
            {
                // Profile riêng — lưu phiên đăng nhập giữa các lần mở app.
                string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENLARIX-ERP");
                // The first argument is null, so the installed WebView2 runtime is used; the fixed
                // user data folder keeps cookies and saved logins between runs.
                var env = await CoreWebView2Environment.CreateAsync(null, userData);
                await _web.EnsureCoreWebView2Async(env);

                var core = _web.CoreWebView2;
                // Appends a marker to the browser's own user agent instead of replacing it, so
                // pages still see the normal Edge string.
                core.Settings.UserAgent += " ZENLARIXApp/1.0-win";
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = true;
                core.Settings.IsPasswordAutosaveEnabled = true;
                core.Settings.IsGeneralAutofillEnabled = true;

                core.NewWindowRequested += OnNewWindow;
                core.DocumentTitleChanged += (s, e) =>
                {
                    string t = core.DocumentTitle;
                    Text = string.IsNullOrWhiteSpace(t) ? "ZENLARIX ERP" : t + " — ZENLARIX ERP";
                };
                // Trang/bên ngoài navigate ra host lạ → mở bằng trình duyệt mặc định.
                core.NavigationStarting += (s, e) =>
                {
                    // Cancels the in-app navigation first, then hands the same address to the
                    // system browser.
                    if (!IsAllowed(e.Uri)) { e.Cancel = true; OpenExternal(e.Uri); }
                };
                core.NavigationCompleted += (s, e) =>
                {
                    // Takes focus back only when this window already holds focus, so a completed
                    // load never pulls focus from another window.
                    if (ContainsFocus) _web.Focus();
                };
                // If the browser process fails, the page is reloaded; an exception from that
                // reload is swallowed.
                core.ProcessFailed += (s, e) => { try { core.Reload(); } catch { } };

                core.Navigate(START_URL);
                _web.Focus();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                if (MessageBox.Show(
                        "Máy chưa có WebView2 Runtime (thành phần của Microsoft Edge).\n"
                        + "Bấm OK để mở trang tải bộ cài chính thức của Microsoft, cài xong mở lại app.",
                        "ZENLARIX ERP — thiếu WebView2", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                    OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/consumer/");
                // The window closes whichever button the user picks, because the app cannot run
                // without the runtime.
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không khởi động được trình duyệt nhúng:\n" + ex.Message, "ZENLARIX ERP",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        internal static bool IsAllowed(string uri)
        {
            try
            {
                var u = new Uri(uri);
                if (u.Scheme == "blob" || u.Scheme == "about" || u.Scheme == "data") return true;
                if (u.Scheme != "http" && u.Scheme != "https") return false;
                foreach (string h in AllowedHosts)
                    if (string.Equals(u.Host, h, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            catch { return false; }
        }

        // target=_blank / window.open → mở cửa sổ RIÊNG với WebView2 riêng.
        private void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            if (!IsAllowed(e.Uri))
            {
                e.Handled = true;
                OpenExternal(e.Uri);
                return;
            }
            // Marking the request handled before the checks keeps WebView2 from opening its own
            // default pop-up window.
            e.Handled = true;
            // The deferral keeps the request open until the child's browser core exists; the Ready
            // handler sets NewWindow and then completes it.
            var deferral = e.GetDeferral();
            // The child shares this environment, so it uses the same profile and login session.
            var child = new ChildForm(_web.CoreWebView2.Environment, Icon);
            child.Ready += core =>
            {
                e.NewWindow = core;                          // CoreWebView2 mới cho target=_blank
                deferral.Complete();
            };
            child.Show(this);
        }

        internal static void OpenExternal(string uri)
        {
            try
            {
                Uri u;
                // Only absolute, non-file, non-UNC addresses reach the shell; anything else
                // returns silently.
                if (!Uri.TryCreate(uri, UriKind.Absolute, out u) || u.IsFile || u.IsUnc) return;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });
            }
            catch { }
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // The null check makes F5 do nothing until the browser core has been created.
            if (e.KeyCode == Keys.F5) { _web.CoreWebView2?.Reload(); e.Handled = true; }
            else if (e.KeyCode == Keys.F11) { ToggleFullscreen(); e.Handled = true; }
        }

        private void ToggleFullscreen()
        {
            _fullscreen = !_fullscreen;
            if (_fullscreen)
            {
                _stateBeforeFull = WindowState;
                FormBorderStyle = FormBorderStyle.None;
                // Going through Normal before Maximized makes the window maximize again with no
                // border, so it covers the whole screen.
                WindowState = FormWindowState.Normal;
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                // Restores the state saved when fullscreen was entered, for example Normal if the
                // window was not maximized.
                WindowState = _stateBeforeFull;
            }
        }
    }

    /// <summary>Cửa sổ con cho trang mở bằng target=_blank / window.open.</summary>
    public class ChildForm : Form
    {
        private WebView2 _web;
        /// <summary>
        /// Raised once, after this window's browser core is ready, with that core as the argument.
        /// </summary>
        public event Action<CoreWebView2> Ready;

        public ChildForm(CoreWebView2Environment env, Icon icon)
        {
            Text = "ZENLARIX ERP";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1200, 800);
            try { if (icon != null) Icon = icon; } catch { }
            _web = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_web);
            Load += async (s, e) =>
            {
                await _web.EnsureCoreWebView2Async(env);
                var core = _web.CoreWebView2;
                // The same allow-list as the main window: pages and pop-ups on other hosts go to
                // the default browser, not into this window with the shared profile.
                core.NavigationStarting += (s2, e2) =>
                {
                    if (!MainForm.IsAllowed(e2.Uri)) { e2.Cancel = true; MainForm.OpenExternal(e2.Uri); }
                };
                core.NewWindowRequested += (s2, e2) =>
                {
                    // An allowed pop-up is left unhandled here, so the control's default handling
                    // applies.
                    if (!MainForm.IsAllowed(e2.Uri)) { e2.Handled = true; MainForm.OpenExternal(e2.Uri); }
                };
                core.DocumentTitleChanged += (s2, e2) =>
                {
                    string t = _web.CoreWebView2.DocumentTitle;
                    // The child shows the page title alone, with no app-name suffix.
                    Text = string.IsNullOrWhiteSpace(t) ? "ZENLARIX ERP" : t;
                };
                // Raised after the filters are attached, so the core MainForm receives already
                // applies the allow-list.
                Ready?.Invoke(_web.CoreWebView2);
                _web.Focus();
            };
            Activated += (s, e) => _web.Focus();
        }
    }

    static class Program
    {
        [STAThread]
        static void Main()
        {
            bool createdNew;
            // createdNew is false when another process already owns this named mutex; the using
            // block holds the mutex until Application.Run returns.
            using (new System.Threading.Mutex(true, "ZenlarixErpDesktop_SingleInstance", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("ZENLARIX ERP đang chạy — kiểm tra thanh taskbar.", "ZENLARIX ERP",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }
    }
}
