/*
 * Keeps a Central Hub sign-in alive through the OAuth device authorization flow, refresh-token
 * renewal and periodic access checks, and raises Changed, AccessChanged and SignedOut for
 * listeners. At Start a saved refresh token leads to Renew, which may first show an offline
 * identity; Begin, BeginGoogle and Retry run the interactive polling in Run, and both paths end by
 * storing tokens, setting Username and calling RefreshAccess. Update drives the nextRenewal,
 * nextAccessCheck and nextOfflineCheck timers against realtime seconds, and CheckAccess sets the
 * three nullable feature flags. SignOut bumps sessionVersion so an in-flight Renew stops after its
 * next yield, and the credential store lock serializes saved-token access across Renew, Run and
 * ForgetSaved.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace Zalmevel.CentralHub
{
    public sealed class HubSignIn : MonoBehaviour
    {
        /// <summary>
        /// Raised on every SetMessage and at both ends of an access check, so a listener can redraw
        /// status text and the checking indicator.
        /// </summary>
        public event Action Changed;
        /// <summary>
        /// Raised when the shown identity or its granted features change; the HubAccess passed in
        /// carries the username and three feature flags.
        /// </summary>
        public event Action<IHubAccess> AccessChanged;
        public event Action SignedOut;
        /// <summary>
        /// With this command-line flag, StartRenewal never starts a renewal and Update only
        /// rechecks offline access every 60 seconds.
        /// </summary>
        readonly bool offlineCheckOnly = Array.IndexOf(Environment.GetCommandLineArgs(), "--offline-map-reopen-check") >= 0;
        const string Origin = "https://auth.zalmevel.example";
        const string ClientId = "YOUR_CLIENT_ID";
        const string GrantType = "urn:ietf:params:oauth:grant-type:device_code";
        /// <summary>
        /// Run rejects a challenge whose verification_uri differs from this exact string.
        /// </summary>
        public const string BrowserUrl = Origin + "/o/device/";
        public const string GoogleUrl = Origin + "/accounts/login/?provider=google&next=%2Fo%2Fdevice%2F#zalmevel-social";
        string loginProvider;
        /// <summary>
        /// Realtime second at which Update next calls RefreshAccess: 60 seconds after a check with
        /// a known maps status, 15 seconds otherwise.
        /// </summary>
        double nextAccessCheck;
        public bool IsCheckingAccess { get; private set; }
        /// <summary>
        /// Null means unknown: never checked, signed out, or the last check failed without valid
        /// offline access.
        /// </summary>
        public bool? MapsActive { get; private set; }
        public bool IsOfflineSession { get; private set; }
        public bool? OrdinancesActive { get; private set; }
        public bool? ClubsActive { get; private set; }
        double nextOfflineCheck;
        /// <summary>
        /// renewing and clearingSaved each block both StartRenewal and StartSignIn while set;
        /// remembered means the refresh token is held in the OS credential store rather than only
        /// in memory.
        /// </summary>
        bool renewing, clearingSaved, remembered;
        /// <summary>
        /// Renewal throttle: Renew moves it 30 seconds ahead, so Update cannot start renewals
        /// faster than that.
        /// </summary>
        double nextRenewal;
        /// <summary>
        /// Generation counter; Renew captures it at start and abandons its work after any yield at
        /// which it has changed.
        /// </summary>
        int sessionVersion;
        /// <summary>
        /// The store lease held by Renew, kept here so SignOut can release it while Renew is still
        /// waiting on the network.
        /// </summary>
        IDisposable credentialLock;
        public string Code { get; private set; }
        public string Message { get; private set; }
        public string Username { get; private set; }
        public bool IsPending { get; private set; }
        /// <summary>
        /// True only during a renewal that has no user to show yet, such as the first restore at
        /// startup without offline access.
        /// </summary>
        public bool IsRestoring { get { return renewing && Username == null; } }
        /// <summary>
        /// Kept so SignOut can abort a renewal request in flight.
        /// </summary>
        UnityWebRequest renewalRequest;
        string refreshToken;
        /// <summary>
        /// Set by Send for the length of one request, so Cancel can abort it.
        /// </summary>
        UnityWebRequest activeRequest;
        Coroutine running;
        /// <summary>
        /// Realtime second at which the access token expires; zero after sign-out, which makes
        /// SiteSession renew before using the token.
        /// </summary>
        double sessionEnds;
        string accessToken;

        void Start()
        {
            // A saved credential is trusted as current, and a user with valid offline access is
            // shown at once as an offline session with maps only, before the server confirms
            // anything.
            if (HubCredentialStore.Read() != null)
            {
                remembered = true;
                string user = HubOfflineAccess.User();
                if (user != null)
                {
                    Username = user;
                    MapsActive = true;
                    IsOfflineSession = true;
                    AccessChanged?.Invoke(HubAccess.SignedIn(Username, true, false, false));
                }
                StartRenewal();
            }
        }

        void StartRenewal()
        {
            // Prevents overlapping renewals, renewing while the saved token is being deleted, and
            // renewing during interactive sign-in.
            if (!offlineCheckOnly && !renewing && !clearingSaved && !IsPending) StartCoroutine(Renew());
        }

        IEnumerator Renew()
        {
            renewing = true;
            // Set before the lock wait, so Update does not queue another attempt for 30 seconds
            // even if the wait takes long.
            nextRenewal = Time.realtimeSinceStartupAsDouble + 30;
            int version = sessionVersion;
            if (Username == null) SetMessage("Restoring your saved ZALMEVEL sign-in…");
            // The lock is polled four times a second for up to 25 seconds.
            double deadline = Time.realtimeSinceStartupAsDouble + 25;
            IDisposable lease = null;
            try
            {
                while ((lease = HubCredentialStore.TryLock()) == null && Time.realtimeSinceStartupAsDouble < deadline)
                    yield return new WaitForSecondsRealtime(0.25f);
                // A SignOut during the wait must not be undone by this renewal.
                if (version != sessionVersion) yield break;
                credentialLock = lease;
                nextRenewal = Time.realtimeSinceStartupAsDouble + 30;
                // On lock timeout, nothing changes; Update retries once nextRenewal has passed.
                if (lease == null) yield break;
                string saved = HubCredentialStore.Read();
                // A remembered session prefers the store copy, which may have been rotated
                // elsewhere; otherwise the in-memory token wins and the store is the fallback.
                string refresh = remembered ? saved : refreshToken ?? saved;
                // With nothing to refresh, only a user already shown, such as an offline one, is
                // signed out.
                if (string.IsNullOrEmpty(refresh))
                {
                    remembered = false;
                    if (Username != null) SignOut();
                    yield break;
                }
                WWWForm form = new WWWForm();
                form.AddField("client_id", ClientId);
                form.AddField("grant_type", "refresh_token");
                form.AddField("refresh_token", refresh);
                long code;
                Response token;
                using (UnityWebRequest request = UnityWebRequest.Post(Origin + "/o/token/", form))
                {
                    renewalRequest = request;
                    // With redirects refused, a redirect reply arrives as a non-200 code and is
                    // handled as a transient failure.
                    request.redirectLimit = 0;
                    request.timeout = 12;
                    yield return request.SendWebRequest();
                    if (version != sessionVersion) yield break;
                    code = request.responseCode;
                    token = Read(request);
                    renewalRequest = null;
                }
                // These errors mean the saved credential can never work again; SignOut runs first
                // because it clears Message.
                if (token?.error == "invalid_grant" || token?.error == "invalid_client")
                {
                    SignOut();
                    SetMessage("Your saved sign-in expired. Sign in again.");
                    yield break;
                }
                // Network errors, other status codes and malformed bodies count as transient: the
                // session and saved token stay, and Update retries later.
                if (code != 200 || string.IsNullOrEmpty(token?.access_token) || token.expires_in <= 0)
                {
                    SetMessage("Waiting for a connection to restore your ZALMEVEL session.");
                    yield break;
                }
                // The server may not rotate the refresh token, in which case the one just used is
                // kept; remembered follows whether the store write succeeded.
                refreshToken = string.IsNullOrEmpty(token.refresh_token) ? refresh : token.refresh_token;
                remembered = HubCredentialStore.Write(refreshToken);
                Response identity;
                using (UnityWebRequest current = UnityWebRequest.Get(Origin + "/api/v1/native/hub/me"))
                {
                    renewalRequest = current;
                    current.SetRequestHeader("Authorization", "Bearer " + token.access_token);
                    current.redirectLimit = 0;
                    current.timeout = 12;
                    yield return current.SendWebRequest();
                    if (version != sessionVersion) yield break;
                    code = current.responseCode;
                    identity = code == 200 ? Read(current) : null;
                    renewalRequest = null;
                }
                // Only an explicit refusal of the new token ends the session; other failures fall
                // through to the waiting message.
                if (code == 401 || code == 403)
                {
                    SignOut();
                    yield break;
                }
                if (string.IsNullOrEmpty(identity?.sub) || string.IsNullOrWhiteSpace(identity.username))
                {
                    SetMessage("Waiting for a connection to verify your ZALMEVEL session.");
                    yield break;
                }
                // Listeners hear of an identity only when none was shown; an offline restore that
                // becomes online is reported by the access check that follows.
                bool restored = Username == null;
                Username = identity.username;
                IsOfflineSession = false;
                accessToken = token.access_token;
                // With expires_in 3600 at realtime 100, sessionEnds is 3700, and Update starts
                // renewing from 3640 onward.
                sessionEnds = Time.realtimeSinceStartupAsDouble + token.expires_in;
                IsCheckingAccess = false;
                SetMessage(remembered ? null : "Signed in for this session. Your OS could not save the login.");
                if (restored) AccessChanged?.Invoke(HubAccess.SignedIn(Username, false, false, false));
                RefreshAccess();
            }
            finally
            {
                lease?.Dispose();
                // SignOut may already have cleared or replaced the field, so it is cleared only
                // while it still holds this lease.
                if (credentialLock == lease) credentialLock = null;
                renewalRequest = null;
                renewing = false;
            }
        }

        public void Begin() { StartSignIn(null); }
        public void BeginGoogle() { StartSignIn("google"); }
        public void Retry() { StartSignIn(loginProvider); }

        void StartSignIn(string provider)
        {
            // A new sign-in is refused while another runs, while a renewal or credential deletion
            // is underway, or once anyone is signed in.
            if (IsPending || renewing || clearingSaved || Username != null) return;
            // Stored so Retry reopens the same browser page.
            loginProvider = provider;
            IsPending = true;
            SetMessage("Requesting a sign-in code…");
            running = StartCoroutine(Run());
        }

        public void Cancel()
        {
            if (!IsPending) return;
            // The request is aborted before its coroutine stops, then disposed here, since the
            // stopped coroutine will not advance to dispose it.
            activeRequest?.Abort();
            if (running != null) StopCoroutine(running);
            activeRequest?.Dispose();
            activeRequest = null;
            Finish("Sign-in canceled.");
        }

        public void SignOut()
        {
            // Offline access is cleared first, so Update cannot reinstate the user from it.
            HubOfflineAccess.Clear();
            IsOfflineSession = false;
            GetComponent<HubOfflineMaps>()?.Cancel();
            // Bumped before aborting the renewal request, so a Renew resuming after the abort sees
            // the new version and leaves state alone.
            sessionVersion++;
            renewalRequest?.Abort();
            credentialLock?.Dispose();
            credentialLock = null;
            HubFieldMap.ForgetLibrarySession();
            // The tokens are copied before being cleared so they can still be revoked in the
            // background.
            string refresh = refreshToken;
            refreshToken = null;
            remembered = false;
            string access = accessToken;
            accessToken = null;
            Username = null;
            MapsActive = OrdinancesActive = ClubsActive = null;
            IsCheckingAccess = false;
            sessionEnds = 0;
            Message = null;
            SignedOut?.Invoke();
            // Runs even with no token in memory, because the store may still hold one.
            StartCoroutine(ForgetSaved(refresh));
            if (!string.IsNullOrEmpty(access)) StartCoroutine(Revoke(access));
        }

        /// <summary>
        /// Deletes the saved refresh token under the store lock, waiting for it without a deadline,
        /// and revokes the stored token, or the in-memory fallback, only after the lock is
        /// released.
        /// </summary>
        IEnumerator ForgetSaved(string fallback)
        {
            clearingSaved = true;
            IDisposable lease;
            while ((lease = HubCredentialStore.TryLock()) == null) yield return new WaitForSecondsRealtime(0.25f);
            string token;
            using (lease)
            {
                token = HubCredentialStore.Read() ?? fallback;
                // A failed delete is reported but does not stop revocation.
                if (!HubCredentialStore.Delete()) SetMessage("The saved login could not be removed from your OS credential store.");
            }
            clearingSaved = false;
            if (!string.IsNullOrEmpty(token)) yield return Revoke(token);
        }

        /// <summary>
        /// Trades the access token for a ticket for the given site, passed to result, or null. If
        /// the token is within 30 seconds of expiry it renews first. A 401 triggers a renewal and
        /// one more attempt; a second 401 ends the loop with null. Other failures return null
        /// without retrying.
        /// </summary>
        public IEnumerator SiteSession(string site, Action<string> result)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (Time.realtimeSinceStartupAsDouble >= sessionEnds - 30)
                {
                    StartRenewal();
                    while (renewing) yield return null;
                }
                string token = accessToken;
                if (token == null)
                {
                    result(null);
                    yield break;
                }
                WWWForm form = new WWWForm();
                form.AddField("site", site);
                using (UnityWebRequest request = UnityWebRequest.Post(
                           Origin + "/api/v1/native/hub/site-session", form))
                {
                    request.SetRequestHeader("Authorization", "Bearer " + token);
                    request.redirectLimit = 0;
                    request.timeout = 12;
                    yield return request.SendWebRequest();
                    // The token changed during the request, through renewal or sign-out, so this
                    // answer belongs to an old session.
                    if (accessToken != token)
                    {
                        result(null);
                        yield break;
                    }
                    if (request.responseCode != 401)
                    {
                        result(request.result == UnityWebRequest.Result.Success
                            ? Read(request)?.ticket : null);
                        yield break;
                    }
                    StartRenewal();
                    while (renewing) yield return null;
                }
            }
            result(null);
        }

        /// <summary>
        /// Revocation is best effort: the reply is never read, and the shorter eight-second timeout
        /// keeps it brief.
        /// </summary>
        IEnumerator Revoke(string token)
        {
            WWWForm form = new WWWForm();
            form.AddField("client_id", ClientId);
            form.AddField("token", token);
            using (UnityWebRequest request = UnityWebRequest.Post(Origin + "/o/revoke_token/", form))
            {
                request.redirectLimit = 0;
                request.timeout = 8;
                yield return request.SendWebRequest();
            }
        }

        void Update()
        {
            // Realtime seconds keep counting while the game is paused or time-scaled, so timers
            // and expiry match wall time.
            double now = Time.realtimeSinceStartupAsDouble;
            if (offlineCheckOnly)
            {
                // In offline-check mode the only job is to sign out a user whose offline access
                // has lapsed.
                if (now >= nextOfflineCheck)
                {
                    nextOfflineCheck = now + 60;
                    if (Username != null && !HubOfflineAccess.Valid(Username)) SignOut();
                }
                return;
            }
            // Renewal starts when the throttle has passed, a refresh token is held or saved, and
            // either no user is confirmed yet or the token has under 60 seconds left.
            if (now >= nextRenewal && (refreshToken != null || remembered) &&
                (Username == null || now >= sessionEnds - 60))
                StartRenewal();
            if (IsOfflineSession && now >= nextOfflineCheck)
            {
                nextOfflineCheck = now + 60;
                // When offline access lapses, maps become unknown and listeners get the user with
                // no features.
                if (!HubOfflineAccess.Valid(Username))
                {
                    MapsActive = null;
                    IsOfflineSession = false;
                    AccessChanged?.Invoke(HubAccess.SignedIn(Username, false, false, false));
                }
            }
            // Once the token has expired and a feature was granted, maps stay on only through
            // valid offline access, and the other two flags become unknown.
            if (!IsOfflineSession && Username != null && now >= sessionEnds &&
                (MapsActive == true || OrdinancesActive == true || ClubsActive == true))
            {
                bool offline = HubOfflineAccess.Valid(Username);
                MapsActive = offline ? true : (bool?)null;
                OrdinancesActive = null;
                ClubsActive = null;
                if (!IsOfflineSession || !offline)
                {
                    IsOfflineSession = offline;
                    AccessChanged?.Invoke(HubAccess.SignedIn(Username, offline, false, false));
                }
            }
            // Periodic checks run only while the token is unexpired; after expiry renewal must
            // first supply a new one.
            if (Username != null && now >= nextAccessCheck && now < sessionEnds) RefreshAccess();
        }

        public void RefreshAccess()
        {
            // Only one check runs at a time, and it uses the token current at the moment of the
            // call.
            if (accessToken != null && !IsCheckingAccess) StartCoroutine(CheckAccess(accessToken));
        }

        /// <summary>
        /// Asks the server which features the current token grants, updates the three flags,
        /// schedules the next check and reports only real changes through AccessChanged.
        /// </summary>
        IEnumerator CheckAccess(string token)
        {
            IsCheckingAccess = true;
            Changed?.Invoke();
            using (UnityWebRequest request = UnityWebRequest.Get(
                       Origin + "/api/v1/native/hub/access"))
            {
                request.SetRequestHeader("Authorization", "Bearer " + token);
                request.redirectLimit = 0;
                request.timeout = 12;
                yield return request.SendWebRequest();
                // The token was replaced during the request, so the result belongs to an old
                // session and is dropped.
                if (accessToken != token) yield break;
                // A refused check waits like an unknown status, and renews at most as often as
                // Update would.
                if (request.responseCode == 401 || request.responseCode == 403)
                {
                    IsCheckingAccess = false;
                    nextAccessCheck = Time.realtimeSinceStartupAsDouble + 15;
                    if (Time.realtimeSinceStartupAsDouble >= nextRenewal) StartRenewal();
                    yield break;
                }
                // Snapshot of the flags, so AccessChanged fires only when something differs.
                bool? wasMaps = MapsActive, wasOrdinances = OrdinancesActive, wasClubs = ClubsActive;
                bool ok = request.result == UnityWebRequest.Result.Success
                    && request.responseCode == 200;
                // A successful answer records, for later offline use, whether maps were granted.
                if (ok) HubOfflineAccess.Verified(Username, HubAccess.ReadMapsAccess(request.downloadHandler.text) == true);
                // A failed check falls back to offline maps when offline access is still valid,
                // else every flag becomes unknown.
                IsOfflineSession = !ok && HubOfflineAccess.Valid(Username);
                MapsActive = ok ? HubAccess.ReadMapsAccess(request.downloadHandler.text)
                                : (IsOfflineSession ? true : (bool?)null);
                OrdinancesActive = ok
                    ? HubAccess.ReadOrdinanceAccess(request.downloadHandler.text) : null;
                ClubsActive = ok ? HubAccess.ReadClubsAccess(request.downloadHandler.text) : null;
                IsCheckingAccess = false;
                // Unknown maps status is retried after 15 seconds instead of 60.
                nextAccessCheck = Time.realtimeSinceStartupAsDouble + (MapsActive.HasValue ? 60 : 15);
                if (wasMaps != MapsActive || wasOrdinances != OrdinancesActive || wasClubs != ClubsActive)
                    AccessChanged?.Invoke(HubAccess.SignedIn(Username,
                        MapsActive == true, OrdinancesActive == true, ClubsActive == true));
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Runs the interactive device flow: requests a challenge, opens the browser, then polls
        /// the token endpoint until approval, refusal, error or expiry. On approval it verifies the
        /// identity, saves the refresh token under the store lock and publishes the session.
        /// </summary>
        IEnumerator Run()
        {
            Response challenge = null;
            yield return Post("/o/device-authorization/", "scope", "native_login",
                null, value => challenge = value);
            // The challenge must carry both codes, an eight-character user code, exactly the
            // expected verification page and a positive lifetime.
            if (challenge == null || string.IsNullOrEmpty(challenge.device_code) ||
                string.IsNullOrEmpty(challenge.user_code) || challenge.user_code.Length != 8 ||
                challenge.verification_uri != BrowserUrl || challenge.expires_in < 1)
            {
                Finish("Could not start ZALMEVEL sign-in. Try again.");
                yield break;
            }
            Code = challenge.user_code;
            SetMessage("Enter this code when ZALMEVEL asks you to approve Central Hub.");
            Application.OpenURL(loginProvider == "google" ? GoogleUrl : BrowserUrl);
            double deadline = Time.realtimeSinceStartupAsDouble + challenge.expires_in;
            // Polling never runs faster than every five seconds, whatever the server asks.
            int interval = Mathf.Max(5, challenge.interval);
            // No wait is started that would end past the code's lifetime; with expires_in 600 and
            // interval 5, the last poll begins before the 595-second mark.
            while (Time.realtimeSinceStartupAsDouble + interval < deadline)
            {
                yield return new WaitForSecondsRealtime(interval);
                Response token = null;
                yield return Post("/o/token/", "grant_type", GrantType,
                    challenge.device_code, value => token = value);
                if (!string.IsNullOrEmpty(token?.access_token) && token.expires_in > 0)
                {
                    Response identity;
                    using (UnityWebRequest request = UnityWebRequest.Get(Origin + "/api/v1/native/hub/me"))
                    {
                        request.SetRequestHeader("Authorization", "Bearer " + token.access_token);
                        yield return Send(request);
                        identity = request.responseCode == 200 ? Read(request) : null;
                    }
                    if (string.IsNullOrEmpty(identity?.sub) || string.IsNullOrWhiteSpace(identity.username))
                    {
                        // The issued token is revoked because no verified identity can use it.
                        StartCoroutine(Revoke(token.access_token));
                        Finish("Could not verify your ZALMEVEL account. Try again.");
                        yield break;
                    }
                    IDisposable lease;
                    while ((lease = HubCredentialStore.TryLock()) == null) yield return new WaitForSecondsRealtime(0.25f);
                    using (lease)
                    {
                        refreshToken = token.refresh_token;
                        // remembered stays false when the server issued no refresh token or the
                        // store write failed; the session then lasts only while this process runs.
                        remembered = !string.IsNullOrEmpty(refreshToken) && HubCredentialStore.Write(refreshToken);
                    }
                    Username = identity.username;
                    IsOfflineSession = false;
                    accessToken = token.access_token;
                    sessionEnds = Time.realtimeSinceStartupAsDouble + token.expires_in;
                    // Finish runs first so IsPending is already false when AccessChanged listeners
                    // see the new user.
                    Finish(remembered ? null : "Signed in for this session. Your OS could not save the login.");
                    AccessChanged?.Invoke(HubAccess.SignedIn(Username, false, false, false));
                    RefreshAccess();
                    yield break;
                }
                // slow_down lengthens the wait by five seconds per request; a null reply, as from
                // a network failure, is not authorization_pending and ends sign-in.
                if (token?.error == "slow_down") interval += 5;
                else if (token?.error == "access_denied") { Finish("Sign-in was denied."); yield break; }
                else if (token?.error == "expired_token") { Finish("Your code expired. Start sign-in again."); yield break; }
                else if (token?.error != "authorization_pending")
                {
                    Finish("Could not complete ZALMEVEL sign-in. Try again.");
                    yield break;
                }
            }
            Finish("Your code expired. Start sign-in again.");
        }

        /// <summary>
        /// One shape for every endpoint's JSON; fields absent from a reply stay null or zero, which
        /// is why zero expires_in values are rejected.
        /// </summary>
        [Serializable]
        sealed class Response
        {
            public string user_code, device_code, verification_uri;
            public string access_token, refresh_token, username, sub, error, ticket;
            public int expires_in, interval;
        }

        /// <summary>
        /// Posts client_id, one named field and an optional device_code, and always calls result,
        /// with null when the body is empty or unreadable.
        /// </summary>
        IEnumerator Post(string path, string field, string value, string deviceCode,
            Action<Response> result)
        {
            WWWForm form = new WWWForm();
            form.AddField("client_id", ClientId);
            form.AddField(field, value);
            if (deviceCode != null) form.AddField("device_code", deviceCode);
            using (UnityWebRequest request = UnityWebRequest.Post(Origin + path, form))
            {
                yield return Send(request);
                result(Read(request));
            }
        }

        IEnumerator Send(UnityWebRequest request)
        {
            // Abort and timeout both go through the request registered here.
            activeRequest = request;
            request.redirectLimit = 0;
            request.timeout = 12;
            yield return request.SendWebRequest();
            activeRequest = null;
        }

        /// <summary>
        /// Returns null for an empty or missing body and for text that JsonUtility rejects with
        /// ArgumentException.
        /// </summary>
        static Response Read(UnityWebRequest request)
        {
            string json = request.downloadHandler?.text;
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonUtility.FromJson<Response>(json); }
            catch (ArgumentException) { return null; }
        }

        void SetMessage(string value)
        {
            Message = value;
            Changed?.Invoke();
        }

        /// <summary>
        /// Ends the interactive flow: clears the code, drops IsPending so sign-in can start again,
        /// and shows the final message, which may be null on success.
        /// </summary>
        void Finish(string message)
        {
            running = null;
            Code = null;
            IsPending = false;
            SetMessage(message);
        }
    }
}
