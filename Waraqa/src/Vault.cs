/*
 * The app's store in its data folder: the page's state, one JSON text, in state.json. The file is
 * held open for the store's lifetime, so no other process writes it meanwhile. Each save rewrites
 * it and flushes it to disk before returning; Dispose closes the file.
 */
using System;
using System.IO;
using System.Text;

internal sealed class Vault : IDisposable {
    private readonly FileStream file;

    public Vault(string root) {
        Directory.CreateDirectory(root);
        file = new FileStream(Path.Combine(root, "state.json"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
    }

    /// <summary>
    /// Returns the saved state, or an empty string before the first save.
    /// </summary>
    public string Load() {
        var data = new byte[file.Length];
        file.Position = 0;
        for (int read = 0; read < data.Length; ) read += file.Read(data, read, data.Length - read);
        return Encoding.UTF8.GetString(data);
    }

    public void Save(string state) {
        byte[] data = Encoding.UTF8.GetBytes(state);
        file.Position = 0;
        file.Write(data, 0, data.Length);
        file.SetLength(data.Length);
        file.Flush(true);
    }

    public void Dispose() {
        file.Dispose();
    }
}
