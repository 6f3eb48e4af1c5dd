/*
 * Loads and saves HubState as JSON at a single path. Load returns defaults when the file is
 * missing, and also when it is unreadable, malformed or of another version; in those failure cases
 * it sets Error and copies the bad file aside. Save normalizes the state, writes a temporary file
 * and swaps it into place.
 */
using System;
using System.IO;
using UnityEngine;

namespace Zalmevel.CentralHub {
public sealed class HubStateStore {
    private readonly string path;
    public string Error { get; private set; }

    public HubStateStore(string path) { this.path = path; }

    public HubState Load() {
        Error = null;
        try {
            // A missing file is the normal first run, so Error stays null.
            if (!File.Exists(path)) return new HubState();
            var state = JsonUtility.FromJson<HubState>(File.ReadAllText(path));
            // A wrong version is raised as InvalidDataException so it takes the same recovery path
            // as malformed JSON, which JsonUtility reports as ArgumentException.
            if (state == null || state.version != 1) throw new InvalidDataException("Unsupported state");
            state.Normalize();
            return state;
        } catch (Exception exception) when (exception is IOException || exception is ArgumentException || exception is UnauthorizedAccessException || exception is InvalidDataException) {
            Error = "Saved preferences could not be read. Defaults loaded.";
            // The copy overwrites any earlier ".recovery" file; its own failures are ignored so
            // defaults are still returned.
            try { if (File.Exists(path)) File.Copy(path, path + ".recovery", true); }
            catch (IOException) {} catch (UnauthorizedAccessException) {}
            return new HubState();
        }
    }

    public bool Save(HubState state) {
        try {
            // Normalize changes the caller's object too, so in-memory state matches what is
            // written.
            state.Normalize();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writing to ".tmp" first leaves the existing file untouched if the write fails
            // partway.
            File.WriteAllText(path + ".tmp", JsonUtility.ToJson(state, true));
            // File.Replace requires an existing destination and keeps the old file as ".bak"; the
            // first save moves the temp file instead.
            if (File.Exists(path)) File.Replace(path + ".tmp", path, path + ".bak");
            else File.Move(path + ".tmp", path);
            Error = null;
            return true;
        } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException) {
            // Error stays set until a later successful Save or the next Load.
            Error = "Could not save on this device. Changes remain in this session.";
            return false;
        }
    }
}
}
