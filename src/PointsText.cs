/*
 * Shows a "+N" points label that pops in and then collapses over m_duration seconds after each
 * Trigger call. m_time starts far beyond any duration, so the label sits at zero scale until first
 * triggered.
 */
using TMPro;
using UnityEngine;

public class PointsText : MonoBehaviour {
    public float m_duration = 1.0f;
    float m_time = 1000000.0f;

    TMP_Text m_text;


    public void Trigger(int num_points) {
        m_time = 0.0f;
        // The "n0" format adds thousands separators and drops decimals, so 1500 shows as "+1,500"
        // in an English culture.
        m_text.text = "+" + num_points.ToString("n0");
    }

    // Start is called before the first frame update
    void Start() {
        m_text = GetComponent<TMP_Text>();
    }

    // Update is called once per frame
    void Update() {
        // p is read before m_time advances, so the frame right after Trigger uses p = 0 and shows
        // the full 1.25 scale.
        var p = m_time / m_duration;

        m_time += Time.deltaTime;

        var x = 0.0f;
        var y = 0.0f;
        if (p < 1) {
            x = y = 1;
            // Worked through: in the first 20% the scale eases from 1.25 down to 1; past 50% the
            // height shrinks to 0, and past 75% the width follows, both reaching 0 at p = 1.
            if (p < 0.2f) {
                float k = p / 0.2f;
                x = y = 1.25f - Mathf.SmoothStep(0, 0.25f, k);
            } else if (p > 0.5f) {
                float k = (p - 0.5f) / 0.5f;
                y = 1 - Mathf.SmoothStep(0, 1, k);
                if (p > 0.75f) {
                    float k2 = (p - 0.75f) / 0.25f;
                    x = 1 - Mathf.SmoothStep(0, 1, k2);
                }
            }
        }

        Vector3 s = transform.localScale;
        s.x = x;
        s.y = y;
        transform.localScale = s;
    }
}
