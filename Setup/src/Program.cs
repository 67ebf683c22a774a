/*
 * Main picks uninstall mode from a lone /uninstall argument or from running as Uninstall.exe,
 * holds a session mutex, asks for confirmation, then calls Install or Remove with the static
 * paths. Install extracts embedded resources into a random staging folder inside the install root,
 * then moves or replaces each file into place. It records each file it commits, so a failure
 * restores the previous copies or deletes the new ones before rethrowing. Remove deletes the
 * listed files, shortcuts, a matching Run value and the uninstall key, and moves its own running
 * executable to the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

static class Installer {
  /// <summary>
  /// Per-user uninstall key that Install fills with values and Remove deletes.
  /// </summary>
  const string Registration = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Waraqa4";
  const string Shortcut = "Waraqa 5.lnk";
  static readonly string Root = Path.Combine(Folder(Environment.SpecialFolder.LocalApplicationData), "Programs", "Waraqa4");
  static readonly string Desktop = Folder(Environment.SpecialFolder.DesktopDirectory);
  static readonly string Menu = Folder(Environment.SpecialFolder.Programs);
  /// <summary>
  /// Each name is both a manifest resource name for Extract and a file that Remove deletes;
  /// Uninstall.exe is handled separately.
  /// </summary>
  static readonly string[] Files = { "Waraqa.exe", "WebView2Loader.dll", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "Guide.txt", "Tajawal.txt", "WebView2.txt", "WebView2-Notice.txt" };
  static string Folder(Environment.SpecialFolder folder) { return Environment.GetFolderPath(folder); }
  static void Extract(string name, string target) {
    // The resource name must match exactly, and the target file exists before the copy starts.
    using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) using (FileStream output = File.Create(target)) source.CopyTo(output);
  }
  static void Link(string path, string exe) {
    // Late-bound COM through WScript.Shell and dynamic, so no interop assembly is needed.
    dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
    dynamic link = shell.CreateShortcut(path);
    link.TargetPath = exe; link.WorkingDirectory = Path.GetDirectoryName(exe); link.IconLocation = exe + ",0"; link.Description = "ورقة 5.3.1 | مكتب المذاكرة"; link.Save();
    // Releases both COM objects once the shortcut is saved.
    foreach (object com in new object[] { link, shell }) if (System.Runtime.InteropServices.Marshal.IsComObject(com)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(com);
  }
  internal static void Install(string root, string desktop, string menu, string registry) {
    Directory.CreateDirectory(root);
    // Staging lives inside root, so the later Replace and Move stay on one volume.
    string work = Path.Combine(root, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work);
    string exe = Path.Combine(root, "Waraqa.exe"); string uninstall = Path.Combine(root, "Uninstall.exe");
    var names = new List<string>(Files); names.Add("Uninstall.exe"); var committed = new List<string>();
    try {
      foreach (string name in Files) Extract(name, Path.Combine(work, name));
      // The running setup becomes the uninstaller, which Main recognises by its file name.
      File.Copy(Application.ExecutablePath, Path.Combine(work, "Uninstall.exe"));
      foreach (string name in names) {
        string destination = Path.Combine(root, name), source = Path.Combine(work, name);
        // Replace leaves the old file as name.prev in staging, and rollback restores from that
        // copy.
        if (File.Exists(destination)) File.Replace(source, destination, source + ".prev"); else File.Move(source, destination);
        committed.Add(name);
      }
      foreach (string target in new[] { desktop, menu }) {
        if (string.IsNullOrEmpty(target)) continue;
        Directory.CreateDirectory(target); Link(Path.Combine(target, Shortcut), exe);
      }
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registry)) {
        key.SetValue("DisplayName", "Waraqa 5.3.1 | ورقة"); key.SetValue("DisplayVersion", "5.3.1"); key.SetValue("DisplayIcon", exe);
        key.SetValue("InstallLocation", root); key.SetValue("UninstallString", '"' + uninstall + "\" /uninstall");
      }
    } catch {
      // For example, if Guide.txt fails after Waraqa.exe and WebView2Loader.dll were committed,
      // only those two are restored from .prev, or deleted if they were new.
      foreach (string name in committed) {
        string previous = Path.Combine(work, name + ".prev"), current = Path.Combine(root, name);
        if (File.Exists(previous)) File.Replace(previous, current, null); else File.Delete(current);
      }
      throw;
    } finally {
      // File.Delete ignores missing files, so already-moved names are harmless, and
      // Directory.Delete then needs the folder empty.
      foreach (string name in names) { File.Delete(Path.Combine(work, name)); File.Delete(Path.Combine(work, name + ".prev")); }
      Directory.Delete(work);
    }
  }
  internal static void Remove(string root, string desktop, string menu, string registry) {
    foreach (string name in Files) File.Delete(Path.Combine(root, name));
    foreach (string target in new[] { desktop, menu }) {
      if (!string.IsNullOrEmpty(target)) File.Delete(Path.Combine(target, Shortcut));
    }
    // The Run value is removed only when, with quotes trimmed, it equals this root's executable
    // path under an exact, case-sensitive comparison.
    using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
      if (run != null && Convert.ToString(run.GetValue("Waraqa4")).Trim('"') == Path.Combine(root, "Waraqa.exe")) run.DeleteValue("Waraqa4", false);
    // Passing false means no exception when the key is already gone.
    Registry.CurrentUser.DeleteSubKey(registry, false);
    string helper = Path.Combine(root, "Uninstall.exe");
    if (File.Exists(helper)) {
      // A running executable cannot be deleted but can be moved, and moving it to a unique temp
      // name lets root become empty.
      if (string.Equals(Application.ExecutablePath, helper, StringComparison.OrdinalIgnoreCase)) File.Move(helper, Path.Combine(Path.GetTempPath(), "Waraqa-uninstalled-" + Guid.NewGuid().ToString("N") + ".exe"));
      else File.Delete(helper);
    }
    // Root is deleted only when nothing else is left in it.
    if (Directory.GetFileSystemEntries(root).Length == 0) Directory.Delete(root);
  }
  [STAThread] static void Main(string[] args) {
    Application.EnableVisualStyles();
    // && binds before ||, so either a single /uninstall argument or the Uninstall.exe name selects
    // removal.
    bool uninstall = args.Length == 1 && args[0] == "/uninstall" || Path.GetFileName(Application.ExecutablePath).Equals("Uninstall.exe", StringComparison.OrdinalIgnoreCase);
    bool firstInstance;
    // If another process in this session already holds the mutex, the user is asked to quit first
    // and nothing runs.
    using (var single = new System.Threading.Mutex(true, @"Local\Waraqa4Desktop", out firstInstance)) {
      if (!firstInstance) { MessageBox.Show("اخرج من ورقة من الأيقونة جنب الساعة الأول.", "ورقة"); return; }
      // Any exception, including the one Install rethrows after rollback, ends up as an error
      // message box.
      try {
        if (!Environment.Is64BitOperatingSystem) { MessageBox.Show("النسخة دي محتاجة ويندوز 64 بت."); return; }
        string text = uninstall ? "إزالة البرنامج والاختصارات؟ بياناتك هتفضل محفوظة على الجهاز." : "تثبيت ورقة 5.3.1 لحسابك مع اختصار على سطح المكتب وفي ابدأ؟\n\n" + Root;
        if (MessageBox.Show(text, "ورقة 5.3.1", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        if (uninstall) Remove(Root, Desktop, Menu, Registration); else Install(Root, Desktop, Menu, Registration);
        MessageBox.Show(uninstall ? "تمت إزالة البرنامج." : "التثبيت اكتمل. افتح Waraqa 5 من سطح المكتب أو قائمة ابدأ.", "ورقة");
      } catch (Exception ex) { MessageBox.Show(ex.Message, "تعذّر إكمال العملية", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
  }
}
