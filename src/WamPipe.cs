/*
 * Drives one whack-a-mole pipe: the mole cycles down, rising, up and sinking, with random dwell
 * times that shorten as play goes on. While it is rising or up, a key press or a hard enough drum
 * hit on this pipe scores 100 points and sends it down more slowly with spinning pupils. StartGame
 * sends the mole down and resets the score and clock; SetGameOver raises it, after which it stays
 * up. Update does the timing, height, hit check and pupil motion each frame.
 */
using UnityEngine;

public class WamPipe : MonoBehaviour {
    const float TRANSITION_DURATION = 0.15f;

    public GameObject m_mole = null;
    public GameObject m_left_pupil = null;
    public GameObject m_right_pupil = null;
    public PointsText m_points_text = null;
    public KeyCode m_key = KeyCode.None;
    public int m_drum_idx = 0;

    enum State {  // In order of state transition.
        DOWN,
        MOVING_UP,
        UP,
        MOVING_DOWN,

        /// <summary>
        /// Only a count used to wrap the state cycle in Update, never a state of its own.
        /// </summary>
        NUM_STATES
    }

    State m_state = State.DOWN;
    float m_state_time = 0.0f;
    float m_state_duration = 0.0f;
    bool m_animate_eyes = false;
    float m_elapsed_time = 0.0f;

    int m_score = 0;
    bool m_game_over = true;

    public void SetGameOver() {
        m_game_over = true;

        // Raise the mole.
        if (m_state == State.DOWN) {
            m_state_time = 0.0f;
            SetState(State.MOVING_UP);
        } else if (m_state == State.MOVING_DOWN) {
            // Mirrors progress so the height does not jump: 0.05 s into a 0.15 s descent resumes
            // the rise at 0.10 s, which SmoothStep's symmetry places at the same height.
            m_state_time = TRANSITION_DURATION - m_state_time;
            SetState(State.MOVING_UP);
        }
    }

    public int GetScore() {
        return m_score;
    }

    public void StartGame() {
        m_state_time = 0.0f;
        SetState(State.MOVING_DOWN);
        m_elapsed_time = 0.0f;
        m_game_over = false;

        m_score = 0;
    }

    void Update() {
        // After game over only MOVING_UP still runs, so the mole finishes rising, enters UP and
        // then freezes there.
        if (m_game_over && m_state != State.MOVING_UP) {
            return;
        }

        m_elapsed_time += Time.deltaTime;
        m_state_time += Time.deltaTime;
        // At most one transition per frame; any time beyond the duration is dropped by resetting
        // to zero.
        if (m_state_time >= m_state_duration) {
            m_state_time = 0.0f;
            // Steps to the next enum value, wrapping MOVING_DOWN back to DOWN.
            SetState((State)(((int)(m_state + 1)) % ((int)State.NUM_STATES)));
        }
        float t = m_state_time / m_state_duration;

        Vector3 p = m_mole.transform.localPosition;
        switch (m_state) {
            case State.DOWN:
                p.y = -0.15f;
                break;
            case State.MOVING_UP:
                p.y = Mathf.SmoothStep(-0.15f, -0.05f, t);
                break;
            case State.UP:
                p.y = -0.05f;
                break;
            case State.MOVING_DOWN:
                p.y = Mathf.SmoothStep(-0.05f, -0.15f, t);
                break;
        }
        m_mole.transform.localPosition = p;

        if (!m_game_over && (m_state == State.MOVING_UP || m_state == State.UP)) {
            bool hit = Input.GetKeyDown(m_key);
            if (!hit) {
                // Any queued drum hit on this pipe's drum index with speed at least 2 counts like
                // a key press.
                foreach (var v in Elronia2.GetInstance().GetHitQueue()) {
                    if (v.idx == m_drum_idx && v.speed >= 2) {
                        hit = true;
                        break;
                    }
                }
            }

            if (hit) {
                // A hit while rising starts the slower descent at the matching height: at t = 0.4
                // the state time becomes 0.6 × 0.45 = 0.27 s, which is 60% into a 0.45 s descent.
                m_state_time = (m_state == State.UP) ? 0.0f : (1.0f - t) * 3.0f * TRANSITION_DURATION;
                SetState(State.MOVING_DOWN);
                // Must follow SetState, which has just reset the duration to TRANSITION_DURATION.
                m_state_duration *= 3.0f;
                // Set after SetState, because entering MOVING_DOWN clears this flag.
                m_animate_eyes = true;

                m_score += 100;
                m_points_text.Trigger(100);
            }
        }

        Vector3 l = m_left_pupil.transform.localPosition;
        Vector3 r = m_right_pupil.transform.localPosition;
        if (m_animate_eyes) {
            // Pupils circle with radius 0.15 at 20 radians per second, the right one mirrored
            // vertically about y = 0.1.
            float alpha = Time.time * 20;
            float x = 0.15f * Mathf.Cos(alpha);
            float y = 0.15f * Mathf.Sin(alpha);
            l.x = x;
            l.y = 0.1f + y;
            r.x = x;
            r.y = 0.1f - y;
        } else {
            l.x = 0.05f;
            l.y = 0.003f;
            r.x = 0.05f;
            r.y = 0.003f;
        }

        m_left_pupil.transform.localPosition = l;
        m_right_pupil.transform.localPosition = r;
    }

    void SetState(State state) {
        m_state = state;

        // progress reaches 1 after 60 s of play; at that point DOWN lasts 0.5 to 3 s instead of 2
        // to 5 s, and UP lasts 0.5 to 1 s instead of 1 to 2 s.
        float progress = m_elapsed_time / 60.0f;
        switch (m_state) {
            case State.DOWN:
                m_state_duration = Random.Range(2.0f - 1.5f * progress, 5.0f - 2.0f * progress);
                m_animate_eyes = false;
                break;
            case State.MOVING_UP:
                m_state_duration = TRANSITION_DURATION;
                break;
            case State.UP:
                m_state_duration = Random.Range(1.0f - 0.5f * progress, 2.0f - 1.0f * progress);
                break;
            case State.MOVING_DOWN:
                m_state_duration = TRANSITION_DURATION;
                m_animate_eyes = false;
                break;
        }
    }
}
