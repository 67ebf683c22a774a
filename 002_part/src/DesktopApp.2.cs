/*
 * Runs the timer page in a web view window, with a tray icon and a small always-on-top timer form,
 * and can keep running hidden when the user closes the window. The page comes from an embedded
 * resource at a fixed local origin. It reports state and requests back through a host object,
 * while this form sends nativeCommand calls into the script. A one-second timer ticks the hidden
 * page and raises the daily reminder. OnFormClosing runs in two passes, with canExit deciding
 * whether a close is cancelled.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

internal sealed class DesktopApp : Form {
    /// <summary>
    /// The embedded page is answered at this address, and navigation is allowed only here and to
    /// blob URLs under it.
    /// </summary>
    private const string Origin = "https://waraqa.local/";
    private readonly WebView2 web = new WebView2();
    private readonly NotifyIcon tray = new NotifyIcon();
    private readonly Form mini = new Form();
    private readonly Button timerButton = new Button();
    private readonly Timer pulse = new Timer();
    private readonly string root;
    internal readonly Vault Store;
    /// <summary>
    /// When true, a user close hides the window to the tray.
    /// </summary>
    private bool keepOpen;
    /// <summary>
    /// Set by the tray exit item, so that exit ignores keepOpen.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Once true, closes of both forms are no longer cancelled.
    /// </summary>
    private bool canExit;
    /// <summary>
    /// running and review come from the page, and either one suppresses the reminder.
    /// </summary>
    private bool running;
    private bool review;
    /// <summary>
    /// Holds an "HH:mm" time to match against the clock; an empty value never matches.
    /// </summary>
    private string reminder = "";
    /// <summary>
    /// Today's date once a reminder has shown, which keeps it to one per day.
    /// </summary>
    private string lastAlert = "";
    private FormWindowState oldState;

    public DesktopApp(string dataPath) {
        root = dataPath;
        Store = new Vault(root);
        Text = "ورقة 5.1";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1160, 880);
        MinimumSize = new Size(370, 480);
        web.Dock = DockStyle.Fill;
        Controls.Add(web);

        tray.Text = "ورقة 5.1";
        tray.Icon = Icon;
        tray.Visible = true;
        var menu = new ContextMenuStrip();
        menu.Items.Add("فتح ورقة", null, (s, e) => Restore());
        menu.Items.Add("المؤقّت المصغّر", null, (s, e) => ToggleMini());
        menu.Items.Add("خروج", null, (s, e) => {
            closing = true;
            Close();
        });
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (s, e) => Restore();
        tray.BalloonTipClicked += (s, e) => Restore();

        mini.Text = "ورقة | اضغط للبدء أو الإيقاف";
        mini.Icon = Icon;
        mini.TopMost = true;
        mini.ShowInTaskbar = false;
        mini.Size = new Size(245, 130);
        mini.FormBorderStyle = FormBorderStyle.FixedToolWindow;
        timerButton.Dock = DockStyle.Fill;
        timerButton.Text = "ورقة";
        timerButton.Font = new Font("Segoe UI", 24f, FontStyle.Bold);
        timerButton.BackColor = Color.FromArgb(203, 185, 246);
        timerButton.Click += (s, e) => {
            // While a finished session awaits review, the button restores the main window rather
            // than toggling the timer.
            if (review) Restore(); else Command("toggle");
        };
        mini.Controls.Add(timerButton);
        // The mini form hides instead of closing until canExit is set.
        mini.FormClosing += (s, e) => {
            if (!canExit) {
                e.Cancel = true;
                mini.Hide();
                Restore();
            }
        };

        pulse.Interval = 1000;
        pulse.Tick += (s, e) => {
            // Only while the main window is hidden, the page's tick functions are called from here
            // each second.
            if (!Visible && web.CoreWebView2 != null) web.CoreWebView2.ExecuteScriptAsync("tick();nativeTick()");
            // For example, with a reminder of "21:00", the tick at 21:00:00 alerts. Later ticks in
            // that minute see today's date in lastAlert and skip.
            if (!running && !review && reminder == DateTime.Now.ToString("HH:mm") && lastAlert != DateTime.Today.ToShortDateString())
                Alert("ميعاد المذاكرة. ابدأ بخمس دقايق!");
        };
        SystemEvents.PowerModeChanged += PowerChanged;
        Shown += async (s, e) => await Initialize();
    }

    private void PowerChanged(object sender, PowerModeChangedEventArgs e) {
        // Requires a created handle for BeginInvoke, which runs the sleep command on the UI
        // thread.
        if (e.Mode == PowerModes.Suspend && IsHandleCreated) BeginInvoke(new Action(() => Command("sleep")));
    }

    private async Task Initialize() {
        try {
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(root, "Profile"), null);
            await web.EnsureCoreWebView2Async(env);
            CoreWebView2 core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.AddHostObjectToScript("waraqa", new Bridge(this));
            // Requests to the origin get the embedded page with a policy header. Three listed
            // server URLs pass untouched. Other http or https requests get a 404, and other
            // schemes are not intercepted.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (s, e) => {
                if (e.Request.Uri == Origin) {
                    Stream page = typeof(DesktopApp).Assembly.GetManifestResourceStream("index");
                    e.Response = env.CreateWebResourceResponse(page, 200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'; style-src 'unsafe-inline'; script-src 'unsafe-inline'; connect-src https://sync.waraqa.example; font-src data:; img-src data:; frame-src 'none'; base-uri 'none'; form-action 'none'");
                } else {
                    if (e.Request.Uri == "https://sync.waraqa.example/api/sync" || e.Request.Uri == "https://sync.waraqa.example/version.json" || e.Request.Uri == "https://sync.waraqa.example/download/Waraqa-Setup.exe") {
                        return;
                    }
                    if (e.Request.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                        e.Response = env.CreateWebResourceResponse(null, 404, "Not found", "");
                    }
                }
            };
            core.NavigationStarting += (s, e) => {
                // Cancels navigation anywhere except the origin and its blob URLs.
                if (e.Uri != Origin && !e.Uri.StartsWith("blob:https://waraqa.local/")) e.Cancel = true;
            };
            core.NewWindowRequested += (s, e) => e.Handled = true;
            core.ContainsFullScreenElementChanged += (s, e) => {
                // The window goes to Normal before losing its border, so the later Maximized
                // covers the screen; leaving fullscreen restores the border and oldState.
                if (core.ContainsFullScreenElement) {
                    oldState = WindowState;
                    WindowState = FormWindowState.Normal;
                    FormBorderStyle = FormBorderStyle.None;
                    WindowState = FormWindowState.Maximized;
                } else {
                    FormBorderStyle = FormBorderStyle.Sizable;
                    WindowState = oldState;
                }
            };
            core.Navigate(Origin);
            // The pulse starts only here, so OnFormClosing can treat a stopped pulse as setup
            // unfinished or a quit already running.
            pulse.Start();
        } catch (Exception ex) {
            MessageBox.Show("تعذّر فتح النافذة. تأكّد من وجود Microsoft Edge WebView2 Runtime أو استخدم index.html.\n" + ex.Message, Text);
            // Lets this close pass instead of being cancelled.
            canExit = true;
            Close();
        }
    }

    public void PrintPage() {
        web.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
    }

    public void UpdateClock(string time, bool keep, bool active, bool awaiting, string alarm) {
        keepOpen = keep;
        running = active;
        review = awaiting;
        reminder = alarm;
        // The tray tooltip always shows the time, while the button shows the end label during
        // review.
        timerButton.Text = awaiting ? "انتهت الجلسة" : time;
        tray.Text = "ورقة · " + time;
    }

    public void Alert(string message) {
        // Messages with the reminder prefix are shown at most once a day; all others always show.
        if (message.StartsWith("ميعاد")) {
            if (lastAlert == DateTime.Today.ToShortDateString()) return;
            lastAlert = DateTime.Today.ToShortDateString();
        }
        tray.ShowBalloonTip(6500, "ورقة", message, ToolTipIcon.Info);
    }

    private void Restore() {
        mini.Hide();
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    public void ToggleMini() {
        if (mini.Visible) {
            Restore();
        } else {
            mini.Show();
            Hide();
        }
    }

    /// <summary>
    /// Nothing is sent before the web view exists, and callers do not wait for the script to
    /// finish.
    /// </summary>
    private async void Command(string command) {
        if (web.CoreWebView2 != null) {
            await web.CoreWebView2.ExecuteScriptAsync("nativeCommand('" + command + "')");
        }
    }

    protected override async void OnFormClosing(FormClosingEventArgs e) {
        if (!canExit && web.CoreWebView2 != null && e.CloseReason == CloseReason.UserClosing) {
            e.Cancel = true;
            // Closing while keepOpen is true, and not from the tray exit, hides the window and
            // tells the user it is still running.
            if (keepOpen && !closing) {
                Command("hide");
                Hide();
                Alert("ورقة شغّال جنب الساعة.");
                return;
            }
            // A repeated close while the quit is pending is just cancelled.
            if (!pulse.Enabled) return;
            pulse.Stop();
            try {
                await web.CoreWebView2.ExecuteScriptAsync("nativeCommand('quit')");
            } finally {
                // Whether or not the script throws, the form is allowed to close, and the close is
                // posted because this one was cancelled.
                canExit = true;
                BeginInvoke(new Action(Close));
            }
            return;
        }
        // The final pass releases the tray icon, the mini form and the power-event handler.
        canExit = true;
        pulse.Stop();
        tray.Visible = false;
        tray.Dispose();
        mini.Dispose();
        SystemEvents.PowerModeChanged -= PowerChanged;
        base.OnFormClosing(e);
    }

    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        bool created;
        // The named mutex allows one instance per session; a second launch shows a message and
        // exits.
        using (new System.Threading.Mutex(true, "Local\\Waraqa4Desktop", out created)) {
            if (!created) {
                MessageBox.Show("ورقة مفتوح بالفعل. افتحه من الأيقونة جنب الساعة.", "ورقة");
                return;
            }
            try {
                string dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Waraqa4", "Data");
                using (DesktopApp app = new DesktopApp(dataPath)) {
                    Application.Run(app);
                    // Disposes the store after the message loop returns and before the form is
                    // disposed.
                    app.Store.Dispose();
                }
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "ورقة");
            }
        }
    }
}
