/*
 * Runs the study timer page inside a window, alongside a tray icon and a small top-most timer
 * form, and can hide to the tray instead of quitting. The page is served from an embedded resource
 * under a fixed local origin. The script calls back through a host object, and this form drives
 * the page with nativeCommand calls. A one-second timer ticks the page while the window is hidden
 * and raises the daily reminder. Closing goes through OnFormClosing, which either hides the window
 * or asks the page to quit and then closes again; canExit decides which pass runs.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

internal sealed class DesktopApp : Form {
    /// <summary>
    /// The page is served at this address, and it is the only navigation target allowed besides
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
    /// Set from the page through UpdateClock; when true, a user close hides the window instead of
    /// quitting.
    /// </summary>
    private bool keepOpen;
    /// <summary>
    /// Set only by the tray exit item, so that exit quits even while keepOpen is true.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Once true, neither this form nor the mini form cancels a close any longer.
    /// </summary>
    private bool canExit;
    /// <summary>
    /// running and review mirror page state; either one blocks the reminder.
    /// </summary>
    private bool running;
    private bool review;
    /// <summary>
    /// Compared with the clock as "HH:mm"; the clock string is never empty, so an empty reminder
    /// never fires.
    /// </summary>
    private string reminder = "";
    /// <summary>
    /// Date of the last reminder shown, which limits reminders to one per day.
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
        // Marks the close as an explicit exit before closing, which bypasses the hide-to-tray
        // branch.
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
            // When a session is awaiting review, a click reopens the main window instead of
            // starting or stopping the timer.
            if (review) Restore(); else Command("toggle");
        };
        mini.Controls.Add(timerButton);
        // Closing the mini timer only hides it and brings the main window back, until canExit
        // allows a real close.
        mini.FormClosing += (s, e) => {
            if (!canExit) {
                e.Cancel = true;
                mini.Hide();
                Restore();
            }
        };

        pulse.Interval = 1000;
        pulse.Tick += (s, e) => {
            // Only while the main window is hidden, the page's tick functions are run from here
            // each second.
            if (!Visible && web.CoreWebView2 != null) web.CoreWebView2.ExecuteScriptAsync("tick();nativeTick()");
            // For a reminder of "07:30", any tick from 07:30:00 to 07:30:59 matches. After the
            // first alert, lastAlert holds today's date, so the remaining ticks and later minutes
            // skip it.
            if (!running && !review && reminder == DateTime.Now.ToString("HH:mm") && lastAlert != DateTime.Today.ToShortDateString())
                Alert("ميعاد المذاكرة. ابدأ بخمس دقايق!");
        };
        SystemEvents.PowerModeChanged += PowerChanged;
        Shown += async (s, e) => await Initialize();
    }

    private void PowerChanged(object sender, PowerModeChangedEventArgs e) {
        // BeginInvoke needs a window handle and moves the page command onto the UI thread.
        if (e.Mode == PowerModes.Suspend && IsHandleCreated) BeginInvoke(new Action(() => Command("sleep")));
    }

    /// <summary>
    /// Prepares the web view and starts the pulse timer only after setup succeeds; on failure it
    /// reports the error and closes for real.
    /// </summary>
    private async Task Initialize() {
        try {
            // The browser profile lives under the data folder passed to the constructor.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(root, "Profile"), null);
            await web.EnsureCoreWebView2Async(env);
            CoreWebView2 core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.AddHostObjectToScript("waraqa", new Bridge(this));
            // Every request is routed here. The origin is answered with the embedded page plus a
            // restrictive policy header. Three exact server URLs go to the network, because
            // returning without a response leaves them alone. Any other http or https request gets
            // a 404. Other schemes are left unanswered.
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
                // Any navigation away from the origin or its blob URLs is cancelled.
                if (e.Uri != Origin && !e.Uri.StartsWith("blob:https://waraqa.local/")) e.Cancel = true;
            };
            // Marking new-window requests handled without a target keeps any popup from opening.
            core.NewWindowRequested += (s, e) => e.Handled = true;
            core.ContainsFullScreenElementChanged += (s, e) => {
                // Passing through Normal before removing the border lets the later Maximized fill
                // the screen without a frame. oldState restores the earlier state on exit.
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
            pulse.Start();
        } catch (Exception ex) {
            // canExit is set first so that the close below is not cancelled.
            MessageBox.Show("تعذّر فتح النافذة. تأكّد من وجود Microsoft Edge WebView2 Runtime أو استخدم index.html.\n" + ex.Message, Text);
            canExit = true;
            Close();
        }
    }

    public void PrintPage() {
        web.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
    }

    /// <summary>
    /// Called from the page to push its state. When a session awaits review, the mini button shows
    /// the end label instead of the time.
    /// </summary>
    public void UpdateClock(string time, bool keep, bool active, bool awaiting, string alarm) {
        keepOpen = keep;
        running = active;
        review = awaiting;
        reminder = alarm;
        timerButton.Text = awaiting ? "انتهت الجلسة" : time;
        tray.Text = "ورقة · " + time;
    }

    public void Alert(string message) {
        // Only reminder messages, matched by their prefix, are limited to one per day; other
        // messages always show a balloon.
        if (message.StartsWith("ميعاد")) {
            if (lastAlert == DateTime.Today.ToShortDateString()) return;
            lastAlert = DateTime.Today.ToShortDateString();
        }
        tray.ShowBalloonTip(6500, "ورقة", message, ToolTipIcon.Info);
    }

    /// <summary>
    /// Hides the mini timer and brings the main window back to normal size and focus.
    /// </summary>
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
    /// Fire-and-forget: callers do not wait for the script, and nothing is sent before the web view
    /// exists.
    /// </summary>
    private async void Command(string command) {
        if (web.CoreWebView2 != null) {
            await web.CoreWebView2.ExecuteScriptAsync("nativeCommand('" + command + "')");
        }
    }

    protected override async void OnFormClosing(FormClosingEventArgs e) {
        // The first pass handles a user close after the web view is ready. It either hides to the
        // tray or asks the page to quit and then closes again.
        if (!canExit && web.CoreWebView2 != null && e.CloseReason == CloseReason.UserClosing) {
            e.Cancel = true;
            if (keepOpen && !closing) {
                Command("hide");
                Hide();
                Alert("ورقة شغّال جنب الساعة.");
                return;
            }
            // A stopped pulse means a quit is already under way or setup never finished, so a
            // repeated close is simply cancelled.
            if (!pulse.Enabled) return;
            pulse.Stop();
            try {
                await web.CoreWebView2.ExecuteScriptAsync("nativeCommand('quit')");
            } finally {
                // The finally block lets the second close pass through even if the quit script
                // fails. The close is posted, because this closing event was cancelled.
                canExit = true;
                BeginInvoke(new Action(Close));
            }
            return;
        }
        // The real close stops the timer, removes the tray icon, disposes the mini form and
        // unhooks the power event.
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
        // The named mutex is held for the whole run, so a second launch finds it taken, shows a
        // message and returns.
        using (new System.Threading.Mutex(true, "Local\\Waraqa4Desktop", out created)) {
            if (!created) {
                MessageBox.Show("ورقة مفتوح بالفعل. افتحه من الأيقونة جنب الساعة.", "ورقة");
                return;
            }
            try {
                string dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Waraqa4", "Data");
                using (DesktopApp app = new DesktopApp(dataPath)) {
                    Application.Run(app);
                    // The store is disposed once the message loop has ended, before the form
                    // itself is disposed.
                    app.Store.Dispose();
                }
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "ورقة");
            }
        }
    }
}
