/*
 * Draws two sticks and hands from primitives, tracks them from the Elronia2 singleton, and lays
 * out a row of eight coloured keys that bounce when hits arrive. Start builds the meshes and URP
 * Lit materials and asks for a drum kit. Update waits for the kit and voices before raising the
 * shared SceneFader ready flag, then poses the sticks and animates keys from the hit queue.
 */
using UnityEngine;
using TMPro;

[RequireComponent(typeof(SceneFader))]
public class Level09 : MonoBehaviour
{
    public float m_stick_length = 0.4064f; // in meters, 0.4064 is 16 inches

	private GameObject[] m_keys = new GameObject[8];
	/// <summary>
	/// Per-key lift, raised by hits and decaying each frame; indexes match hit.idx.
	/// </summary>
	private float[] m_key_anim_times = new float[8];
	private GameObject m_ls_sph;
    private GameObject m_ls_cyl;
    private GameObject m_lh_cyl;
	private GameObject m_rs_sph;
	private GameObject m_rs_cyl;
    private GameObject m_rh_cyl;

    /// <summary>
    /// Set by DelayedStart; Update's loading checks wait for it.
    /// </summary>
    private bool m_did_start = false;

    void DelayedStart()
    {
        Elronia2.GetInstance().LoadDrumkit("hidden_xylo.a2k");
        m_did_start = true;
    }

	void Start()
	{
    	// 0.1875 of the stick length, e.g. 0.4064 gives 0.0762.
    	float hand_stick_length = m_stick_length * 0.1875f;
		Shader progressive_lit_shader = Shader.Find("Universal Render Pipeline/Lit");
		Material stick_material = new Material(progressive_lit_shader);
		Material hand_material = new Material(progressive_lit_shader);
		stick_material.color = new Color(200.0f / 255.0f, 200.0f / 255.0f, 200.0f / 255.0f, 1.0f);
		hand_material.color = new Color(224.0f / 255.0f, 172.0f / 255.0f, 105.0f / 255.0f, 1.0f);

		m_ls_sph = GameObject.CreatePrimitive(PrimitiveType.Sphere);
		m_ls_sph.transform.localScale = new Vector3(0.04f, 0.04f, 0.04f);
		m_ls_sph.GetComponent<MeshRenderer>().material = stick_material;
		m_ls_sph.name = "ls_sph";

		m_ls_cyl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
		// Unity's cylinder is two units tall, so a y scale of half the length gives the full stick
		// length; the 0.01 x and z scale sets its width.
		m_ls_cyl.transform.localScale = new Vector3(0.01f, m_stick_length * 0.5f, 0.01f);
		m_ls_cyl.GetComponent<MeshRenderer>().material = stick_material;
		m_ls_cyl.name = "ls_cyl";

		m_lh_cyl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
		m_lh_cyl.transform.localScale = new Vector3(0.0508f, hand_stick_length * 0.5f, 0.0508f);
		m_lh_cyl.GetComponent<MeshRenderer>().material = hand_material;
		m_lh_cyl.name = "lh_cyl";

		m_rs_sph = GameObject.CreatePrimitive(PrimitiveType.Sphere);
		m_rs_sph.transform.localScale = new Vector3(0.04f, 0.04f, 0.04f);
		m_rs_sph.GetComponent<MeshRenderer>().material = stick_material;
		m_rs_sph.name = "rs_sph";

		m_rs_cyl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
		m_rs_cyl.transform.localScale = new Vector3(0.01f, m_stick_length * 0.5f, 0.01f);
		m_rs_cyl.GetComponent<MeshRenderer>().material = stick_material;
		m_rs_cyl.name = "rs_cyl";

		m_rh_cyl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
		m_rh_cyl.transform.localScale = new Vector3(0.0508f, hand_stick_length * 0.5f, 0.0508f);
		m_rh_cyl.GetComponent<MeshRenderer>().material = hand_material;
		m_rh_cyl.name = "rh_cyl";

		for (int i = 0; i < 8; ++i)
		{
			GameObject key = GameObject.CreatePrimitive(PrimitiveType.Cube);
            key.name = "Key" + i;
            // Keys sit 0.1 apart centred on x = 0, from -0.35 to 0.35, each 0.08 wide so a 0.02
            // gap remains; depth shrinks from 0.5 to 0.36.
            key.transform.position = new Vector3(-0.35f + i * 0.1f, 0.0f, 0.0f);
			key.transform.localScale = new Vector3(0.08f, 0.02f, 0.5f - i * 0.02f);
			Material material = new Material(progressive_lit_shader);
			switch (i)
			{
				case 0:
				case 7:
					material.color = new Color(252.0f / 255.0f, 68.0f / 255.0f, 68.0f / 255.0f, 1.0f);
					break;
				case 1:
					material.color = new Color(252.0f / 255.0f, 100.0f / 255.0f, 4.0f / 255.0f, 1.0f);
					break;
				case 2:
					material.color = new Color(252.0f / 255.0f, 212.0f / 255.0f, 68.0f / 255.0f, 1.0f);
					break;
				case 3:
					material.color = new Color(140.0f / 255.0f, 196.0f / 255.0f, 60.0f / 255.0f, 1.0f);
					break;
				case 4:
					material.color = new Color(91.0f / 255.0f, 192.0f / 255.0f, 222.0f / 255.0f, 1.0f);
					break;
				case 5:
					material.color = new Color(100.0f / 255.0f, 84.0f / 255.0f, 172.0f / 255.0f, 1.0f);
					break;
				case 6:
					material.color = new Color(252.0f / 255.0f, 140.0f / 255.0f, 132.0f / 255.0f, 1.0f);
					break;
			}
			key.GetComponent<MeshRenderer>().material = material;
			// Key motion comes only from the hit queue, so the primitive's collider is removed.
			Destroy(key.GetComponent<Collider>());
			m_keys[i] = key;
		}

        DelayedStart();
	}

