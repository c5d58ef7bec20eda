/*
 * Couples the two hi-hat cymbals each frame from m_openness. It raises the top cymbal's extra
 * damping as openness drops below 0.1, places the clutch above the bottom cymbal and sets the
 * inner material's occlusion. When closed, the bottom cymbal is locked to the top one's rotation.
 * When open, two helper cubes stand for each cymbal's inner plane; where those planes meet inside
 * the top cymbal's radius, the cymbals exchange damped speeds. Start creates the hidden cubes
 * under the scene root, and OnDestroy removes them.
 */
using UnityEngine;

//This class manages the two plates of the hihats.
//
// - manage damping change over time to emulate a HH being squeezed.

public class Hihats : MonoBehaviour {

    public GameObject m_hh_top;
    public GameObject m_hh_bot;
    public GameObject m_hh_clutch;
    [Range(0.0f, 1.0f)] public float m_openness;

    public Material m_inner_material;

    public float m_max_separation = 0.020f;	// In meters
    public float m_cymbal_height = 0.028f;	// In meters

    public bool m_debug_draw;

    [Range(-1.0f, 1.0f)] public float m_top_hit_damping = 0.9f;
    [Range(-1.0f, 1.0f)] public float m_bot_hit_damping = 0.6f;

    /// <summary>
    /// Only the position and up axis of these cubes define the planes, so they still work while the
    /// cubes are inactive.
    /// </summary>
    private GameObject m_plane_top;
    private GameObject m_plane_bot;

    private bool IntersectPlanePlane(GameObject plane1, GameObject plane2, out Vector3 hit_pos)
    {
        Vector3 o1 = plane1.transform.position;
        Vector3 n1 = plane1.transform.up;
        Vector3 o2 = plane2.transform.position;
        Vector3 n2 = plane2.transform.up;

        hit_pos = Vector3.zero;

        Vector3 n = Vector3.Cross(n1, n2);
        Vector3 n22 = Vector3.Cross(n2, n);
        float denom = Vector3.Dot(n1, n22);
        // For unit normals the denominator equals the squared sine of the angle between them. A
        // limit of 0.001 therefore rejects planes within about 1.8 degrees of parallel.
        if (Mathf.Abs(denom) < 0.001f) {
            return false;
        }
        
        // Moving from o2 along n22, which lies in plane 2 and is perpendicular to the intersection
        // line, by t lands on plane 1. The result is a point on that line.
        float t = Vector3.Dot(n1, o1 - o2) / denom;
        hit_pos = o2 + n22 * t;
        
        return true;
    }

    // Use this for initialization
    void Start ()
    {
        m_plane_top = GameObject.CreatePrimitive(PrimitiveType.Cube);
        m_plane_top.transform.localScale = new Vector3(0.03f, 1.0f, 0.03f);
        m_plane_top.GetComponent<Renderer>().material.color = Color.green;
        m_plane_top.hideFlags = HideFlags.HideInHierarchy;
        // The cubes are parented to the root rather than to this object, so they outlive it unless
        // OnDestroy destroys them.
        m_plane_top.transform.SetParent(transform.root);
        m_plane_top.SetActive(false);

        m_plane_bot = GameObject.CreatePrimitive(PrimitiveType.Cube);
        m_plane_bot.transform.localScale = new Vector3(0.03f, 1.0f, 0.03f);
        m_plane_bot.GetComponent<Renderer>().material.color = Color.red;
        m_plane_bot.hideFlags = HideFlags.HideInHierarchy;
        m_plane_bot.transform.SetParent(transform.root);
        m_plane_bot.SetActive(false);
    }

    void OnDestroy()
    {
        Destroy(m_plane_top);
        Destroy(m_plane_bot);
    }

