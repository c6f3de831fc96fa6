/*
 * Checks MainForm and ChildForm on the test thread by playing the page and browser side through
 * the control's core: start-up, titles, which addresses may load, pop-ups, keys and start-up
 * failures. Each test gets a fresh window from Open, which installs a WinForms synchronization
 * context and pumps messages so the form's asynchronous start-up can finish on this thread. The
 * constructor points XDG_DATA_HOME at a per-run temp folder and clears any runtime folder, and
 * Dispose closes every open form, because all tests share process environment variables and
 * Application.OpenForms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using RennoRia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests : IDisposable
{
    const string Start = "https://crm2.company.example";
    /// <summary>
    /// Static, so every test in the run shares one GUID-named folder; the failure test adds a file
    /// and a missing runtime path inside it.
    /// </summary>
    static readonly string Data = Path.Combine(Path.GetTempPath(), "erp-tests-" + Guid.NewGuid().ToString("N"));

    public JobTests()
    {
        Directory.CreateDirectory(Data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        // Undoes the missing runtime folder set by StartUpFailuresShowABoxAndClose, so CreateAsync
        // falls back to the installed runtime.
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
    }

    public void Dispose()
    {
        // Copies the list first, since closing a form removes it from OpenForms during the loop.
        foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
    }

    static MainForm Open()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var f = new MainForm();
        f.Show();
        // Waits at most 100 rounds of 20 ms, about two seconds, and stops early once start-up
        // failure has disposed the form.
        for (int i = 0; i < 100 && !f.IsDisposed && Core(f) == null; i++) { Thread.Sleep(20); Application.DoEvents(); }
        return f;
    }

    static WebView2 Web(Form f) => f.Controls.OfType<WebView2>().Single();
    static CoreWebView2 Core(Form f) => Web(f).CoreWebView2;

    // A key down as it reaches the focused browser control, which hands it to the form first.
    static void Press(Form f, Keys key)
    {
        // 0x100 is WM_KEYDOWN, with the key code as wParam; ProcessKeyMessage is non-public, so
        // reflection calls it.
        var args = new object[] { Message.Create(Web(f).Handle, 0x100, (IntPtr)key, IntPtr.Zero) };
        typeof(Control).GetMethod("ProcessKeyMessage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Web(f), args);
    }

    // Answers the next message box on this thread with OK; the list gets its caption.
    static List<string> AnswerOk()
    {
        var captions = new List<string>();
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            // Any open form that is neither MainForm nor ChildForm is taken for the message box;
            // setting DialogResult closes it, and stopping the timer leaves later boxes alone.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm || f is ChildForm)).ToList())
            {
                timer.Stop();
                captions.Add(box.Text);
                box.DialogResult = DialogResult.OK;
            }
        };
        timer.Start();
        return captions;
    }

    [Fact]
    public void SecondCopyShowsNoticeAndReturnsWhileFirstRuns()
    {
        var main = typeof(MainForm).Assembly.EntryPoint;
        // Runs the program's entry point on its own thread, so that thread owns the first window
        // and its message loop.
        var first = new Thread(() => main.Invoke(null, null));
        first.Start();
        MainForm window = null;
        for (int i = 0; i < 200 && window == null; i++) { Thread.Sleep(50); window = Application.OpenForms.OfType<MainForm>().FirstOrDefault(); }
        // Text is read through Invoke because the window belongs to the other thread.
        string title = (string)window.Invoke(new Func<string>(() => window.Text));

        List<string> captions = null;
        // The timer is created on the second thread and ticks only while that thread pumps
        // messages, which the modal notice does.
        var second = new Thread(() => { captions = AnswerOk(); main.Invoke(null, null); });
        second.Start();
        Assert.True(second.Join(10000));
        // Join succeeding shows the second copy returned, not ran on; the notice's caption is the
        // first window's title.
        Assert.Equal(new[] { title }, captions);
        Assert.Single(Application.OpenForms.OfType<MainForm>());

        window.Invoke(new Action(window.Close));
        Assert.True(first.Join(10000));
    }

    [Fact]
    public void MainWindowSetsUpBrowserAndGoesToStartUrl()
    {
        Assert.Equal(FormWindowState.Maximized, new MainForm().WindowState);
        var f = Open();
        var core = Core(f);
        Assert.Equal(new System.Drawing.Size(900, 600), f.MinimumSize);
        var icon = new MemoryStream();
        f.Icon.Save(icon);
        // Compares the saved icon byte for byte with app.ico beside the test binaries.
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico")), icon.ToArray());
        Assert.StartsWith(Data, core.Environment.UserDataFolder);
        Assert.True(Directory.Exists(core.Environment.UserDataFolder));
        // The form appends to the default agent, separated by a space.
        Assert.StartsWith(new CoreWebView2Settings().UserAgent + " ", core.Settings.UserAgent);
        var s = core.Settings;
        Assert.True(!s.IsStatusBarEnabled && s.AreDefaultContextMenusEnabled && s.IsPasswordAutosaveEnabled && s.IsGeneralAutofillEnabled);
        Assert.Equal(Start, core.Source);
    }

    [Fact]
    public void TitleFollowsPage()
    {
        var f = Open();
        string name = f.Text;
        Core(f).SetDocumentTitle("Orders");
        Assert.Equal("Orders — " + name, f.Text);
        // A blank title leaves only the application name.
        Core(f).SetDocumentTitle(" ");
        Assert.Equal(name, f.Text);
    }

    [Fact]
    public void NavigationGuardKeepsAllowedUrisAndCancelsTheRest()
    {
        var core = Core(Open());
        // Host matching ignores case and covers the bare domain over http, plus blob, about and
        // data addresses.
        foreach (var uri in new[] { "https://API.Company.Example/x", "http://company.example/", "blob:https://crm2.company.example/1", "about:blank", "data:text/html,hi" })
        {
            core.Navigate(uri);
            Assert.Equal(uri, core.Source);
        }
        core.Navigate(Start);
        // A lookalike host ending, other schemes, a UNC path and an unparsable address are all
        // cancelled, leaving Source at Start.
        foreach (var uri in new[] { "https://other.example/", "https://company.example.other.example/", "mailto:a@company.example", "file:///etc/passwd", @"\\server\share", "http://[bad" })
        {
            core.Navigate(uri);
            Assert.Equal(Start, core.Source);
        }
    }

    [Fact]
    public void PopUpOpensChildThatSharesEnvironmentOrGoesOutside()
    {
        var core = Core(Open());
        // OpenWindow raises the request and then drops its own hold, so the child loads once every
        // deferral the form took is completed.
        var request = core.OpenWindow(Start + "/report");
        var child = Application.OpenForms.OfType<ChildForm>().Single();
        Assert.True(request.Handled);
        Assert.Same(Core(child), request.NewWindow);
        Assert.Same(core.Environment, Core(child).Environment);
        Assert.Equal(Start + "/report", Core(child).Source);
        Core(child).SetDocumentTitle("Report");
        Assert.Equal("Report", child.Text);
        Core(child).Navigate("https://other.example/");
        Assert.Equal(Start + "/report", Core(child).Source);
        Assert.True(Core(child).OpenWindow("https://other.example/").Handled);

        // An outside address is marked handled with no NewWindow, so no second child appears.
        request = core.OpenWindow("https://other.example/");
        Assert.True(request.Handled);
        Assert.Null(request.NewWindow);
        Assert.Single(Application.OpenForms.OfType<ChildForm>());
    }

    [Fact]
    public void KeysReloadAndToggleFullScreen_ProcessFailureReloads()
    {
        var f = Open();
        int loads = 0;
        // Counts only loads from here on; the start navigation inside Open is not counted.
        Core(f).NavigationCompleted += (s, e) => loads++;
        Press(f, Keys.F5);
        Assert.Equal(1, loads);
        Core(f).FailProcess();
        Assert.Equal(2, loads);

        var before = f.WindowState;
        Press(f, Keys.F11);
        Assert.Equal(FormBorderStyle.None, f.FormBorderStyle);
        Press(f, Keys.F11);
        Assert.Equal(FormBorderStyle.Sizable, f.FormBorderStyle);
        // Two F11 presses must restore the earlier window state as well as the border.
        Assert.Equal(before, f.WindowState);
    }

    [Fact]
    public void StartUpFailuresShowABoxAndClose()
    {
        // A runtime folder that does not exist makes CreateAsync throw
        // WebView2RuntimeNotFoundException.
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Path.Combine(Data, "no-runtime"));
        var captions = AnswerOk();
        var f = Open();
        Assert.True(f.IsDisposed);
        Assert.True(captions.Single().StartsWith(f.Text) && captions[0] != f.Text);

        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
        // XDG_DATA_HOME now names a file, so creating the user data folder beneath it fails.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Data, "file"));
        File.WriteAllText(Path.Combine(Data, "file"), "");
        captions = AnswerOk();
        f = Open();
        Assert.True(f.IsDisposed);
        Assert.Equal(new[] { f.Text }, captions);
    }
}
