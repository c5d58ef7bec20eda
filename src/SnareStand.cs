/*
 * Builds a snare stand under this object. Start spawns the pole at m_holder's position with
 * identity rotation, adds m_num_legs legs and calls UpdateStand. UpdateStand stretches the pole
 * from the holder height down to m_ground_y and fans the legs evenly from m_angle_offset.
 */
using UnityEngine;

public class SnareStand : MonoBehaviour, IStand {

    public GameObject m_holder;
    public GameObject m_pole_prefab;
    public GameObject m_leg_prefab;

    public int m_num_legs = 3;

    public float m_pole_height_off_ground;
    public float m_leg_height_off_ground;
    public float m_angle_offset;

    public float m_ground_y;

    private GameObject m_pole;
    private GameObject[] m_legs;

    public void UpdateStand() {
        // pole
        // Here, we want it to grow from the ground to the top of the cymbal
        float scale = transform.parent.localScale.y;
        // The pole is only rescaled here, never moved, so it keeps its XZ from Start. The legs
        // follow the pole's XZ, not the holder's.
        float grow = (m_holder.transform.position.y - m_ground_y) / scale - m_pole_height_off_ground;
        m_pole.transform.localScale = new Vector3(1.0f, grow, 1.0f);
        m_pole.transform.rotation = Quaternion.identity;

        // legs
        float a = 360.0f / m_num_legs;
        float orientation = m_angle_offset;
        for (int i = 0; i < m_num_legs; i++) {
            m_legs[i].transform.position = new Vector3(m_pole.transform.position.x, m_ground_y + m_leg_height_off_ground * scale, m_pole.transform.position.z);
            m_legs[i].transform.rotation = Quaternion.Euler(0, orientation, 0);
            orientation += a;
        }
    }

    // Use this for initialization
    void Start () {
        m_pole = Instantiate(m_pole_prefab, m_holder.transform.position, Quaternion.identity, gameObject.transform);
        m_legs = new GameObject[m_num_legs];
        for (int i = 0; i < m_num_legs; i++) {
            m_legs[i] = Instantiate(m_leg_prefab, gameObject.transform);
        }

        UpdateStand();
    }
}
