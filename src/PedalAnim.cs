using UnityEngine;

//This class animates the pedal mesh based on the fraction indicating the squeezing/release state.
//The fraction is provided the Pedal class

public class PedalAnim : MonoBehaviour {

    public float m_beater_spacing = -0.040f;

    [Range(0.0f, 1.0f)] public float m_fraction;

    // The fully pressed pose of this pedal object.
    public Transform m_other_root;

    /// <summary>
    /// m_pose and m_other_pose are matched by index, so both hierarchies must list the same
    /// transforms in the same order.
    /// </summary>
    private Transform[] m_pose;
    private Transform[] m_other_pose;

    private Vector3[] m_orig_pos;
    private Quaternion[] m_orig_rot;
    private Vector3[] m_orig_scl;

    GameObject m_src_beater;
    GameObject m_dst_beater;

    public void SetBeaters(GameObject src_beater, GameObject dst_beater) {
        m_src_beater = src_beater;
        m_dst_beater = dst_beater;
    }
 
    // Use this for initialization
    private void Awake () {
        // Rest transforms are captured once here; later edits to the rest pose are overwritten
        // every frame.
        m_pose = GetComponentsInChildren<Transform>();
        m_other_pose = m_other_root.GetComponentsInChildren<Transform>();
        m_orig_pos = new Vector3[m_pose.Length];
        m_orig_rot = new Quaternion[m_pose.Length];
        m_orig_scl = new Vector3[m_pose.Length];

        for (int i = 0; i < m_pose.Length; i++) {
            m_orig_pos[i] = m_pose[i].localPosition;
            m_orig_rot[i] = m_pose[i].localRotation;
            m_orig_scl[i] = m_pose[i].localScale;
        }
    }

    public void Update() {
        if (MovieRecorder.SkipUpdate()) {
            // Don't perform updates twice, nor on any offscreen step
            return;
        }

        for (int i = 0; i < m_pose.Length; i++) {
            // Fraction 0 gives the rest pose and 1 gives the fully pressed pose of m_other_root.
            m_pose[i].localPosition = Vector3.Lerp(m_orig_pos[i], m_other_pose[i].localPosition, m_fraction);
            m_pose[i].localRotation = Quaternion.Slerp(m_orig_rot[i], m_other_pose[i].localRotation, m_fraction);
            m_pose[i].localScale = Vector3.Lerp(m_orig_scl[i], m_other_pose[i].localScale, m_fraction);
        }

        // Allow for adjusting the radius at which we hit the cymbal (and hence its speed)
        if (m_src_beater != null && m_dst_beater != null) {
            Vector3 a = m_src_beater.transform.eulerAngles;
            Vector3 b = m_dst_beater.transform.eulerAngles;
            // Takes only the yaw from the destination beater and keeps its own pitch and roll.
            m_src_beater.transform.eulerAngles = new Vector3(a.x, b.y /* y is rotated around normal of hihat */, a.z);

            float scale = transform.root.transform.localScale.x;
            // The spacing is scaled by the root scale so the offset holds when the kit is resized.
            m_src_beater.transform.position = m_dst_beater.transform.position - m_src_beater.transform.right * m_beater_spacing * scale;
        }
    }
}
