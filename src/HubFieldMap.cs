using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Zalmevel.CentralHub
{
    /// <summary>
    /// Opens the live Ordinance Library catalogue through the arrival stages: the account, a site
    /// session, the catalogue, then the entrance, which reveals the entries as plain text in the
    /// viewport this component sits on.
    /// </summary>
    public sealed class HubFieldMap : MonoBehaviour
    {
        private const string Origin = "https://ordinances.zalmevel.net/api/v1/library/";
        public bool library;
        public Text status;
        public LibraryArrival arrival;
        /// <summary>
        /// One library session is shared by every visit until it lapses or the user signs out, so
        /// returning to the library does not spend another site ticket.
        /// </summary>
        private static string sessionToken;
        private static double sessionEnds;
        private static bool visible = true;
        private static readonly List<HubFieldMap> live = new List<HubFieldMap>();
        private GameObject catalogue;
        private UnityWebRequest active;

        public static void ForgetLibrarySession() { sessionToken = null; sessionEnds = 0; }

        /// <summary>
        /// Remembered, so a catalogue revealed while a modal is up stays hidden until it closes.
        /// </summary>
        public static void SetMapVisible(bool value)
        {
            visible = value;
            foreach (var map in live) if (map != null && map.catalogue != null) map.catalogue.SetActive(value);
        }

        private void Awake() { live.Add(this); }
        private void OnDestroy() { live.Remove(this); active?.Abort(); }

        private void Start()
        {
            // The field map itself is the map cabin's HubNativeTileExplorer; only the library is
            // served here.
            if (!library) { if (status != null) status.text = "The live field map opens in the map cabin."; return; }
            StartCoroutine(Open());
        }

        private IEnumerator Open()
        {
            var account = GetComponentInParent<HubApp>()?.GetComponent<HubSignIn>();
            // Stage 0. A restore or access check still running is waited for, at most 20 seconds.
            double deadline = Time.realtimeSinceStartupAsDouble + 20;
            while (account != null && (account.IsRestoring || account.IsCheckingAccess || account.Username != null && account.OrdinancesActive == null)
                   && Time.realtimeSinceStartupAsDouble < deadline) yield return null;
            if (account == null || account.Username == null) { Fail("Sign in with your ZALMEVEL account to open the library."); yield break; }
            if (account.OrdinancesActive != true)
            {
                Fail(account.OrdinancesActive == false ? "Your ZALMEVEL account does not include the Ordinance Library." : "Your library access could not be confirmed. Retry when online.");
                yield break;
            }
            // Stage 1. The kept session is reused until 30 seconds before it lapses.
            Stage(1, "Opening your library site session…");
            if (sessionToken == null || Time.realtimeSinceStartupAsDouble >= sessionEnds - 30)
            {
                ForgetLibrarySession();
                string ticket = null;
                yield return account.SiteSession("ordinances", value => ticket = value);
                if (string.IsNullOrEmpty(ticket)) { Fail("Your library session could not be opened. Retry when online."); yield break; }
                Session session = null;
                using (var request = new UnityWebRequest(Origin + "session/", "POST") { downloadHandler = new DownloadHandlerBuffer() })
                {
                    request.SetRequestHeader("Authorization", "Bearer " + ticket);
                    request.redirectLimit = 0;
                    request.timeout = 15;
                    active = request;
                    yield return request.SendWebRequest();
                    active = null;
                    if (request.responseCode == 401) { Fail("The library did not accept your ZALMEVEL sign-in. Retry or sign in again."); yield break; }
                    if (request.responseCode == 403) { Fail("Your Ordinance Library access is not active."); yield break; }
                    if (request.responseCode == 200) session = Parse<Session>(request);
                }
                if (string.IsNullOrEmpty(session?.token) || session.expires_in <= 0) { Fail("The library could not be reached. Retry when online."); yield break; }
                sessionToken = session.token;
                sessionEnds = Time.realtimeSinceStartupAsDouble + session.expires_in;
            }
            // Stage 2. An expired session is dropped, so Retry asks for a fresh one.
            Stage(2, "Loading the ordinance catalogue…");
            Catalogue found = null;
            using (var request = UnityWebRequest.Get(Origin + "ordinances/"))
            {
                request.SetRequestHeader("Authorization", "Bearer " + sessionToken);
                request.redirectLimit = 0;
                request.timeout = 18;
                active = request;
                yield return request.SendWebRequest();
                active = null;
                if (request.responseCode == 401) { ForgetLibrarySession(); Fail("Your library session expired. Retry to open it again."); yield break; }
                if (request.responseCode == 200) found = Parse<Catalogue>(request);
            }
            if (found?.ordinances == null) { Fail("The ordinance catalogue could not be loaded. Retry when online."); yield break; }
            // Stage 3. The arrival reveals the catalogue as it fades into the interior.
            if (arrival != null) yield return arrival.Enter(() => Show(found));
            else Show(found);
        }

        // A destroyed arrival compares equal to null, which ?. would not notice.
        private void Stage(int value, string text) { if (arrival != null) arrival.SetStage(value, text); }

        private void Fail(string reason)
        {
            if (status != null) status.text = reason;
            if (arrival != null) arrival.Fail(reason);
        }

        private void Show(Catalogue found)
        {
            if (status != null) status.text = found.ordinances.Length + " ordinances in the live catalogue";
            var font = status != null && status.font != null ? status.font : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            var color = status != null ? status.color : Color.white;
            // A shaded, clipped and scrolling panel below the status line; each entry is one text
            // object named by its title.
            var frame = Place(transform, "Ordinance catalogue", 30, 84, ((RectTransform)transform).rect.width - 60, ((RectTransform)transform).rect.height - 100);
            frame.gameObject.AddComponent<Image>().color = new Color(.08f, .10f, .07f, .72f);
            frame.gameObject.AddComponent<RectMask2D>();
            var content = Place(frame, "Ordinance entries", 0, 0, frame.sizeDelta.x, Mathf.Max(frame.sizeDelta.y, found.ordinances.Length * 104 + 16));
            var scroll = frame.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = frame; scroll.content = content; scroll.horizontal = false; scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 30;
            for (int i = 0; i < found.ordinances.Length; i++)
            {
                var entry = found.ordinances[i];
                if (entry == null) continue;
                var text = Place(content, string.IsNullOrEmpty(entry.title) ? "Ordinance " + (i + 1) : entry.title, 18, 12 + i * 104, frame.sizeDelta.x - 36, 96).gameObject.AddComponent<Text>();
                text.font = font; text.fontSize = 16; text.color = color; text.raycastTarget = false;
                // Catalogue text comes from the service, so markup in it shows as typed.
                text.supportRichText = false;
                text.horizontalOverflow = HorizontalWrapMode.Wrap; text.verticalOverflow = VerticalWrapMode.Truncate;
                text.text = entry.title + "\n" + entry.jurisdiction + " · effective " + entry.effective + "\n" + entry.summary;
            }
            catalogue = frame.gameObject;
            catalogue.SetActive(visible);
        }

        /// <summary>Top-left anchored, with y growing downward, like HubApp.Rect.</summary>
        private static RectTransform Place(Transform parent, string name, float x, float y, float width, float height)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        private static T Parse<T>(UnityWebRequest request) where T : class
        {
            // Malformed JSON makes JsonUtility throw ArgumentException; that reads as no answer.
            try { return JsonUtility.FromJson<T>(request.downloadHandler.text); }
            catch (ArgumentException) { return null; }
        }

        [Serializable] private sealed class Session { public string token; public int expires_in; }
        [Serializable] private sealed class Catalogue { public Ordinance[] ordinances; }
        [Serializable] private sealed class Ordinance { public string jurisdiction, title, summary, effective; }
    }
}
