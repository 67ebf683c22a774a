/*
 * Checks the embedded page end to end without the desktop form: Run opens it from a temp file in
 * headless Chromium and returns its final title. The test runs it twice, once as it is and once
 * with a recording host object put before the page's scripts, and compares the title's JSON with
 * expected values.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

// The embedded page in headless Chromium, whose virtual time runs a one-minute session at once.
// A driver script after the page's own sets the settings, starts a session, waits for the review
// and records it; the results end up in the title that --dump-dom prints.
public sealed class PageTests {
    /// <summary>
    /// set dispatches a bubbling change event so listeners on the element or its ancestors react as
    /// to user input. Without a host the run reloads, and sessionStorage, which survives reload,
    /// makes the second load report minutes, keep, reminder, log count and clock, expected as "1",
    /// true, "21:00", 1 and "01:00".
    /// </summary>
    private const string Driver = @"<script>
function set(id, value) { var e = $(id); e[e.type == 'checkbox' ? 'checked' : 'value'] = value; e.dispatchEvent(new Event('change', { bubbles: true })); }
if (sessionStorage.getItem('done')) document.title = JSON.stringify([$('minutes').value, $('keep').checked, $('reminder').value, $('log').children.length, $('clock').textContent]);
else {
  set('minutes', 1); set('keep', true); set('reminder', '21:00'); $('toggle').click();
  var wait = setInterval(function () {
    if ($('done').hidden) return;
    clearInterval(wait);
    if (host) { $('mini').click(); $('print').click(); }
    $('done').click();
    sessionStorage.setItem('done', '1');
    if (host) document.title = JSON.stringify(calls); else location.reload();
  }, 1000);
}
</script></body>";

    /// <summary>
    /// Host takes the place of each &lt;script&gt; and ends with one itself, so the page's tags
    /// stay intact; Load returns '' so the page starts without state, and every other method only
    /// pushes its name and arguments into calls.
    /// </summary>
    private const string Host = @"<script>
var calls = [], record = function (name) { return function () { calls.push([name].concat([].slice.call(arguments))); }; };
window.chrome = window.chrome || {};
chrome.webview = { hostObjects: { sync: { waraqa: { Load: function () { return ''; }, Save: record('Save'), UpdateClock: record('UpdateClock'), Alert: record('Alert'), ToggleMini: record('ToggleMini'), PrintPage: record('PrintPage') } } } };
</script><script>";

    private static string Run(string page) {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "index.html");
        File.WriteAllText(file, page);
        var chromium = Process.Start(new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync --user-data-dir=" + folder + "/profile --virtual-time-budget=90000 --dump-dom file://" + file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        chromium.ErrorDataReceived += (s, e) => { };
        chromium.BeginErrorReadLine();
        // Stdout is read to the end before WaitForExit and stderr is drained asynchronously, so
        // neither pipe can fill and stall Chromium.
        string dom = chromium.StandardOutput.ReadToEnd();
        chromium.WaitForExit();
        Directory.Delete(folder, true);
        // 7 is the length of "<title>".
        int start = dom.IndexOf("<title>") + 7;
        return dom.Substring(start, dom.IndexOf("</title>") - start);
    }

    [Fact]
    public void SessionCountsDownToReviewIsRecordedAndHandsTheHostItsValues() {
        string page = new StreamReader(typeof(DesktopApp).Assembly.GetManifestResourceStream("index")).ReadToEnd();
        Assert.Equal("[\"1\",true,\"21:00\",1,\"01:00\"]", Run(page.Replace("</body>", Driver)));

        string calls = Run(page.Replace("<script>", Host).Replace("</body>", Driver));
        Assert.Contains("[\"UpdateClock\",\"00:59\",true,true,false,\"21:00\"]", calls);
        Assert.Contains("[\"UpdateClock\",\"00:00\",true,false,true,\"21:00\"]", calls);
        Assert.Contains("[\"Alert\",\"خلصت الجلسة! سجّلها وخد راحة.\"]", calls);
        Assert.Contains("[\"ToggleMini\"]", calls);
        Assert.Contains("[\"PrintPage\"]", calls);
        Assert.Contains("\\\"log\\\":[{", calls);
    }
}
