using UnityEngine;

public class StandDeform : MonoBehaviour {

    public bool m_live_edit = false;
    public float m_local_y;
    public float m_displace_y = 0.0f;

    private Mesh m_mesh;
    private Vector3[] m_orig_verts;
    private Vector3[] m_new_verts;
    private bool m_displaced;

    /// <summary>
    /// Shifts every vertex above m_local_y by m_displace_y, so the upper part of the mesh stretches
    /// or shrinks. A zero displacement restores a displaced mesh and leaves an undisplaced one as it
    /// is.
    /// </summary>
    public void DisplaceMesh() {
        if (m_displace_y == 0.0f && !m_displaced) {
            return;
        }
        m_displaced = m_displace_y != 0.0f;
        // Dividing by the object's Y scale keeps the displacement in parent units.
        float displace_y = m_displace_y / transform.localScale.y;
        for (int i = 0; i < m_orig_verts.Length; i++) {
            Vector3 new_vert = m_orig_verts[i];
            if(new_vert.y > m_local_y) {
                new_vert.y += displace_y;
            }
            m_new_verts[i] = new_vert;
        }
        m_mesh.vertices = m_new_verts;
        m_mesh.RecalculateNormals();
        m_mesh.RecalculateBounds();
    }

    void Awake()
    {
        // Reading .mesh gives this object its own mesh copy, so edits do not reach the shared
        // asset.
        m_mesh = GetComponent<MeshFilter>().mesh;
        m_orig_verts = m_mesh.vertices;
        m_new_verts = new Vector3[m_orig_verts.Length];
    }

    void Start()
    {
        DisplaceMesh();
    }

    void Update()
    {
        if (m_live_edit) {
            DisplaceMesh();
            Debug.DrawLine(transform.TransformPoint(new Vector3(-0.1f, m_local_y, 0.0f)), transform.TransformPoint(new Vector3(0.1f, m_local_y, 0.0f)), Color.red);
            Debug.DrawLine(transform.TransformPoint(new Vector3(0.0f, m_local_y, -0.1f)), transform.TransformPoint(new Vector3(0.0f, m_local_y, 0.1f)), Color.red);
        }
    }
}
