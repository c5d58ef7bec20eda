/*
 * Builds the stand under a cymbal and keeps it fitted. Start makes a container beside this object
 * under the same parent and fills it with a holder, a pole and m_num_legs legs. It then calls
 * UpdateStand, which turns the holder toward the cymbal's tilt, drops the pole from the holder's
 * first child to m_ground_y and fans the legs around the pole's base.
 */
using UnityEngine;

// A cymbal stand (for crashes and splashes)

public class CymbalStand : MonoBehaviour, IStand {

    public GameObject m_holder_prefab;
    public GameObject m_pole_prefab;
    public GameObject m_leg_prefab;

    public int m_num_legs = 3;

    public float m_pole_height_off_ground;
    public float m_leg_height_off_ground;
    public float m_angle_offset;

    public float m_ground_y;

    private GameObject m_container;

    private GameObject m_holder;
    private GameObject m_pole;
    private GameObject[] m_legs;

    public void UpdateStand() {
        // holder
        float angle = Mathf.Atan2(transform.up.z, -transform.up.x) * Mathf.Rad2Deg + 90;
        // The yaw comes from the up axis's lean in XZ. For example, up tilted toward +Z gives
        // Atan2(z, 0) = 90, plus 90 = 180 degrees.
        m_holder.transform.position = transform.position;
        m_holder.transform.rotation = Quaternion.Euler(0, angle, 0);

        GameObject child = m_holder.transform.GetChild(0).gameObject;

        // pole
        m_pole.transform.position = child.transform.position;

        // Here, we want it to grow from the ground to the top of the cymbal
        float scale = transform.parent.localScale.y;
        // This is the height above ground in parent-local units, minus the offset. For example,
        // pole y 1.2, ground 0, scale 1.5 and offset 0.1 give 0.8 - 0.1 = 0.7.
        float grow = (m_pole.transform.position.y - m_ground_y) / scale - m_pole_height_off_ground;
        m_pole.transform.localScale = new Vector3(1.0f, grow, 1.0f);
        m_pole.transform.rotation = Quaternion.identity;

        // legs
        float a = 360.0f / m_num_legs;
        float orientation = m_angle_offset;
        for (int i = 0; i < m_num_legs; i++) {
            m_legs[i].transform.position = new Vector3(m_pole.transform.position.x, m_ground_y + m_leg_height_off_ground * scale, m_pole.transform.position.z);
            m_legs[i].transform.localRotation = Quaternion.Euler(0, orientation, 0);
            orientation += a;
        }
    }

    // Use this for initialization
    void Start () {
        m_container = new GameObject("_stand_" + gameObject.name);
        // The container is a sibling, not a child, so the stand does not inherit the cymbal's
        // tilt, and OnDestroy must remove it separately.
        m_container.transform.SetParent(transform.parent.transform, false);

        m_holder = Instantiate(m_holder_prefab, m_container.transform);
        m_pole = Instantiate(m_pole_prefab, m_container.transform);
        m_legs = new GameObject[m_num_legs];
        for (int i = 0; i < m_num_legs; i++) {
            m_legs[i] = Instantiate(m_leg_prefab, m_container.transform);
        }

        UpdateStand();
    }

    void OnDestroy()
    {
        Destroy(m_container);
    }
}
