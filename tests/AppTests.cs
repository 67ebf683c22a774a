/*
 * Exercises DesktopApp through the Bridge it registers, the CoreWebView2 hooks, and private fields
 * and methods reached by reflection. Console output goes into a StringWriter, so every script the
 * app runs lands there and tests search it for nativeCommand calls. Tests run one at a time
 * because Console.SetOut is process-wide, and parallel tests would mix their captured scripts.
 * Dispose shuts the form if a test left it open, then closes the store before deleting the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the app on a data folder of its own, as Main does, with the WebView2 stand-in,
// which writes the scripts the app runs to stdout.
public sealed class AppTests : IDisposable {
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, and xUnit builds a new instance for each
    /// test, so no two tests share a state.json.
    /// </summary>
    private readonly string data = Path.Combine(Path.GetTempPath(), "waraqa-" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter output = new StringWriter();
    private DesktopApp app;
    private CoreWebView2 core;
    private Bridge bridge;

    public AppTests() {
        Console.SetOut(output);
        Start();
    }

    private void Start() {
        app = new DesktopApp(data);
        app.Show();
        // The core is set only after messages are pumped, so the loop pumps until it appears and
        // gives up after 100 passes; a core still null then fails on HostObjects below.
        for (int i = 0; i < 100 && Web().CoreWebView2 == null; i++) Application.DoEvents();
        core = Web().CoreWebView2;
        bridge = (Bridge)core.HostObjects["waraqa"];
    }

    private WebView2 Web() {
        return app.Controls.OfType<WebView2>().Single();
    }

    private static T Field<T>(object target, string name) {
        return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
    }

    private static void Pump() {
        // A fixed 20 passes lets messages queued by a close or a click run; it does not wait on
        // any condition.
        for (int i = 0; i < 20; i++) Application.DoEvents();
    }

    public void Dispose() {
        if (!app.IsDisposed) {
            typeof(DesktopApp).GetField("canExit", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(app, true);
            app.Close();
            app.Dispose();
        }
        // The store holds state.json open, which blocks deleting the folder on Windows, so it is
        // disposed first; a second Dispose after the restart test is harmless for a FileStream.
        app.Store.Dispose();
        Directory.Delete(data, true);
    }

    [Fact]
    public void StartServesTheEmbeddedPageWithItsHeaders() {
        Assert.True(Directory.Exists(Path.Combine(data, "Profile")));
        Assert.True(Field<Timer>(app, "pulse").Enabled);
        Assert.Equal(200, core.Response.StatusCode);
        Assert.Contains("Content-Security-Policy: default-src 'none'", core.Response.Headers);
        Assert.Contains("function nativeCommand(", new StreamReader(core.Response.Content).ReadToEnd());
    }

    [Fact]
    public void RequestAndNavigationRules() {
        foreach (string sync in new[] { "https://sync.waraqa.example/api/sync", "https://sync.waraqa.example/version.json", "https://sync.waraqa.example/download/Waraqa-Setup.exe" })
            Assert.Null(core.Request(sync));
        Assert.Equal(404, core.Request("https://sync.waraqa.example/api/other").StatusCode);
        Assert.Equal(404, core.Request("http://waraqa.local/").StatusCode);
        Assert.Null(core.Request("data:text/plain,x"));

        var cancelled = new System.Collections.Generic.Dictionary<string, bool>();
        // Subscribed after the app's own handler, so it runs second and records Cancel as the app
        // left it: only the page root and blobs of the local origin stay allowed.
        core.NavigationStarting += (s, e) => cancelled[e.Uri] = e.Cancel;
        foreach (string uri in new[] { "https://waraqa.local/", "blob:https://waraqa.local/1f2e", "https://waraqa.local/other", "https://example.com/" }) core.Navigate(uri);
        Assert.False(cancelled["https://waraqa.local/"]);
        Assert.False(cancelled["blob:https://waraqa.local/1f2e"]);
        Assert.True(cancelled["https://waraqa.local/other"]);
        Assert.True(cancelled["https://example.com/"]);
        Assert.True(core.OpenWindow());
    }

    [Fact]
    public void StateSavedThroughBridgeIsLoadedAfterARestart() {
        Assert.Equal("", bridge.Load());
        // The second text is 14 bytes against the first's 37, so Save's SetLength keeps bytes 15
        // to 37 of the first out of the file; without it the load would return 37 bytes.
        bridge.Save("{\"minutes\":45,\"log\":[{\"minutes\":45}]}");
        bridge.Save("{\"minutes\":30}");
        app.Close();
        Pump();
        Assert.True(app.IsDisposed);
        // Disposing the old store releases state.json, whose FileShare.Read would refuse the
        // read-write open by the new DesktopApp's store.
        app.Store.Dispose();
        Start();
        Assert.Equal("{\"minutes\":30}", bridge.Load());
    }

    [Fact]
    public void CloseHidesToTheTrayWhileKeepOpenAndTrayExitQuits() {
        bridge.UpdateClock("24:59", true, true, false, "");
        app.Close();
        Pump();
        Assert.False(app.Visible);
        Assert.False(app.IsDisposed);
        Assert.Contains("nativeCommand('hide')", output.ToString());
        Assert.DoesNotContain("nativeCommand('quit')", output.ToString());

        // Items[2] is the tray menu's exit entry by position only; reordering the menu changes
        // what this clicks.
        Field<NotifyIcon>(app, "tray").ContextMenuStrip.Items[2].PerformClick();
        Pump();
        Assert.Contains("nativeCommand('quit')", output.ToString());
        Assert.True(app.IsDisposed);
    }

    [Fact]
    public void CloseWithoutKeepOpenQuitsThePageThenCloses() {
        bridge.UpdateClock("25:00", false, false, false, "");
        app.Close();
        Pump();
        Assert.DoesNotContain("nativeCommand('hide')", output.ToString());
        Assert.Contains("nativeCommand('quit')", output.ToString());
        Assert.True(app.IsDisposed);
    }

    [Fact]
    public void MiniTimerTogglesOrRestoresDuringReview() {
        Form mini = Field<Form>(app, "mini");
        Button button = Field<Button>(app, "timerButton");
        bridge.ToggleMini();
        Assert.True(mini.Visible);
        Assert.False(app.Visible);
        button.PerformClick();
        Assert.Contains("nativeCommand('toggle')", output.ToString());

        // awaiting, the fourth argument, switches the button to its end-of-session text, and a
        // click then restores the main form instead of sending toggle, as the single toggle line
        // below confirms.
        bridge.UpdateClock("00:00", false, false, true, "");
        Assert.Equal("انتهت الجلسة", button.Text);
        button.PerformClick();
        Assert.False(mini.Visible);
        Assert.True(app.Visible);
        Assert.Single(output.ToString().Split('\n'), line => line.Contains("toggle"));

        bridge.ToggleMini();
        mini.Close();
        Pump();
        Assert.False(mini.IsDisposed);
        Assert.False(mini.Visible);
        Assert.True(app.Visible);
    }

    [Fact]
    public void PulseTicksTheHiddenPageAndRaisesTheReminderOnceWhenIdle() {
        Timer pulse = Field<Timer>(app, "pulse");
        MethodInfo tick = typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance);
        string now = DateTime.Now.ToString("HH:mm");
        // The reminder equals the current HH:mm, so visibility and running decide the outcome; a
        // minute boundary passed between these lines would make the last assert fail.
        bridge.UpdateClock("10:00", false, true, false, now);
        tick.Invoke(pulse, new object[] { EventArgs.Empty });
        Assert.Equal("", Field<string>(app, "lastAlert"));
        Assert.DoesNotContain("tick();nativeTick()", output.ToString());

        app.Hide();
        bridge.UpdateClock("25:00", false, false, false, now);
        tick.Invoke(pulse, new object[] { EventArgs.Empty });
        Assert.Contains("tick();nativeTick()", output.ToString());
        // lastAlert now holds today's short date, recording that the reminder was raised today.
        Assert.Equal(DateTime.Today.ToShortDateString(), Field<string>(app, "lastAlert"));
    }

    [Fact]
    public void SuspendStopsTheSessionPrintAndFullScreen() {
        MethodInfo power = typeof(DesktopApp).GetMethod("PowerChanged", BindingFlags.NonPublic | BindingFlags.Instance);
        power.Invoke(app, new object[] { null, new PowerModeChangedEventArgs(PowerModes.Resume) });
        Pump();
        Assert.DoesNotContain("sleep", output.ToString());
        power.Invoke(app, new object[] { null, new PowerModeChangedEventArgs(PowerModes.Suspend) });
        Pump();
        Assert.Contains("nativeCommand('sleep')", output.ToString());

        bridge.PrintPage();
        Assert.Contains("ShowPrintUI(Browser)", output.ToString());

        // Raises ContainsFullScreenElementChanged as the page would; the form drops its border,
        // then returns to a sizable, normal window.
        core.SetFullScreen(true);
        Assert.Equal(FormBorderStyle.None, app.FormBorderStyle);
        core.SetFullScreen(false);
        Assert.Equal(FormBorderStyle.Sizable, app.FormBorderStyle);
        Assert.Equal(FormWindowState.Normal, app.WindowState);
    }
}
