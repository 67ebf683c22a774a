/*
 * The host object that DesktopApp registers as "waraqa"; the page reaches it as
 * chrome.webview.hostObjects.sync.waraqa. Clock, alert, print and mini timer calls go to the form,
 * and the page's state is loaded and saved through the form's store.
 */
using System.Runtime.InteropServices;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public sealed class Bridge {
    private readonly DesktopApp app;

    internal Bridge(DesktopApp app) {
        this.app = app;
    }

    public void UpdateClock(string time, bool keep, bool running, bool awaiting, string reminder) {
        app.UpdateClock(time, keep, running, awaiting, reminder);
    }

    public void Alert(string message) {
        app.Alert(message);
    }

    public void PrintPage() {
        app.PrintPage();
    }

    public void ToggleMini() {
        app.ToggleMini();
    }

    public string Load() {
        return app.Store.Load();
    }

    public void Save(string state) {
        app.Store.Save(state);
    }
}
