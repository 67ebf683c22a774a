/*
 * Checks Installer.Install and Installer.Remove against a throwaway folder tree and a uniquely
 * named current-user key, asserting the exact files, shortcut lines and registry values left
 * behind. Dispose undoes each test, including the Waraqa4 value in the current user's Run key,
 * which the tests write directly. Install is also checked to undo its work when it throws and to
 * overwrite on reinstall.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

// Install and Remove on folders and a registry key of the test's own; shortcuts are made by the
// WScript.Shell stand-in beside the tests.
public sealed class SetupTests : IDisposable {
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly string folder = Path.Combine(Path.GetTempPath(), "waraqa-setup-" + Guid.NewGuid().ToString("N"));
    private readonly string root, desktop, registry = @"Software\WaraqaTests\" + Guid.NewGuid().ToString("N");

    public SetupTests() {
        root = Path.Combine(folder, "Programs", "Waraqa4");
        desktop = Path.Combine(folder, "Desktop");
    }

    public void Dispose() {
        Registry.CurrentUser.DeleteSubKeyTree(registry, false);
        // Passing false makes DeleteSubKeyTree and DeleteValue skip a missing key or value, so
        // Dispose works whether or not the test created them.
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(Run)) run.DeleteValue("Waraqa4", false);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    private string[] Entries() {
        // Ordinal sorting gives a fixed order to compare against, whatever order the file system
        // lists entries in.
        return Directory.GetFileSystemEntries(root).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
    }

    [Fact]
    public void InstallPacksTheAppBuildShortcutsAndKeyAndReinstallReplaces() {
        Installer.Install(root, desktop, "", registry);
        Assert.Equal(new[] { "Guide.txt", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "Tajawal.txt", "Uninstall.exe", "Waraqa.exe", "WebView2-Notice.txt", "WebView2.txt", "WebView2Loader.dll" }, Entries());
        string exe = Path.Combine(root, "Waraqa.exe");
        // Waraqa.exe must be a byte-for-byte copy of the assembly that holds DesktopApp.
        Assert.Equal(File.ReadAllBytes(typeof(DesktopApp).Assembly.Location), File.ReadAllBytes(exe));
        Assert.Contains("TargetPath=" + exe, File.ReadAllLines(Path.Combine(desktop, "Waraqa 5.lnk")));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registry)) {
            Assert.Equal(new[] { "DisplayIcon", "DisplayName", "DisplayVersion", "InstallLocation", "UninstallString" }, key.GetValueNames().OrderBy(name => name, StringComparer.Ordinal));
            Assert.Equal('"' + Path.Combine(root, "Uninstall.exe") + "\" /uninstall", key.GetValue("UninstallString"));
        }

        File.WriteAllText(Path.Combine(root, "Guide.txt"), "old");
        Installer.Install(root, desktop, "", registry);
        Assert.NotEqual("old", File.ReadAllText(Path.Combine(root, "Guide.txt")));
        // Still 9 entries: reinstalling overwrote files rather than adding any.
        Assert.Equal(9, Entries().Length);
    }

    [Fact]
    public void FailedInstallRestoresReplacedFilesDeletesNewOnesAndRethrows() {
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "Waraqa.exe"), "old");
        // A file at the desktop path makes Install throw partway; afterwards only the earlier
        // Waraqa.exe may remain, with its old content, and no key.
        File.WriteAllText(desktop, "a file where the desktop folder should be");
        Assert.ThrowsAny<IOException>(() => Installer.Install(root, desktop, "", registry));
        Assert.Equal(new[] { "Waraqa.exe" }, Entries());
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "Waraqa.exe")));
        Assert.Null(Registry.CurrentUser.OpenSubKey(registry));
    }

    [Fact]
    public void RemoveDeletesOnlyAMatchingRunValueAndKeepsARootThatHoldsOtherFiles() {
        Installer.Install(root, desktop, "", registry);
        File.WriteAllText(Path.Combine(root, "notes.txt"), "mine");
        // This Run value points outside root, so Remove must leave it; the second pass points it
        // at root's Waraqa.exe and expects it deleted.
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(Run)) run.SetValue("Waraqa4", "\"" + Path.Combine(folder, "Waraqa.exe") + "\"");
        Installer.Remove(root, desktop, "", registry);
        Assert.Equal(new[] { "notes.txt" }, Entries());
        Assert.False(File.Exists(Path.Combine(desktop, "Waraqa 5.lnk")));
        Assert.Null(Registry.CurrentUser.OpenSubKey(registry));
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(Run)) Assert.NotNull(run.GetValue("Waraqa4"));

        File.Delete(Path.Combine(root, "notes.txt"));
        Installer.Install(root, desktop, "", registry);
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(Run)) run.SetValue("Waraqa4", "\"" + Path.Combine(root, "Waraqa.exe") + "\"");
        Installer.Remove(root, desktop, "", registry);
        // Once root holds nothing else, Remove deletes the folder itself.
        Assert.False(Directory.Exists(root));
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(Run)) Assert.Null(run.GetValue("Waraqa4"));
    }
}
