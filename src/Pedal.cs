/*
 * Turns a tracked marker height into a pedal press fraction and hands it to PedalAnim each frame.
 * While SetMarkerY is called, the fraction follows marker movement. Once calls stop, a damped
 * spring pulls it toward 0.2.
 */
using UnityEngine;

public class Pedal : MonoBehaviour {

    public float m_factor = 160.0f;

    public GameObject m_beater;

    public GameObject m_ik_anchor;

    /// <summary>
    /// SetMarkerY sets this flag and each Update clears it, so tracking needs a call before every
    /// Update.
    /// </summary>
    bool m_active = false;
    bool m_active_last_update = false;
    float m_y;
    float m_prev_y;
    float m_frac;
    float m_speed = 0.0f;

    public float m_stiffness = 60.0f;
    public float m_damping = 4.0f;

    public void SetMarkerY(float y) {
        m_y = y;
        m_active = true;
    }

    public Transform GetIkAnchor()
    {
        return m_ik_anchor != null ? m_ik_anchor.transform : transform;
    }

    private void Update() {
        if (MovieRecorder.SkipUpdate()) {
            // Don't perform updates twice, nor on any offscreen step
            return;
        }

        if (m_active) {
            if (!m_active_last_update) {
                m_prev_y = m_y;
                m_active_last_update = true;
            }
            else {
                // The first tracked frame only records a baseline, avoiding a jump. After that, a
                // 0.002 rise times 160 adds 0.32, clamped to 0..1.
                m_frac += (m_y - m_prev_y) * m_factor;
                m_frac = Mathf.Clamp01 (m_frac);
                m_prev_y = m_y;
            }
            m_speed = 0.0f;
            m_active = false;
        } else {
            // The spring branch does not clamp. Starting from fraction 1 and speed 0, the force is
            // -60 × 0.8 = -48.
            float force = -m_stiffness * (m_frac - 0.2f) - m_damping * m_speed;
            m_speed += force * Time.deltaTime;
            m_frac += m_speed * Time.deltaTime;
            m_active_last_update = false;
        }
		
		PedalAnim pedal_anim = gameObject.GetComponent<PedalAnim>();
		if(pedal_anim != null) {
			pedal_anim.m_fraction = m_frac;
		}
    }
}
