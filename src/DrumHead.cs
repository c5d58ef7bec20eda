/*
 * Animates a drum head by moving one mesh vertex, the one closest to the mesh origin, up and down
 * on a single damped spring with unit mass. Hit accumulates a negative impulse. Update integrates
 * the spring, adds the pending impulse straight to the displacement rather than to the speed,
 * clears it, and writes the vertex back.
 */
using UnityEngine;

public class DrumHead : MonoBehaviour
{
    public float m_hit_strength_scale = 0.03f;
    public float m_stiffness = 1000f;
    public float m_damping = 10f;
    public bool m_recalc_normals = true;
    public float m_offset = 0f;

    private Mesh m_mesh;
    private int m_idx;
    private Vector3[] m_verts;
    private float m_impulse = 0f;
    private float m_displacement = 0f;
    private float m_speed = 0f;

    public void Hit(float strength)
    {
        // Impulses from several hits in one frame add together until the next Update consumes
        // them.
        m_impulse -= strength * m_hit_strength_scale;
    }

    void Start()
    {
        m_mesh = GetComponent<MeshFilter>().mesh;
        m_verts = m_mesh.vertices;

        var best = 1000000f;
        for (int i = 0; i < m_verts.Length; i++)
        {
            var dist = Vector3.Distance(m_verts[i], Vector3.zero);
            if (dist < best)
            {
                m_idx = i;
                best = dist;
            }
        }
    }

    void Update()
    {
        if (MovieRecorder.SkipUpdate())
            return;

        var dt = Time.deltaTime;
        if (!MovieRecorder.IsDumping())
        {
            dt = Mathf.Min(Time.deltaTime, 1.0f/(64.0f*7f/8f));
        }
        var force = -m_stiffness * (m_displacement - 0) - m_damping * m_speed;
        var acceleration = force / 1;
        m_speed += acceleration * dt;
        m_displacement += m_speed * dt;
        m_displacement += m_impulse;
        m_impulse = 0;

        // The x and z of the vertex are forced to 0, so it moves only along the head's central
        // vertical axis.
        m_verts[m_idx] = new Vector3(0f, m_offset + m_displacement, 0f);
        m_mesh.vertices = m_verts;

        if (m_recalc_normals)
        {
            m_mesh.RecalculateNormals();
            m_mesh.RecalculateTangents();
        }
    }
}
