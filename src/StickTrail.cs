using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A fading ribbon behind a stick: each frame it keeps the stick's tip and butt positions, and its
/// mesh joins the last k_num_samples of them. The stick points along its local -Z, so the tip lies
/// m_tip_offset and the butt m_butt_offset along it from the stick's origin.
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class StickTrail : MonoBehaviour
{
    const int k_num_samples = 8;

    public Transform m_stick_transform;
    public Material m_material;
    public float m_tip_offset = 0.6433f;
    public float m_butt_offset = -0.1556f;

    Mesh m_mesh;
    readonly List<Vector3> m_tips = new List<Vector3>();
    readonly List<Vector3> m_butts = new List<Vector3>();

    void Awake()
    {
        m_mesh = new Mesh();
        m_mesh.name = "StickTrail";
        m_mesh.MarkDynamic();
        GetComponent<MeshFilter>().sharedMesh = m_mesh;
    }

    void LateUpdate()
    {
        // The trail goes with its stick.
        if (m_stick_transform == null)
        {
            Destroy(gameObject);
            return;
        }

        GetComponent<MeshRenderer>().sharedMaterial = m_material;

        // A hidden stick leaves no trail, and it starts afresh when the stick shows again.
        if (!m_stick_transform.gameObject.activeInHierarchy)
        {
            m_tips.Clear();
            m_butts.Clear();
            m_mesh.Clear();
            return;
        }

        m_tips.Insert(0, m_stick_transform.TransformPoint(new Vector3(0.0f, 0.0f, -m_tip_offset)));
        m_butts.Insert(0, m_stick_transform.TransformPoint(new Vector3(0.0f, 0.0f, -m_butt_offset)));
        if (m_tips.Count > k_num_samples)
        {
            m_tips.RemoveAt(k_num_samples);
            m_butts.RemoveAt(k_num_samples);
        }

        // Two vertices per sample; alpha fades from the newest sample to the oldest.
        int num_samples = m_tips.Count;
        var vertices = new Vector3[2 * num_samples];
        var colors = new Color[2 * num_samples];
        var uv = new Vector2[2 * num_samples];
        for (int i = 0; i < num_samples; i++)
        {
            float u = num_samples > 1 ? i / (float)(num_samples - 1) : 0.0f;
            vertices[2 * i] = transform.InverseTransformPoint(m_tips[i]);
            vertices[2 * i + 1] = transform.InverseTransformPoint(m_butts[i]);
            colors[2 * i] = colors[2 * i + 1] = new Color(1.0f, 1.0f, 1.0f, 1.0f - u);
            uv[2 * i] = new Vector2(u, 1.0f);
            uv[2 * i + 1] = new Vector2(u, 0.0f);
        }

        var triangles = new int[6 * (num_samples - 1)];
        for (int i = 0; i < num_samples - 1; i++)
        {
            int v = 2 * i;
            triangles[6 * i] = v;
            triangles[6 * i + 1] = v + 2;
            triangles[6 * i + 2] = v + 1;
            triangles[6 * i + 3] = v + 1;
            triangles[6 * i + 4] = v + 2;
            triangles[6 * i + 5] = v + 3;
        }

        m_mesh.Clear();
        m_mesh.vertices = vertices;
        m_mesh.colors = colors;
        m_mesh.uv = uv;
        m_mesh.triangles = triangles;
        m_mesh.RecalculateBounds();
    }
}
