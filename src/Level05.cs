/*
 * Shows live tracking data: it draws both sticks and hands from tracked positions and directions,
 * keeps a rolling log of the last ten hits, and lights a gesture zone when both stick positions
 * fall in the same one. Start builds the primitive meshes and an optional reference grid of balls.
 * Update moves the meshes every frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using TMPro;

[RequireComponent(typeof(SceneFader))]
public class Level05 : MonoBehaviour
{
    public float m_stick_length = 0.4064f;
    public bool m_generate_ball_grid = true;
    
    public TMP_Text m_text;
    public TMP_Text m_hit_text;
    public GameObject[] m_gesture_zones;

    private float m_fps_dt;
    private GameObject m_ls_sph;
    private GameObject m_ls_cyl;
    private GameObject m_lh_cyl;
    private GameObject m_rs_sph;
    private GameObject m_rs_cyl;
    private GameObject m_rh_cyl;
    private Queue<string> m_lines = new Queue<string>();

    /// <summary>
    /// Maps a position to one of four zones side by side along x, within a y band of 0.55 to 0.75
    /// and only at z of -0.2 or less; anything outside returns -1. For example (0.3, 0.6, -0.4)
    /// gives zone 2, and any x of -0.5 or less gives zone 0.
    /// </summary>
    private int GetGestureZone(Vector3 pos)
    {
        if (pos.y < 0.55f || pos.y > 0.75f || pos.z > -0.2f)
            return -1;

        if (pos.x > 0.0f)
            return pos.x < 0.5f ? 2 : 3;
        return pos.x > -0.5f ? 1 : 0;
    }

    void Start()
    {
        // The hand is drawn 0.1875 of the stick length; with the default 0.4064 that is 0.0762.
        float hand_length = m_stick_length*0.1875f;

        Shader lit_shader = Shader.Find("Universal Render Pipeline/Lit");
        Material red_material = new Material(lit_shader);
        Material blue_material = new Material(lit_shader);
        Material off_white_material = new Material(lit_shader);
        Material skin_color_material = new Material(lit_shader);
        red_material.color = Color.red;
        blue_material.color = Color.blue;
        off_white_material.color = new Color(247.0f/255.0f, 166.0f/255.0f, 77.0f/255.0f);
        skin_color_material.color = new Color(224.0f/255.0f, 172.0f/255.0f, 105.0f/255.0f);

        // left stick
        m_ls_sph = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        m_ls_sph.transform.localScale = new Vector3(0.036f, 0.036f, 0.036f);
        m_ls_sph.GetComponent<Renderer>().material = red_material;
        m_ls_sph.name = "ls_sph";
        m_ls_cyl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        // Unity's cylinder primitive is 2 units tall, so a y scale of half the length gives a
        // cylinder exactly one stick length long.
        m_ls_cyl.transform.localScale = new Vector3(0.013716f, m_stick_length*0.5f, 0.013716f);
        m_ls_cyl.GetComponent<Renderer>().material = off_white_material;
        m_ls_cyl.name = "ls_cyl";

        // left hand
        m_lh_cyl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        m_lh_cyl.transform.localScale = new Vector3(0.0508f, hand_length*0.5f, 0.0508f);
        m_lh_cyl.GetComponent<Renderer>().material = skin_color_material;
        m_lh_cyl.name = "lh_cyl";

        // right stick
        m_rs_sph = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        m_rs_sph.transform.localScale = new Vector3(0.036f, 0.036f, 0.036f);
        m_rs_sph.GetComponent<Renderer>().material = blue_material;
        m_rs_sph.name = "rs_sph";
        m_rs_cyl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        m_rs_cyl.transform.localScale = new Vector3(0.013716f, m_stick_length*0.5f, 0.013716f);
        m_rs_cyl.GetComponent<Renderer>().material = off_white_material;
        m_rs_cyl.name = "rs_cyl";

        // right hand
        m_rh_cyl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        m_rh_cyl.transform.localScale = new Vector3(0.0508f, hand_length*0.5f, 0.0508f);
        m_rh_cyl.GetComponent<Renderer>().material = skin_color_material;
        m_rh_cyl.name = "rh_cyl";

        // Builds 45 balls, 5 along x from -1 to 1, 3 along y from 0 to 1, and 3 along z from -0.5
        // to 0.5, all 0.5 apart. The ball at the origin is larger and magenta. Colliders are
        // removed so the balls are visual only.
        if (m_generate_ball_grid)
        {
            Material grid_char_material = new Material(lit_shader);
            Material grid_cent_material = new Material(lit_shader);
            grid_char_material.color = new Color(138.0f/255.0f, 43.0f/255.0f, 226.0f/255.0f, 1.0f);
            grid_cent_material.color = Color.magenta;
            
            GameObject grid_holder = new GameObject();
            grid_holder.name = "Ball Grid";
            for (int i = 0; i <= 4; i++)
            {
                for (int j = 0; j <= 2; j++)
                {
                    for (int k = 0; k <= 2; k++)
                    {
                        GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                        ball.transform.position = new Vector3(-1.0f + i*0.5f, j*0.5f, -0.5f + k*0.5f);
                        float scale = i == 2 && j == 0 && k == 1 ? 0.05f : 0.03f;
                        Material material = i == 2 && j == 0 && k == 1 ? grid_cent_material : grid_char_material;
                        ball.transform.localScale = new Vector3(scale, scale, scale);
                        ball.GetComponent<Renderer>().material = material;
                        ball.transform.SetParent(grid_holder.transform);
                        Destroy(ball.GetComponent<Collider>());
                    }
                }
            }
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (!Elronia2.GetInstance().IsConnected() || Input.GetKeyDown(KeyCode.Escape))
        {
            GetComponent<SceneFader>().FadeToScene();
        }

        // sensitivity 1 = no smoothness, as value -> 0 fps gets more smooth though
        float sensitivity = 0.1f;
        m_fps_dt += ((Time.deltaTime - m_fps_dt) * sensitivity);
        m_text.text = "FPS: " + (1.0f/m_fps_dt).ToString("0.0");

        // Each queued hit becomes one log line with the frame number, timestamp, drum index, speed
        // and limb. Hits slower than 1.0 are wrapped in low-alpha tags so they appear faint.
        foreach (Elronia2.Hit hit in Elronia2.GetInstance().GetHitQueue())
        {
            string hit_str = "";
            if (hit.speed < 1.0f) hit_str += "<alpha=#40>";
            hit_str += Time.frameCount.ToString() + ": " + hit.timestamp.ToString() + ", " + hit.idx.ToString() + ", " + hit.speed.ToString("0.000") + ", ";
            switch (hit.limb)
            {
                case Elronia2.Limb.LEFT_HAND: hit_str += "LH"; break;
                case Elronia2.Limb.RIGHT_HAND: hit_str += "RH"; break;
                case Elronia2.Limb.LEFT_FOOT: hit_str += "LF"; break;
                case Elronia2.Limb.RIGHT_FOOT: hit_str += "RF"; break;
            }
            if (hit.speed < 1.0f) hit_str += "<alpha=#ff>";
            // Dropping the oldest line before adding keeps the log at no more than ten lines.
            if (m_lines.Count == 10)
                m_lines.Dequeue();
            m_lines.Enqueue(hit_str);
        }

        string hits_str = "";
        foreach (string line in m_lines)
            hits_str += line + "\n";
        m_hit_text.text = hits_str;

        Vector3 ls_pos = Elronia2.GetInstance().GetLeftStickPos();
        Vector3 ls_dir = Elronia2.GetInstance().GetLeftStickDir();
        Vector3 lh_dir = Elronia2.GetInstance().GetLeftHandDir();
        m_ls_sph.transform.position = ls_pos;
        // The sphere marks the tracked stick position. The stick cylinder is centred half a length
        // along the stick direction and rotated so its up axis follows that direction.
        m_ls_cyl.transform.position = ls_pos + m_stick_length*0.5f*ls_dir;
        m_ls_cyl.transform.rotation = Quaternion.FromToRotation(Vector3.up, ls_dir);
        // The hand cylinder is centred one full stick length along the stick direction, but it is
        // turned by the separate hand direction.
        m_lh_cyl.transform.position = ls_pos + m_stick_length*ls_dir;
        m_lh_cyl.transform.rotation = Quaternion.FromToRotation(Vector3.up, lh_dir);

        Vector3 rs_pos = Elronia2.GetInstance().GetRightStickPos();
        Vector3 rs_dir = Elronia2.GetInstance().GetRightStickDir();
        Vector3 rh_dir = Elronia2.GetInstance().GetRightHandDir();
        m_rs_sph.transform.position = rs_pos;
        m_rs_cyl.transform.position = rs_pos + m_stick_length*0.5f*rs_dir;
        m_rs_cyl.transform.rotation = Quaternion.FromToRotation(Vector3.up, rs_dir);
        m_rh_cyl.transform.position = rs_pos + m_stick_length*rs_dir;
        m_rh_cyl.transform.rotation = Quaternion.FromToRotation(Vector3.up, rh_dir);

        // All zones are switched off each frame. One is lit only when both stick positions map to
        // the same valid zone, so m_gesture_zones needs at least four entries.
        foreach (GameObject zone in m_gesture_zones)
            zone.SetActive(false);

        int lgz = GetGestureZone(ls_pos);
        int rgz = GetGestureZone(rs_pos);
        if (lgz != -1 && lgz == rgz)
            m_gesture_zones[lgz].SetActive(true);
    }
}
