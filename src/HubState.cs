/*
 * Holds the saved preferences, checklist, memory books and village and garage choices as one
 * serializable object for JSON storage. Normalize repairs a loaded or about-to-be-saved instance
 * in place. It maps legacy theme ids, clamps numeric ranges and drops null entries. It also
 * truncates text, moves each memory's old single photo or video into its media list once, and puts
 * memories with no matching book into a newly created book.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalmevel.CentralHub {
[Serializable]
public sealed class HubState {
    /// <summary>
    /// HubStateStore.Load rejects any file whose version is not 1 and falls back to defaults.
    /// </summary>
    public int version = 1;
    public string theme = "modern-light";
    public float animationSpeed = 1f;
    public bool reducedMotion;
    public string tripName = "My next adventure";
    /// <summary>
    /// Fixed-length arrays: Normalize replaces any array of the wrong length with a fresh one,
    /// losing its contents.
    /// </summary>
    public bool[] checklist = new bool[5];
    public List<TripMemory> personalMemories = new List<TripMemory>();
    public List<MemoryBook> memoryBooks = new List<MemoryBook>();
    /// <summary>
    /// After Normalize this lies in 0 to 2 plus the memory count; for example, 3 memories allow
    /// pages 0 through 5.
    /// </summary>
    public int memoryPage;
    public string[] memoryNotes = new string[3];
    public bool[] memoryFavorites = new bool[3];
    public int villageFinish;
    public int villageLayout;
    public int garageVehicle;
    public bool[] garageGear = new bool[3];

    public void Normalize() {
        // Order matters: "timber" is renamed to "fantasy" first, which is in PackIds and so
        // survives the next check, while "modern" and any unlisted id become "modern-light".
        if (theme == "timber") theme = "fantasy";
        if (theme == "modern" || Array.IndexOf(HubTheme.PackIds,theme) < 0) theme = "modern-light";
        // NaN is reset here because Mathf.Clamp leaves it unchanged, since every comparison with
        // NaN is false; 2.0 then clamps to 1.5 and 0.5 to 0.7.
        if (float.IsNaN(animationSpeed) || float.IsInfinity(animationSpeed)) animationSpeed = 1f;
        animationSpeed = Mathf.Clamp(animationSpeed, .7f, 1.5f);
        if (personalMemories == null) personalMemories = new List<TripMemory>();
        personalMemories.RemoveAll(item => item == null);
        foreach (TripMemory item in personalMemories) {
            item.title = string.IsNullOrWhiteSpace(item.title) ? "New trip memory" : item.title;
            item.note = item.note ?? "";
            // Limits count UTF-16 characters: titles keep at most 80 and notes at most 4000.
            if (item.title.Length > 80) item.title = item.title.Substring(0,80);
            if (item.note.Length > 4000) item.note = item.note.Substring(0,4000);
        }
        foreach (TripMemory item in personalMemories) {
            if (item.items == null) item.items = new List<MemoryMedia>();
            // The layoutMigrated flag makes this a one-time move; without it every load and save
            // would append the legacy photo or video again.
            if (!item.layoutMigrated) {
                if (!string.IsNullOrEmpty(item.photo) || !string.IsNullOrEmpty(item.video))
                    item.items.Add(new MemoryMedia { photo=item.photo, video=item.video, caption=item.title });
                item.layoutMigrated = true;
            }
            // Null media entries are removed before calling Normalize on each so the loop never
            // dereferences null.
            item.items.RemoveAll(entry => entry == null);
            foreach (MemoryMedia entry in item.items) entry.Normalize();
        }
        if (memoryBooks == null) memoryBooks = new List<MemoryBook>();
        memoryBooks.RemoveAll(book => book == null);
        foreach (MemoryBook book in memoryBooks) {
            // Missing ids get a new GUID in "N" format, 32 hex digits with no dashes.
            if (string.IsNullOrEmpty(book.id)) book.id = Guid.NewGuid().ToString("N");
            book.title = string.IsNullOrWhiteSpace(book.title) ? "Untitled trip" : book.title.Trim();
            if (book.title.Length > 64) book.title = book.title.Substring(0,64);
        }
        // Books are fixed before this check, so a memory pointing at an empty or unknown id counts
        // as orphaned; all orphans from one call share a single new book.
        List<TripMemory> orphans = personalMemories.FindAll(item => !memoryBooks.Exists(book => book.id == item.bookId));
        if (orphans.Count > 0) {
            var book = new MemoryBook { id = Guid.NewGuid().ToString("N"), title = "My saved memories", created = DateTime.Now.ToString("yyyy-MM-dd") };
            memoryBooks.Add(book);
            foreach (TripMemory item in orphans) item.bookId = book.id;
        }
        memoryPage = Mathf.Clamp(memoryPage, 0, 2 + personalMemories.Count);
        // memoryFavorites is only length-checked, while each note is also defaulted to empty and
        // cut to 1000 characters.
        if (memoryNotes == null || memoryNotes.Length != 3) memoryNotes = new string[3];
        if (memoryFavorites == null || memoryFavorites.Length != 3) memoryFavorites = new bool[3];
        for (int i = 0; i < 3; i++) {
            memoryNotes[i] = memoryNotes[i] ?? "";
            if (memoryNotes[i].Length > 1000) memoryNotes[i] = memoryNotes[i].Substring(0,1000);
        }
        // Choice indices are clamped to their valid ranges: three village options each and two
        // vehicles.
        villageFinish = Mathf.Clamp(villageFinish, 0, 2);
        villageLayout = Mathf.Clamp(villageLayout, 0, 2);
        garageVehicle = Mathf.Clamp(garageVehicle, 0, 1);
        if (garageGear == null || garageGear.Length != 3) garageGear = new bool[3];
        if (checklist == null || checklist.Length != 5) checklist = new bool[5];
        // A blank trip name falls back to the default, and a long one is cut to 64 characters.
        if (string.IsNullOrWhiteSpace(tripName)) tripName = "My next adventure";
        if (tripName.Length > 64) tripName = tripName.Substring(0,64);
    }
}
}
