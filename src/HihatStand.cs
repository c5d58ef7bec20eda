/*
 * Builds a hi-hat stand from a pole and m_num_legs legs spawned as children in Start. UpdateStand
 * moves the pole to m_pole_attach, stretches it down to m_ground_y and fans the legs around its
 * base. The legs are aligned to the pedal's yaw rather than to a fixed offset.
 */
using UnityEngine;

public class HihatStand : MonoBehaviour, IStand {

    public GameObject m_pole_attach;
    public GameObject m_pedal;
    public GameObject m_pole_prefab;
    public GameObject m_leg_prefab;

    public int m_num_legs = 3;

    public float m_pole_height_off_ground;
    public float m_leg_height_off_ground;

    public float m_ground_y;

    private GameObject m_holder;
    private GameObject m_pole;
    private GameObject[] m_legs;

    public void UpdateStand() {

        // pole
        m_pole.transform.position = m_pole_attach.transform.position;

        // Here, we want it to grow from the ground to the top of the cymbal
        float scale = transform.parent.localScale.y;
        // Same stretch as the other stands: world height above m_ground_y divided by the parent's
        // y-scale, minus the pole offset.
        float grow = (m_pole.transform.position.y - m_ground_y) / scale - m_pole_height_off_ground;
        m_pole.transform.localScale = new Vector3(1.0f, grow, 1.0f);
        m_pole.transform.rotation = Quaternion.identity;

        // legs
        float a = m_num_legs == 2 ? 120.0f : 360.0f / m_num_legs;
        // Two legs are spaced 120 degrees and shifted half a turn; pedal yaw 30 gives 150 and 270.
        // Other counts are spaced evenly and start half a step before the pedal's yaw; three legs
        // at yaw 0 get -60, 60 and 180.
        float orientation = m_pedal.transform.eulerAngles.y + (m_num_legs == 2 ? 180.0f : 0.0f) - a * 0.5f;
        for (int i = 0; i < m_num_legs; i++) {
            m_legs[i].transform.position = new Vector3(m_pole.transform.position.x, m_ground_y + m_leg_height_off_ground * scale, m_pole.transform.position.z);
            // This sets world rotation, so the legs ignore the parent's rotation.
            m_legs[i].transform.rotation = Quaternion.Euler(0, orientation, 0);
            orientation += a;
        }
    }

    // Use this for initialization
    void Start () {
        m_pole = GameObject.Instantiate(m_pole_prefab, gameObject.transform);
        m_legs = new GameObject[m_num_legs];
        for (int i = 0; i < m_num_legs; i++) {
            m_legs[i] = GameObject.Instantiate(m_leg_prefab, gameObject.transform);
        }

        UpdateStand();
    }
}
