/*
 * Stand-in for the Windows Script Host's WScript.Shell COM object, which Mono cannot activate.
 * Mono's Interaction.CreateObject("WScript.Shell") finds this class by its ProgId in the setup's
 * folder. Save writes the shortcut's fields into the file at its path, one "name=value" a line,
 * instead of a Windows .lnk.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace WScript {
    [ComVisible(true)]
    [ProgId("WScript.Shell")]
    public class Shell {
        public Shortcut CreateShortcut(string pathLink) {
            return new Shortcut(pathLink);
        }
    }

    public class Shortcut {
        private readonly string path;

        public Shortcut(string path) {
            this.path = path;
        }

        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public void Save() {
            File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory, "IconLocation=" + IconLocation, "Description=" + Description });
        }
    }
}
