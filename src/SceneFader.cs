/*
 * Fades the screen to a solid color, loads a scene asynchronously behind it, then fades back in,
 * with a rotating spinner shown while the screen is covered. Awake builds one shared overlay
 * canvas that survives scene loads and holds a full-screen tint image and a spinner. FadeToScene
 * adds a fader to that canvas and runs DoFade there. DoFade runs DoSpin alongside and uses static
 * flags to block overlapping fades and, optionally, to keep the screen covered until s_ready_to_go
 * turns true.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
public class SceneFader : MonoBehaviour {
  public string m_scene_name;
  public Color m_color = Color.black;
  public bool m_wait_until_scene_ready;
  public static bool s_ready_to_go = false;
  static GameObject s_canvas;
  static GameObject s_image_go;
  static GameObject s_spinner_go;
  static bool s_is_fade_running = false;
  public void Awake() {
    // The overlay is static and built only once, so later instances return here, including the one
    // that FadeToScene adds.
    if (s_canvas != null) {
      return;
    }
    s_canvas = new GameObject("SceneFaderCanvas");
    Canvas canvas = s_canvas.AddComponent<Canvas>();
    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
    canvas.sortingOrder = 100;  // Make it render above other UI.
    CanvasScaler canvas_scaler = s_canvas.AddComponent<CanvasScaler>();
    canvas_scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
    canvas_scaler.referenceResolution = new Vector2(1280, 720);
    canvas_scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
    float canvas_aspect = Screen.width / (float)Screen.height;
    float base_aspect = 16.0f / 9.0f;
    // Screens narrower than 16:9 match width and wider ones match height; for example 4:3 gives
    // 1.33 < 1.78, so 0.
    canvas_scaler.matchWidthOrHeight = canvas_aspect < base_aspect ? 0 : 1;
    // A 1x1 white texture means image.color alone sets the fade color.
    Texture2D texture = new Texture2D(1, 1);
    texture.SetPixel(0, 0, Color.white);
    texture.Apply();
    s_image_go = new GameObject();
    RawImage image = s_image_go.AddComponent<RawImage>();
    image.texture = texture;
    image.canvasRenderer.SetAlpha(0.0f);
    RectTransform rect_transform = s_image_go.GetComponent<RectTransform>();
    rect_transform.anchorMin = new Vector2(0, 0);
    rect_transform.anchorMax = new Vector2(1, 1);
    rect_transform.sizeDelta = s_canvas.GetComponent<RectTransform>().sizeDelta;
    s_image_go.transform.SetParent(s_canvas.transform, worldPositionStays: false);
    s_spinner_go = new GameObject();
    RawImage spinner = s_spinner_go.AddComponent<RawImage>();
    spinner.texture = Resources.Load<Texture2D>("Spinner");
    spinner.canvasRenderer.SetAlpha(0.0f);
    s_spinner_go.transform.SetParent(s_canvas.transform, worldPositionStays: false);
    s_spinner_go.transform.localPosition = new Vector3(580, -300, 0);
    DontDestroyOnLoad(s_canvas);
    s_canvas.SetActive(false);
  }
  public void FadeToScene() {
    if (s_is_fade_running) {
      return;
    }
    s_canvas.SetActive(true);
    // The fader runs on the persistent canvas, so its coroutine is not stopped when the old scene
    // unloads. The canvas must be active before StartCoroutine is called.
    SceneFader loader = s_canvas.AddComponent<SceneFader>();
    loader.StartCoroutine(loader.DoFade(m_scene_name, m_color, m_wait_until_scene_ready));
  }
  IEnumerator DoFade(string scene, Color color, bool wait_until_scene_ready) {
    s_is_fade_running = true;
    RawImage image = s_image_go.GetComponent<RawImage>();
    RawImage spinner = s_spinner_go.GetComponent<RawImage>();
    Coroutine spin = StartCoroutine(DoSpin());
    image.color = color;
    float t = 0.0f;
    float half_transition_time = Constants.SCENE_FADE_DURATION;
    while (t < half_transition_time) {
      t += Time.deltaTime;
      float a = Mathf.Min(1.0f, t / half_transition_time);
      image.canvasRenderer.SetAlpha(a);
      // The spinner alpha 2a - 1 is not positive until the overlay is half opaque; for example a =
      // 0.75 gives 0.5.
      spinner.canvasRenderer.SetAlpha(2.0f * a - 1.0f);
      yield return new WaitForEndOfFrame();
    }
    image.canvasRenderer.SetAlpha(1.0f);
    spinner.canvasRenderer.SetAlpha(1.0f);
    // Lets one fully covered frame render before loading starts.
    yield return new WaitForEndOfFrame();

    s_ready_to_go = !wait_until_scene_ready;
    AsyncOperation op = SceneManager.LoadSceneAsync(scene);
    float elapsed_load_time = 0.0f;
    float min_transition_time = Constants.MIN_SCENE_LOAD_TIME;
    float max_load_time = 15.0f;
    while (!op.isDone) {
      elapsed_load_time += Time.deltaTime;
      yield return null;
    }
    // When waiting is requested, this keeps the screen covered until s_ready_to_go becomes true,
    // but gives up once load time reaches 15 seconds.
    while (!s_ready_to_go && elapsed_load_time < max_load_time) {
      elapsed_load_time += Time.deltaTime;
      yield return null;
    }
    // Pads short loads; if loading took 0.5 s and the minimum were 2 s, this waits 1.5 s more.
    if (elapsed_load_time < min_transition_time) {
      yield return new WaitForSeconds(min_transition_time - elapsed_load_time);
    }
    t = 0.0f;
    while (t < half_transition_time) {
      t += Time.deltaTime;
      float a = Mathf.Max(0.0f, 1.0f - t / half_transition_time);
      image.canvasRenderer.SetAlpha(a);
      spinner.canvasRenderer.SetAlpha(2.0f * a - 1.0f);
      yield return new WaitForEndOfFrame();
    }
    image.canvasRenderer.SetAlpha(0.0f);
    spinner.canvasRenderer.SetAlpha(0.0f);
    // DoSpin never ends on its own, so it is stopped here.
    StopCoroutine(spin);
    yield return new WaitForEndOfFrame();
    s_canvas.SetActive(false);
    s_is_fade_running = false;
  }
  IEnumerator DoSpin() {
    while (true) {
      s_spinner_go.transform.Rotate(0.0f, 0.0f, Constants.SPINNER_ROTATION_SPEED * Time.deltaTime);
      yield return new WaitForEndOfFrame();
    }
  }
}