    public void Update()
    {
        if (MovieRecorder.SkipUpdate()) {
            // Don't perform updates twice, nor on any offscreen step
            return;
        }

        Cymbal tophh = m_hh_top.GetComponent<Cymbal>();

        // Extra damping ramps linearly below 0.1 openness: 0 gives 0.020, 0.05 gives 0.010, and
        // 0.1 or more gives 0.
        tophh.SetExtraDamping(m_openness > 0.1f ? 0.0f : (1.0f - m_openness/0.1f) * 0.020f);

        if (m_hh_clutch != null) {
            // The clutch sits two cymbal heights plus the opening above the bottom cymbal. For
            // example, openness 0.5 gives 0.056 + 0.010 = 0.066.
            Vector3 pos = m_hh_bot.transform.localPosition + new Vector3(0, 2 * m_cymbal_height + m_openness * m_max_separation, 0);
            m_hh_clutch.transform.localPosition = pos;
        }

        // Uses the same 0.1 threshold as the damping ramp, so "closed" and full damping start
        // together.
        if (m_openness < 0.1f) {
            // Hi-hat fully closed

            if (m_inner_material != null) {
                m_inner_material.SetFloat("_OcclusionStrength", 0.2f);
            }

            // align it to top
            Cymbal bothh = m_hh_bot.GetComponent<Cymbal>();
            // The bottom cymbal copies the top's rotation, then is turned by the difference of the
            // two GetAngleAroundNormal values and flipped 180 degrees about Z.
            float diffAngle = bothh.GetAngleAroundNormal() - tophh.GetAngleAroundNormal();
            m_hh_bot.transform.rotation = m_hh_top.transform.rotation;
            m_hh_bot.transform.rotation *= Quaternion.Euler(0, diffAngle, 180);

            m_plane_top.SetActive (false);
            m_plane_bot.SetActive (false);

            // While closed, each entry of the bottom cymbal's speed array is halved every frame.
            float[] speeds = bothh.GetSpeeds ();
            for (int i = 0; i < speeds.Length; i++) {
                speeds[i] *= 0.5f;
            }
        }
        else {
            // Hi-hat is open

            if (m_inner_material != null) {
                // Occlusion strength falls from 0.96 at openness 0.1 to 0.6 at fully open; the
                // closed branch uses a fixed 0.2.
                m_inner_material.SetFloat("_OcclusionStrength", 0.6f + 0.4f * (1.0f - m_openness));
            }

            // Flip
            m_hh_bot.transform.rotation *= Quaternion.Euler(0, 0, 180);

            // Create planes that correspond to the two cymbal positions
            m_plane_top.transform.rotation = Quaternion.FromToRotation(Vector3.up, m_hh_top.transform.up);
            // Each plane origin sits one cymbal height back along that cymbal's up axis. The
            // bottom plane's normal is the negated up axis after the flip.
            m_plane_top.transform.position = m_hh_top.transform.position - m_hh_top.transform.up * m_cymbal_height;
            m_plane_bot.transform.rotation = Quaternion.FromToRotation(Vector3.up, -m_hh_bot.transform.up);
            m_plane_bot.transform.position = m_hh_bot.transform.position - m_hh_bot.transform.up * m_cymbal_height;

            // Activate debug visualisations
            m_plane_top.SetActive (m_debug_draw);
            m_plane_bot.SetActive (m_debug_draw);
            if (m_debug_draw) {
                Debug.DrawLine (m_hh_top.transform.position, m_hh_top.transform.position + m_hh_top.transform.up * 0.1f, Color.green, 0.1f);
                Debug.DrawLine (m_hh_bot.transform.position, m_hh_bot.transform.position + m_hh_bot.transform.up * 0.1f, Color.red, 0.1f);
            }

            // Perform collision between the planes, and if a collision happens, see if the two cymbals collide
            Vector3 hit_pos;
            if (IntersectPlanePlane(m_plane_top, m_plane_bot, out hit_pos)) {
                // Zeroing y measures only horizontal distance from the top plane origin, so a hit
                // counts only when the line of contact passes within the top cymbal's radius.
                Vector3 v = m_plane_top.transform.position - hit_pos;
                v.y = 0;
                if (v.magnitude < tophh.m_radius) {
                    if (m_debug_draw) {
                        Debug.DrawLine(hit_pos - Vector3.up * 0.1f, hit_pos + Vector3.up * 0.1f, Color.blue, 0.2f);
                    }

                    // Cymbals can hit each other
                    Cymbal bothh = m_hh_bot.GetComponent<Cymbal>();
                    float[] topp_distances = tophh.GetDistances();
                    float[] botp_distances = bothh.GetDistances();
                    float[] topp_speeds = tophh.GetSpeeds();
                    float[] botp_speeds = bothh.GetSpeeds();
                    // This loop indexes the bottom arrays by the top array's length, so both
                    // cymbals need at least that many entries.
                    for (int i = 0; i < topp_speeds.Length; i++) {
                        float topp_speed = topp_speeds[i];
                        float botp_speed = botp_speeds[i];
                        // Speeds swap with damping: top 1 and bottom -0.5 become top -0.45 and
                        // bottom 0.6. The bottom distance moves 10% toward the top's.
                        topp_speeds[i] = botp_speed * m_top_hit_damping;
                        botp_speeds[i] = topp_speed * m_bot_hit_damping;
                        botp_distances[i] = botp_distances[i] * 0.9f + topp_distances[i] * (1.0f - 0.9f);
                    }
                }
            }
		}
    }
}
