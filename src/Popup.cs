/*
 * Animates a UI panel open from the position of the object that opened it, and back there on
 * close, while a dimmed full-screen backdrop fades with it. Open builds a one-pixel dark texture
 * and sprite for the backdrop, puts the backdrop under the object named "Canvas", records both
 * positions, then starts the AnimateScale coroutine. Close starts the same coroutine in reverse.
 * When a close ends, the backdrop is destroyed, and the panel is destroyed or deactivated
 * according to the flag given to Open.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class Popup : MonoBehaviour
{
    /// <summary>
    /// Set by Open and read only at the end of a close.
    /// </summary>
    private bool m_destroy_on_close;
    private GameObject m_background;

    /// <summary>
    /// Opener's local position: where opening starts and closing ends.
    /// </summary>
    private Vector3 m_source_pos;
    /// <summary>
    /// The panel's own local position when Open runs, used as its resting place.
    /// </summary>
    private Vector3 m_target_pos;

    public void Open(GameObject parent, bool destroy_on_close)
    {
        m_destroy_on_close = destroy_on_close;
        
        Texture2D background_texture = new Texture2D(1, 1);
        background_texture.SetPixel(0, 0, new Color(0.1f, 0.1f, 0.1f, 0.9f));
        background_texture.Apply();

        m_background = new GameObject("popup_bg");
        Image background_image = m_background.AddComponent<Image>();
        background_image.material.mainTexture = background_texture;
        background_image.sprite = Sprite.Create(background_texture, new Rect(0, 0, background_texture.width, background_texture.height), new Vector2(0.5f, 0.5f), 1.0f);
        // Starts invisible, and AnimateScale raises the alpha together with t.
        background_image.canvasRenderer.SetAlpha(0.0f);

        GameObject canvas = GameObject.Find("Canvas");
        m_background.transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);
        m_background.GetComponent<RectTransform>().sizeDelta = new Vector2(1280.0f, 720.0f);
        m_background.transform.SetParent(canvas.transform, false);
        // Taking the panel's index pushes the panel one slot later, so the backdrop draws just
        // behind it when both share this parent.
        m_background.transform.SetSiblingIndex(this.transform.GetSiblingIndex());

        m_source_pos = parent.GetComponent<RectTransform>().localPosition;
        m_target_pos = this.GetComponent<RectTransform>().localPosition;

        StartCoroutine(AnimateScale(0.2f, true));
    }

    public void Close() {
        StartCoroutine(AnimateScale(0.2f, false));
    }

    /// <summary>
    /// Back-easing curve: value 0 gives start and value 1 gives end, with an overshoot between
    /// them.
    /// </summary>
    static float EaseOutBack(float start, float end, float value) {
        float s = 1.70158f;
        end -= start;
        value = (value) - 1;
        return end * ((value) * value * ((s + 1) * value + s) + 1) + start;
    }

    IEnumerator AnimateScale(float duration, bool open) {
        float animationTime = 0;
        while (animationTime <= duration) {
            animationTime += Time.deltaTime;
            // Clamping lands the last frame exactly on the end state. For example, with a duration
            // of 0.2 and frames of 0.05, t runs 0.25, 0.5, 0.75, 1.0.
            float t = Mathf.Clamp01(animationTime / duration);
            this.GetComponent<RectTransform>().localPosition = Vector3.Lerp(open ? m_source_pos : m_target_pos, open ? m_target_pos : m_source_pos, t);
            float value = Mathf.Lerp(open ? 0 : 1, open ? 1 : 0, t);
            transform.localScale = new Vector3(value, value, value);
            // Unity's bool test on the object is false once the backdrop has been destroyed.
            if (m_background) {
                m_background.GetComponent<Image>().canvasRenderer.SetAlpha(open ? t : 1.0f - t);
            }
            yield return null;
        }
        if (!open) {
            if (m_background) {
                // The backdrop's texture and sprite were made in Open, so they go with it.
                Sprite background_sprite = m_background.GetComponent<Image>().sprite;
                Destroy(background_sprite.texture);
                Destroy(background_sprite);
                Destroy(m_background);
            }
            if (m_destroy_on_close) {
                Destroy(this.gameObject);
            }
            else {
                // Can't just disable it since we want to keep the component and children objects
                this.gameObject.SetActive(false);
            }
        }
    }
}
