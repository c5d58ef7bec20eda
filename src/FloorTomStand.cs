using UnityEngine;

public class FloorTomStand : MonoBehaviour, IStand {

    public GameObject m_leg_prefab;

    public int m_num_legs = 3;
    public float m_radius = 0.1865f;
    public float m_leg_y = -0.15f;
    public float m_stand_deform_local_y = -0.20f;
    public float m_angle_offset;

    // To make the anchor points consistent no matter which tom we look at, we use these spheres. This is a bit convoluted and could be turned into a simpler mapping.
    private GameObject[] m_legs;
    private GameObject[] m_feet;
    private GameObject[] m_tops;

    private Vector3[] m_orig_leg_pos;

    public void UpdateStand() {

        // Skipped when the tom is tilted 90 degrees or more, because the division by cos_angle
        // below would blow up or flip.
        float cos_angle = Vector3.Dot(Vector3.up, transform.up);
        if(cos_angle < 0.001f) {
            return;
        }

        float scale = transform.parent.localScale.y;

        // adjust legs to match 
        for (int i = 0; i < m_num_legs; i++) {
            // Starts from the original position each call so that offsets do not add up across
            // updates.
            m_legs[i].transform.localPosition = m_orig_leg_pos[i];
            // Moves the leg along the tilted axis so the foot reaches y = 0. Dividing by the
            // cosine turns the vertical gap into a distance along the slant.
            m_legs[i].transform.position -= transform.up * (m_feet[i].transform.position.y / cos_angle);

            // Shrink leg to fit hold
            StandDeform deform = m_legs[i].GetComponent<StandDeform>();
            if(deform == null) {
                deform = m_legs[i].AddComponent<StandDeform>();
                deform.m_local_y = m_stand_deform_local_y;
            }

            // The stretch is the top sphere's distance along the leg axis, made independent of kit
            // scale.
            deform.m_displace_y = Vector3.Dot(m_tops[i].transform.position - m_legs[i].transform.position, m_legs[i].transform.up) / scale;
            deform.DisplaceMesh();
        }
    }

    void Start()
    {
        m_legs = new GameObject[m_num_legs];
        m_feet = new GameObject[m_num_legs];
        m_tops = new GameObject[m_num_legs];
        m_orig_leg_pos = new Vector3[m_num_legs];

        float a = 360.0f / m_num_legs;
        float orientation = m_angle_offset;
        for (int i = 0; i < m_num_legs; i++) {
            // Legs are placed on a circle of m_radius, each one rotated to face outward.
            m_legs[i] = Instantiate(m_leg_prefab, gameObject.transform);

            float x = m_radius * Mathf.Cos(orientation * Mathf.Deg2Rad);
            float z = m_radius * Mathf.Sin(orientation * Mathf.Deg2Rad);
            m_orig_leg_pos[i] = new Vector3(x, m_leg_y, z);
            m_legs[i].transform.localPosition = m_orig_leg_pos[i];
            m_legs[i].transform.localRotation = Quaternion.Euler(0, -orientation, 0);
            orientation += a;

            // Here we "transfer" the top and bottom spheres to be children of this stand so it is easier to compute their positions independently of the legs
            m_feet[i] = m_legs[i].transform.GetChild(0).gameObject;
            m_tops[i] = m_legs[i].transform.GetChild(1).gameObject;
            // Re-parenting the feet and tops to the stand keeps their positions fixed when the
            // legs move, so they act as fixed anchors. This needs every leg prefab to have at
            // least two children.
            m_feet[i].transform.SetParent(gameObject.transform);
            m_tops[i].transform.SetParent(gameObject.transform);
        }

        UpdateStand();
    }
}
