/*
 * Loads a club directory, the selected club's detail, events and documents, club images and
 * document files from a remote API, all authorised by a short-lived bearer token. Sign-in is
 * delegated to a sibling HubSignIn component. Connect exchanges its site ticket for a token, and
 * Get wraps each authenticated GET with one retry after a 401. Sync pages through the data and
 * publishes it only after everything has arrived. Every coroutine captures the shared generation
 * counter, which Cancel bumps, so a coroutine resuming with an older value stops without touching
 * state. Busy keeps Sync and Download apart, and listeners read Status and the public arrays when
 * Changed fires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Application = UnityEngine.Application;
using Path = System.IO.Path;
using File = System.IO.File;
using Event = UnityEngine.Event;

namespace Zalmevel.CentralHub
{
public sealed class HubClubs : MonoBehaviour
{
  public const string Origin = "https://clubs.zalmevel.net";
  /// <summary>
  /// Every request URL is Origin plus this prefix, and the document-path pattern repeats it
  /// literally, so both must change together.
  /// </summary>
  private const string Api = "/api/v1/hub/";

  [Serializable]
  private sealed class Session { public string token; public int expires_in; }
  [Serializable]
  private sealed class Directory
  {
    public HubClub[] clubs;
    /// <summary>
    /// A value of zero or below ends paging in Sync; the same holds for the other page types.
    /// </summary>
    public int next_page;
    public string synced_at;
  }
  [Serializable]
  private sealed class EventPage
  {
    public HubClubEvent[] events;
    public int next_page;
  }
  [Serializable]
  private sealed class DocumentPage
  {
    public HubClubDocument[] documents;
    public int next_page;
  }

  public HubClub[] Clubs { get; private set; } = Array.Empty<HubClub>();
  public HubClub Selected { get; private set; }
  public HubClubEvent[] Events { get; private set; } = Array.Empty<HubClubEvent>();
  public HubClubDocument[] Documents { get; private set; } = Array.Empty<HubClubDocument>();
  public string Status { get; private set; } = "Connect to ZALMEVEL to open the clubhouse.";
  public string Filter = "";
  public string SyncedAt { get; private set; }
  public bool Busy { get; private set; }
  /// <summary>
  /// True while a token, loaded data, a selection or a running job exists.
  /// </summary>
  public bool HasSessionData => token != null || Clubs.Length != 0 || Selected != null || Busy;
  // One signal after every status change, completed sync and download.
  public event Action Changed;
  /// <summary>
  /// Tracked so Cancel can abort image downloads, which do not use the single active slot.
  /// </summary>
  private readonly HashSet<UnityWebRequest> imageRequests = new();
  /// <summary>
  /// Keyed by club id, kind and image revision; a failed load is stored as null.
  /// </summary>
  private readonly Dictionary<string, Texture2D> pictures = new();
  /// <summary>
  /// Callers asking for a key that is already loading wait here, so one request serves them all.
  /// </summary>
  private readonly Dictionary<string, List<Action<Texture2D>>> pendingPictures = new();

  private string token;
  /// <summary>
  /// Realtime seconds at which the token lapses; it is reused only until 30 seconds before this.
  /// </summary>
  private double expires = 0;
  private double nextRefresh = 0;
  private HubSignIn account;
  private UnityWebRequest active;
  /// <summary>
  /// Bumped by Cancel; coroutines compare their captured copy after every yield.
  /// </summary>
  private int generation = 0;
  /// <summary>
  /// Path of the .part file being written, deleted by Cancel or by Download's finally unless it was
  /// moved.
  /// </summary>
  private string partial;
  private string pendingSelection;
  /// <summary>
  /// Set while ConnectCore runs, so other Connect callers wait rather than start a second login.
  /// </summary>
  private bool connecting;

  private void Awake()
  {
    // HubSignIn must sit on the same GameObject, since it is dereferenced immediately.
    account = GetComponent<HubSignIn>();
    account.SignedOut += Forget;
    account.AccessChanged += AccessChanged;
  }

  private void OnDestroy()
  {
    if (account != null)
    {
      account.SignedOut -= Forget;
      account.AccessChanged -= AccessChanged;
    }
    Cancel();
    // Textures created here are destroyed explicitly rather than left to the component's teardown.
    ClearPictures();
  }

  private void AccessChanged(IHubAccess access)
  {
    // Losing Clubs permission clears everything exactly as a sign-out does.
    if (!access.Allows("Clubs")) Forget();
  }

  private void Update()
  {
    // A plain timer refreshes the loaded directory once a minute.
    if (Clubs.Length != 0 && !Busy && account.ClubsActive == true &&
        Time.realtimeSinceStartupAsDouble >= nextRefresh) Refresh();
  }

  private void Notify(string message)
  {
    Status = message;
    Changed?.Invoke();
  }

  // Invalidates callbacks before abort and before state is replaced.
  private void Cancel()
  {
    // Incremented first, so any coroutine resuming after the aborts below sees a mismatch and
    // exits.
    generation++;
    active?.Abort();
    foreach (UnityWebRequest request in imageRequests) { request.Abort(); request.Dispose(); }
    imageRequests.Clear();
    pendingPictures.Clear();
    pendingSelection = null;
    connecting = false;
    // This also stops a logout started by an earlier Forget.
    StopAllCoroutines();
    active?.Dispose();
    active = null;
    // Reset directly so a new Sync or Download can start at once.
    Busy = false;
    if (partial != null)
    {
      try { File.Delete(partial); } catch (IOException) { }
      partial = null;
    }
  }

  public void Forget()
  {
    // Kept so the server session can still be ended after local state is wiped.
    string held = token;
    Cancel();
    ClearPictures();
    token = null; expires = 0;
    Selected = null;
    Clubs = Array.Empty<HubClub>();
    Events = Array.Empty<HubClubEvent>();
    Documents = Array.Empty<HubClubDocument>();
    SyncedAt = null;
    Filter = "";
    Notify("Sign in to ZALMEVEL to open the clubhouse.");
    // Started after Cancel, whose StopAllCoroutines would otherwise kill it; an inactive component
    // cannot run coroutines.
    if (held != null && isActiveAndEnabled) StartCoroutine(Revoke(held));
  }

  // Ends the Clubs session on the server; the answer is not needed.
  private IEnumerator Revoke(string value)
  {
    using var request = new UnityWebRequest(Origin + Api + "session/logout/", "POST")
    {
      downloadHandler = new DownloadHandlerBuffer()
    };
    request.SetRequestHeader("Authorization", "Bearer " + value);
    // Redirects are not followed, so the Authorization header goes only to Origin.
    request.redirectLimit = 0;
    request.timeout = 8;
    yield return request.SendWebRequest();
  }

  public void Refresh()
  {
    // A refresh during a running job is dropped, not queued as Select does.
    if (!Busy) StartCoroutine(Sync(null));
  }

  // A valid selection from the directory, even before that club has been
  // fetched. A click during a running sync is queued.
  public void Select(string id)
  {
    // Ids missing from the loaded directory are ignored, so a directory must be loaded first.
    if (!Clubs.Any(c => c.id == id)) return;
    // Only the most recent click is kept; it replaces any earlier queued id.
    if (Busy) { pendingSelection = id; return; }
    StartCoroutine(Sync(id));
  }

  // Mine first, then alphabetical, filtered by name and county.
  public HubClub[] VisibleClubs() => Clubs
    .Where(c => string.IsNullOrWhiteSpace(Filter) ||
      (c.name + " " + c.county).IndexOf(Filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
    .OrderByDescending(c => c.is_mine).ThenBy(c => c.name)
    .ToArray();

  // A half-finished login must not allow two parallel synchronisations.
  private IEnumerator Connect(int version)
  {
    while (connecting && version == generation) yield return null;
    // Cancel ran while waiting, so this login is no longer wanted.
    if (version != generation) yield break;
    // Another caller may have obtained a token while this one waited.
    if (token != null && Time.realtimeSinceStartupAsDouble < expires - 30) yield break;
    connecting = true;
    // Cancel also clears connecting, so a stopped login cannot leave waiters blocked.
    try { yield return ConnectCore(version); }
    finally { connecting = false; }
  }

  private IEnumerator ConnectCore(int version)
  {
    // Central Hub owns the account and one site-scoped ticket. There is no
    // Clubs-specific login, refresh or pairing flow and no separate password.
    string ticket = null;
    if (token != null && Time.realtimeSinceStartupAsDouble < expires - 30) yield break;
    // The callback fills ticket; an empty or missing ticket ends the attempt below.
    yield return account.SiteSession("beta", v => ticket = v);
    if (version != generation) yield break;
    if (string.IsNullOrEmpty(ticket))
    {
      Notify("Could not connect your ZALMEVEL account. Refresh to retry.");
      yield break;
    }

    using var request = new UnityWebRequest(Origin + Api + "session/", "POST")
    {
      downloadHandler = new DownloadHandlerBuffer()
    };
    request.SetRequestHeader("Authorization", "Bearer " + ticket);
    request.redirectLimit = 0;
    request.timeout = 15;
    // Published so Cancel can abort the login request.
    active = request;
    yield return request.SendWebRequest();
    active = null;
    if (version != generation) yield break;

    Session session = null;
    if (request.responseCode == 200)
      try { session = JsonConvert.DeserializeObject<Session>(request.downloadHandler.text); }
      catch (JsonException) { }
    // A missing token gives a null length, which also fails the 32 check.
    if (session == null || session.token?.Length != 32 || session.expires_in <= 0)
    {
      token = null;
      Notify(request.responseCode == 403
        ? "Your ZALMEVEL account does not have Clubs access."
        : "Clubs could not reconnect. Refresh to retry.");
      yield break;
    }
    token = session.token;
    // The lifetime is capped at 600 seconds: expires_in 3600 at time 100 gives expires 700, so the
    // token is reused until 670.
    expires = Time.realtimeSinceStartupAsDouble + Math.Min(session.expires_in, 600);
  }

  // Bounded GET with one fresh-session retry after a rejected token.
  private IEnumerator Get<T>(string path, int version, Action<T> result) where T : class
  {
    // At most two tries, where a first-try 401 clears the token so the next Connect signs in
    // again, and a second 401 falls through to the failure notice.
    for (int attempt = 0; attempt < 2; attempt++)
    {
      yield return Connect(version);
      if (version != generation || token == null) yield break;

      using var request = UnityWebRequest.Get(Origin + Api + path);
      active = request;
      request.redirectLimit = 0;
      request.timeout = 18;
      request.SetRequestHeader("Authorization", "Bearer " + token);
      yield return request.SendWebRequest();
      active = null;
      if (version != generation) yield break;

      if (request.responseCode == 401)
      {
        token = null;
        if (attempt == 0) continue;
      }
      // Bodies over 4 MiB, bodies that fail to parse, and a literal null are treated as failures.
      if (request.responseCode == 200 && request.downloadHandler.data.Length <= 4194304)
      {
        T value = null;
        try { value = JsonConvert.DeserializeObject<T>(request.downloadHandler.text); } catch (JsonException) { }
        if (value != null) { result(value); yield break; }
      }
      // On every failure result is never called, so the caller's variable stays null and it checks
      // for that.
      Notify(request.responseCode is 404 or 403
        ? "This club is no longer available to your account."
        : "Clubs is unavailable. Check your connection and refresh.");
      yield break;
    }
  }

  private IEnumerator Sync(string selection)
  {
    // Central Hub is authoritative. If its last state was disabled, do not
    // probe Clubs: Settings' Refresh remains the user's recovery action.
    if (account.ClubsActive != true)
    {
      Notify("Verifying Clubs access. Use Settings to refresh your account.");
      yield break;
    }
    // Set before any yield so Refresh, Select and OpenDocument see the job.
    Busy = true;
    int version = generation;
    // Status or directory refreshes keep the club that was already selected.
    string wanted = selection ?? Selected?.id;
    Notify(selection == null ? "Refreshing the club directory…" : "Opening the club profile…");
    try
    {
      var clubs = new List<HubClub>();
      int page = 1;
      string synced = null;
      bool valid = true;
      // Paging stops at next_page 0 or once 500 clubs are held; with pages of 200 it stops after
      // page 3 at 600, so the cap can be exceeded by one page.
      do
      {
        Directory data = null;
        yield return Get<Directory>("clubs/?page=" + page, version, v => data = v);
        // Any failed page discards the whole directory rather than publishing part of it.
        if (data?.clubs == null) { valid = false; break; }
        clubs.AddRange(data.clubs);
        page = data.next_page;
        synced = data.synced_at;
      } while (page > 0 && clubs.Count < 500);
      if (!valid || version != generation)
      {
        Selected = null; Events = Array.Empty<HubClubEvent>(); Documents = Array.Empty<HubClubDocument>();
        yield break;
      }
      // The directory is replaced only after every page succeeded.
      Clubs = clubs.ToArray();
      SyncedAt = synced;
      // Detail requests are never launched for the whole directory, only for
      // the selected club.
      string id = Clubs.FirstOrDefault(c => c.id == wanted)?.id;
      if (id == null)
      {
        Selected = null; Events = Array.Empty<HubClubEvent>(); Documents = Array.Empty<HubClubDocument>();
        Notify(Clubs.Length == 0 ? "No clubs are published yet." : "Club directory · updated just now");
        yield break;
      }
      HubClub detail = null;
      yield return Get<HubClub>("clubs/" + id + "/", version, v => detail = v);
      if (detail == null) { Selected = null; yield break; }

      var events = new List<HubClubEvent>();
      page = 1;
      // Events are fetched only when the club advertises the service, and are capped at 600 like
      // documents.
      if (detail.services?.events == true)
        do
        {
          EventPage data = null;
          yield return Get<EventPage>("clubs/" + id + "/events/?page=" + page, version, v => data = v);
          if (data?.events == null) { valid = false; break; }
          events.AddRange(data.events);
          page = data.next_page;
        } while (page > 0 && events.Count < 600);

      var documents = new List<HubClubDocument>();
      page = 1;
      // Documents are skipped once the events fetch has failed.
      if (valid && detail.services?.documents == true)
        do
        {
          DocumentPage data = null;
          yield return Get<DocumentPage>("clubs/" + id + "/documents/?page=" + page, version, v => data = v);
          if (data?.documents == null) { valid = false; break; }
          documents.AddRange(data.documents);
          page = data.next_page;
        } while (page > 0 && documents.Count < 600);
      if (!valid || version != generation)
      {
        Selected = null; Events = Array.Empty<HubClubEvent>(); Documents = Array.Empty<HubClubDocument>();
        yield break;
      }
      // Detail, events and documents are published together, only after all succeeded.
      Selected = detail;
      Events = events.ToArray(); Documents = documents.ToArray();
      nextRefresh = Time.realtimeSinceStartupAsDouble + 60;
      Notify("Synced just now · Clubs checks for changes every minute.");
    }
    finally
    {
      Busy = false;
      // A newer request supersedes the timer. Even a failed sync waits a minute
      // rather than immediately retrying and potentially spinning.
      nextRefresh = Time.realtimeSinceStartupAsDouble + 60;
      Changed?.Invoke();
      string queued = pendingSelection;
      pendingSelection = null;
      // The queued click is replayed unless that club is already the one shown.
      if (!string.IsNullOrEmpty(queued) && queued != Selected?.id) StartCoroutine(Sync(queued));
    }
  }

  private void ClearPictures()
  {
    foreach (Texture2D texture in pictures.Values)
      if (texture != null) Destroy(texture);
    pictures.Clear();
  }

  public void Picture(HubClub club, string kind, Action<Texture2D> result)
  {
    // A null club or unknown kind is answered synchronously with null.
    if (club == null || kind is not ("cover" or "logo")) { result(null); return; }
    // The revision, or else updated_at, is part of the key, so a new image misses the old cache
    // entry.
    string key = club.id + ":" + kind + ":" + (club.image_revision ?? club.updated_at);
    if (pictures.TryGetValue(key, out Texture2D cached)) { result(cached); return; }
    if (pendingPictures.TryGetValue(key, out List<Action<Texture2D>> waiting))
    { waiting.Add(result); return; }
    pendingPictures[key] = new List<Action<Texture2D>> { result };
    // The generation is captured now, so a Cancel before the load resumes discards it.
    StartCoroutine(LoadPicture(club.id, kind, key, generation));
  }

  private IEnumerator LoadPicture(string clubId, string kind, string key, int version)
  {
    yield return Connect(version);
    Texture2D texture = null;
    // A failed connect hands the waiters null without caching it, so the picture is asked for again.
    if (version == generation && token == null && pendingPictures.Remove(key, out List<Action<Texture2D>> unsent))
      foreach (var callback in unsent) callback(null);
    if (version == generation && token != null)
    {
      using var request = UnityWebRequest.Get(Origin + Api + "clubs/" + clubId + "/image/" + kind + "/");
      request.redirectLimit = 0;
      request.timeout = 15;
      request.SetRequestHeader("Authorization", "Bearer " + token);
      // Registered so Cancel can abort it mid-flight.
      imageRequests.Add(request);
      yield return request.SendWebRequest();
      imageRequests.Remove(request);
      if (version == generation)
      {
        // Images of 3 MiB or more are not decoded and end up cached as null.
        if (request.result == UnityWebRequest.Result.Success && request.responseCode == 200 &&
            request.downloadHandler.data.Length < 3145728)
        {
          texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
          // LoadImage resizes the 2×2 placeholder, and passing true frees the CPU-side copy after
          // upload.
          if (!texture.LoadImage(request.downloadHandler.data, true)) { Destroy(texture); texture = null; }
        }
        // Keep the cache bounded while a page is scrolling. A texture still
        // referenced by any on-screen image is never removed.
        if (pictures.Count >= 80)
        {
          var visible = new HashSet<Texture>(UnityEngine.Object.FindObjectsByType<RawImage>(FindObjectsSortMode.None)
            .Select(i => i.texture));
          var drop = pictures.Where(p => p.Value == null || !visible.Contains(p.Value))
            .Take(Math.Max(1, pictures.Count - 79)).ToArray();
          foreach (var old in drop)
          {
            if (old.Value != null) Destroy(old.Value);
            pictures.Remove(old.Key);
          }
        }
        // Failures are cached too, so the same key is not requested again until ClearPictures runs
        // or the revision changes.
        pictures[key] = texture;
        if (pendingPictures.TryGetValue(key, out List<Action<Texture2D>> waiting))
        {
          pendingPictures.Remove(key);
          foreach (var callback in waiting) callback(texture);
        }
      }
    }
  }

  // Only the file path of a document of the given club is accepted, so the
  // bearer token is never sent to an arbitrary URL.
  public static bool ValidDocumentPath(string clubId, string path) =>
    Guid.TryParse(clubId, out _) && path != null &&
    Regex.IsMatch(path, "^/api/v1/hub/clubs/" + Regex.Escape(clubId) + "/documents/[0-9]+/file/$");

  public void OpenDocument(HubClubDocument document)
  {
    // The path must belong to the currently selected club; a running job blocks the download.
    if (!Busy && Selected != null && ValidDocumentPath(Selected.id, document.file_path))
      StartCoroutine(Download(document));
  }

  // Authenticated download into a partial file, length- and SHA-checked
  // before the shell opens it.
  private IEnumerator Download(HubClubDocument document)
  {
    // 50L << 20 is 52,428,800 bytes; a zero or negative size gets the same message.
    if (document.bytes <= 0 || document.bytes > 50L << 20) { Notify("This file is larger than the 50 MB desktop download limit."); yield break; }
    Busy = true;
    int version = generation;
    Notify("Downloading " + document.title + "…");
    try
    {
      yield return Connect(version);
      if (version != generation || token == null) yield break;
      string folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "ZALMEVEL Club Documents");
      System.IO.Directory.CreateDirectory(folder);
      // The random .part name sits in the target folder, so the later move stays within one
      // folder.
      partial = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".part");
      using var request = UnityWebRequest.Get(Origin + document.file_path);
      active = request;
      request.downloadHandler = new DownloadHandlerFile(partial) { removeFileOnAbort = true };
      request.redirectLimit = 0;
      request.timeout = 60;
      request.SetRequestHeader("Authorization", "Bearer " + token);
      var operation = request.SendWebRequest();
      // Polled each frame so a body growing past 50 MiB is aborted instead of filling the disk.
      while (!operation.isDone)
      {
        if (request.downloadedBytes > 50UL << 20) { request.Abort(); break; }
        yield return null;
      }
      active = null;
      if (version != generation) yield break;

      // The file must match the declared size exactly; a 401 also drops the token for the next
      // attempt.
      if (request.responseCode != 200 || request.result != UnityWebRequest.Result.Success ||
        !File.Exists(partial) || new FileInfo(partial).Length != document.bytes)
      {
        if (request.responseCode == 401) token = null;
        Notify("The document could not be downloaded. Refresh and try again.");
        yield break;
      }
      // The hash is optional; when present, the file's lowercase hex digest must equal it.
      if (!string.IsNullOrWhiteSpace(document.sha256))
      {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(partial);
        if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() !=
          document.sha256.ToLowerInvariant())
        {
          Notify("The document changed during download. Refresh and try again.");
          yield break;
        }
      }
      // The server filename supplies only the extension, which must be on the allow-list.
      string extension = Path.GetExtension(document.filename).ToLowerInvariant();
      if (!new[] { ".pdf", ".png", ".jpg", ".jpeg", ".txt", ".csv", ".docx", ".xlsx", ".pptx" }.Contains(extension))
      {
        Notify("This file type cannot be opened from the Hub. Use the Clubs website.");
        yield break;
      }
      // The source filename is not kept; the saved name holds only IDs and the
      // verified type.
      string safeName = "club-" + Selected.id + "-" + document.id + "-v" + document.version + "-" +
        Guid.NewGuid().ToString("N").Substring(0, 6) + extension;
      string finalPath = Path.Combine(folder, safeName);
      File.Move(partial, finalPath);
      // Cleared so the finally block does not delete the saved file.
      partial = null;
      Notify("Saved to Downloads / ZALMEVEL Club Documents.");
      // Opens only after the length and optional SHA-256 checks succeeded.
      Application.OpenURL(new Uri(finalPath).AbsoluteUri);
    }
    finally
    {
      active = null;
      // Any failure or early exit removes the leftover partial file.
      if (partial != null)
      {
        try { File.Delete(partial); } catch (IOException) { }
        partial = null;
      }
      Busy = false;
      Changed?.Invoke();
    }
  }
}
}
