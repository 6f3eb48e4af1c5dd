/*
 * Runs the library loading screen: while loading, the landscape slowly zooms and bobs, and
 * SetStage lights stage labels up to the current one. Fail freezes the screen and shows a retry
 * button. The Enter coroutine fades in the interior image, can be cut short by SkipEntrance, then
 * calls the reveal callback and destroys the screen.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Zalmevel.CentralHub {
public sealed class LibraryArrival : MonoBehaviour {
    public const float EntryDuration = .7f;
    public RawImage landscape, interior;
    public CanvasGroup fade;
    public GameObject skip;
    public Text message;
    public Text[] stages;
    public GameObject retry;
    public bool reducedMotion;
    public bool HasFailed { get; private set; }
    public bool IsComplete { get; private set; }
    public int CurrentStage { get; private set; }
    public bool IsEntering => entering;
    /// <summary>
    /// began is the real time at Awake; walk is the zoom progress from 0 to 1.
    /// </summary>
    private float began, walk;
    private bool entering, skipRequested;
    private Color ink = new Color(.91f,.82f,.62f);

    private void Awake() { began = Time.realtimeSinceStartup; }

    /// <summary>
    /// Labels at or below value get the highlight colour; with value 1 and four labels, labels 0
    /// and 1 light up and 2 and 3 stay dim.
    /// </summary>
    public void SetStage(int value, string text) {
        // Stage changes are ignored after a failure or after entry completes.
        if (HasFailed || IsComplete) return;
        CurrentStage = value;
        if (message != null) message.text = text;
        if (stages == null) return;
        for (int i = 0; i < stages.Length; i++)
            stages[i].color = i <= value ? ink : new Color(.78f,.76f,.68f,.45f);
    }

    private void Update() {
        // Motion stops once entry begins or loading fails.
        if (landscape == null || entering || HasFailed) return;
        float elapsed = Time.realtimeSinceStartup - began;
        // The zoom eases as 1 - e^(-t/5): after 5 seconds walk is about 0.63 and scale about 1.07,
        // approaching 1.11.
        walk = reducedMotion ? 0 : 1 - Mathf.Exp(-elapsed / 5);
        landscape.rectTransform.localScale = Vector3.one * Mathf.Lerp(1,1.11f,walk);
        // A vertical bob of at most 0.55 units, off under reducedMotion.
        landscape.rectTransform.anchoredPosition = new Vector2(0, reducedMotion ? 0 : Mathf.Sin(elapsed*7) * .55f);
    }

    /// <summary>
    /// A skip only counts while Enter is running.
    /// </summary>
    public void SkipEntrance() { if (entering) skipRequested = true; }

    public void Fail(string text) {
        // Failure is ignored after completion; once set, it also makes Enter refuse to start.
        if (IsComplete) return;
        HasFailed = true;
        if (message != null) message.text = text;
        if (retry != null) { retry.SetActive(true); retry.GetComponent<Button>()?.Select(); }
    }

    public IEnumerator Enter(System.Action reveal) {
        if (HasFailed || entering) yield break;
        entering = true;
        SetStage(3, "Your field guides are ready. Welcome to the library.");
        // The skip button appears only when there is a fade to skip.
        if (skip != null) skip.SetActive(!reducedMotion);
        if (!reducedMotion) {
            float time = 0;
            // The fade lasts 0.7 seconds of unscaled time and ends early once a skip is requested.
            while (time < EntryDuration && !skipRequested) {
                time += Time.unscaledDeltaTime;
                if (interior != null) interior.color = new Color(1,1,1,Mathf.SmoothStep(0,1,Mathf.Clamp01(time/EntryDuration)));
                yield return null;
            }
        }
        // The interior is set fully opaque whether the fade finished, was skipped or never ran.
        if (interior != null) interior.color = Color.white;
        IsComplete = true;
        // IsComplete is set before reveal runs, so SetStage or Fail called from the callback are
        // ignored.
        reveal?.Invoke();
        // Deactivating first hides the screen at once, since Destroy takes effect only at the end
        // of the frame.
        gameObject.SetActive(false);
        Destroy(gameObject);
    }
}
}