	void Update()
    {
        // Same gate as the other drum-kit levels: DelayedStart, then kit load, then voice progress
        // of 100, and only then the shared flag.
        if (!SceneFader.s_ready_to_go)
        {
            if (!m_did_start)
                return;
            if (Elronia2.GetInstance().IsDrumkitLoading())
                return;
            // If using bluetooth for audio.
            if (Elronia2.GetInstance().GetVoiceLoadingProgress() != 100)
                return;
            SceneFader.s_ready_to_go = true;
        }

        // Exit if disconnected.
        if (!Elronia2.GetInstance().IsConnected() || Input.GetKeyDown(KeyCode.Escape))
        {
            GetComponent<SceneFader>().FadeToScene();
        }

		Vector3 pos;
        Vector3 dir;
        Vector3 hand_dir;
        pos = Elronia2.GetInstance().GetLeftStickPos();
        dir = Elronia2.GetInstance().GetLeftStickDir();
        hand_dir = Elronia2.GetInstance().GetLeftHandDir();
        m_ls_sph.transform.position = pos;
        // The stick cylinder is centred halfway along dir so its ends fall at pos and the tip.
        m_ls_cyl.transform.position = pos + m_stick_length * 0.5f * dir;
		// The cylinder's axis is local up, so FromToRotation(Vector3.up, dir) lays it along dir.
		m_ls_cyl.transform.rotation = Quaternion.FromToRotation(Vector3.up, dir);
        // The hand cylinder is centred at the stick's far end and turned to the hand direction
        // instead.
        m_lh_cyl.transform.position = pos + m_stick_length * dir;
		m_lh_cyl.transform.rotation = Quaternion.FromToRotation(Vector3.up, hand_dir);
		pos = Elronia2.GetInstance().GetRightStickPos();
        dir = Elronia2.GetInstance().GetRightStickDir();
        hand_dir = Elronia2.GetInstance().GetRightHandDir();
        m_rs_sph.transform.position = pos;
        m_rs_cyl.transform.position = pos + m_stick_length * 0.5f * dir;
		m_rs_cyl.transform.rotation = Quaternion.FromToRotation(Vector3.up, dir);
		m_rh_cyl.transform.position = pos + m_stick_length * dir;
		m_rh_cyl.transform.rotation = Quaternion.FromToRotation(Vector3.up, hand_dir);

		foreach (Elronia2.Hit hit in Elronia2.GetInstance().GetHitQueue())
        {
			// Hits with idx outside 0 to 7 are ignored; each adds 0.2 per unit of speed, so quick
			// repeats stack.
			if ((hit.idx >= 0) && (hit.idx < 8))
				m_key_anim_times[hit.idx] += hit.speed * 0.2f;
		}

		for (int i = 0; i < 8; ++i)
        {
			// Decays by 5 per second and floors at zero; e.g. a speed-1 hit gives 0.2, lifts the
			// key 0.0036 and settles in 0.04 s.
			m_key_anim_times[i] = Mathf.Max(0.0f, m_key_anim_times[i] - Time.deltaTime * 5.0f);
			m_keys[i].transform.position = new Vector3(m_keys[i].transform.position.x,
													   m_key_anim_times[i] * 0.018f,
													   m_keys[i].transform.position.z);
		}
    }
}
