/*
 * Plays a song with a beat map of blocks that travel along z toward the player, and scores when a
 * tracked stick comes close to a block of its own side. Start shows the song menu and spawns the
 * sticks with trails, a row of rings and optional debug quads. StartSong loads the song's info and
 * beat map from Resources and starts playback. Update then moves each block child by song time,
 * slices or drops it, and calls SpawnNotes for blocks entering the lookahead window. A negative
 * song time after playback began ends the round.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[RequireComponent(typeof(SceneFader))]
public class Level08 : MonoBehaviour
{
	public Button m_start_song_1_button;
	public Button m_start_song_2_button;
	public Button m_start_song_3_button;
    public Button m_start_song_4_button;
    public Button m_start_song_5_button;
    public Button m_quit_button;
    public TMP_Text m_prestart_text;
    public TMP_Text m_score_text;
    public GameObject m_left_stick_prefab;
	public GameObject m_right_stick_prefab;
    public Material m_left_stick_trail_material;
    public Material m_right_stick_trail_material;

	private GameObject m_left_stick, m_left_hand;
	private Quaternion m_left_hand_base_rot;
	private GameObject m_right_stick, m_right_hand;
	private Quaternion m_right_hand_base_rot;
	private BeatMap m_beat_map;
	private bool m_waiting_for_song;
	private int m_score;
	private int m_note_idx;
    private float m_beat_duration;
    /// <summary>
    /// World units per second of song time along z, used by GetZ and the removal threshold.
    /// </summary>
    private float m_scale = 4.0f;
    /// <summary>
    /// Seconds ahead of the song time at which SpawnNotes creates a block; at scale 4 new blocks
    /// appear near z = 20.
    /// </summary>
    private float m_lookahead_time = 5.0f;
    /// <summary>
    /// Multiplied by m_scale where used, so blocks are removed below z = -4, one second after their
    /// time.
    /// </summary>
    private float m_destroy_time = -1.0f;  // z position at which playing notes are destroyed
    public GameObject m_left_block_prefab;
	public GameObject m_right_block_prefab;
	public GameObject m_left_block_dot_prefab;
	public GameObject m_right_block_dot_prefab;
    public GameObject m_left_block_sliced_prefab;
    public GameObject m_right_block_sliced_prefab;
    public GameObject m_ring_prefab;
	public bool m_add_debug_quads;
    public Material m_debug_quad_material;

    public void StartSong(string beat_map_rel_path)
    {
        m_score = 0;
        m_note_idx = 0;
        m_start_song_1_button.gameObject.SetActive(false);
        m_start_song_2_button.gameObject.SetActive(false);
        m_start_song_3_button.gameObject.SetActive(false);
        m_start_song_4_button.gameObject.SetActive(false);
        m_start_song_5_button.gameObject.SetActive(false);
        m_quit_button.gameObject.SetActive(false);
        m_prestart_text.gameObject.SetActive(false);
        m_score_text.gameObject.SetActive(true);
        m_score_text.text = "0";
        // The part before the first '/' names both the song folder and its .ogg; a path without
        // '/' makes IndexOf return -1 and Substring throw.
        string song_dir_name = beat_map_rel_path.Substring(0, beat_map_rel_path.IndexOf('/'));
        TextAsset info_text = Resources.Load<TextAsset>("level08_bsr/" + song_dir_name + "/info.dat");
		SongInfo song_info = new SongInfo(info_text.text);
		// Seconds per beat, e.g. 120 BPM gives 0.5, used to turn note beat times into seconds.
		m_beat_duration = 60.0f / song_info.beatsPerMinute;
		TextAsset beatmap_text = Resources.Load<TextAsset>("level08_bsr/" + beat_map_rel_path);
		m_beat_map = new BeatMap(beatmap_text.text);
		Elronia2.GetInstance().PlaySong(song_dir_name + ".ogg", 1.0f);
		// Cleared by Update once song time reaches zero, so a negative time before playback starts
		// is not read as the song's end.
		m_waiting_for_song = true;
	}

	private float GetX(int line_index)
    {
        const float INTER_LINE_SPACING = 0.3f;
        // Four line indexes centred on x = 0: 0 to 3 give -0.45, -0.15, 0.15 and 0.45.
        return (line_index - 1.5f) * INTER_LINE_SPACING;
    }

	private float GetY(int line_layer)
    {
        const float INTER_LAYER_SPACING = 0.25f;
        // Layers 0 to 2 give heights 0.165, 0.415 and 0.665.
        return line_layer * INTER_LAYER_SPACING + 0.165f;
    }

	private float GetZ(float time_in_beats)
    {
		// E.g. a note at beat 10 with 0.5 s beats is due at 5 s; at song time 3 s it sits at (5 -
		// 3) * 4 = 8.
		return (time_in_beats * m_beat_duration - Elronia2.GetInstance().GetSongTimeClient()) * m_scale;
	}

	void SpawnNotes()
	{
		float cur_time = Elronia2.GetInstance().GetSongTimeClient() + m_lookahead_time;
		// Notes are taken in array order and the loop stops at the first one past the lookahead,
		// so the map must be sorted by time; m_note_idx keeps the place between frames.
		while ((m_note_idx < m_beat_map.notes.Length) && (m_beat_map.notes[m_note_idx].time * m_beat_duration <= cur_time))
		{
			BeatMap.Note n = m_beat_map.notes[m_note_idx];
			// Only types 0 and 1 get a block, 0 using the left prefabs and 1 the right; other
			// notes are skipped but still consumed.
			if (n.type <= 1)
			{
				GameObject prefab;
				if (n.cutDirection == 8)
					prefab = (n.type == 0) ? m_left_block_dot_prefab : m_right_block_dot_prefab;
                else
					prefab = (n.type == 0) ? m_left_block_prefab : m_right_block_prefab;
				Vector3 position = new Vector3(GetX(n.lineIndex), GetY(n.lineLayer), GetZ(n.time));
				float[] cut_dir_angle = new float[] { 180.0f, 0.0f, 270.0f, 90.0f, 225.0f, 135.0f, 315.0f, 45.0f };
				// Cut direction 8 takes the dot prefab with no rotation; 0 to 7 index the angle
				// table for a rotation about z.
				Quaternion rotation = (n.cutDirection == 8) ? Quaternion.identity : Quaternion.Euler(0, 0, cut_dir_angle[n.cutDirection]);
				GameObject go = Instantiate(prefab, position, rotation);
				// Update finds, moves and clears blocks as this transform's children, so parenting
				// here is required.
				go.transform.SetParent(this.gameObject.transform);
				// The Note component carries the beat-map entry so Update can recompute z and
				// choose the stick.
				go.AddComponent<Note>().m_note = n;
			}
			++m_note_idx;
		}
	}

	void Start()
	{
		m_start_song_1_button.gameObject.SetActive(true);
		m_start_song_2_button.gameObject.SetActive(true);
		m_start_song_3_button.gameObject.SetActive(true);
        m_start_song_4_button.gameObject.SetActive(true);
        m_start_song_5_button.gameObject.SetActive(true);
        m_quit_button.gameObject.SetActive(true);
        m_prestart_text.gameObject.SetActive(true);
        m_score_text.gameObject.SetActive(false);
		m_left_stick = Instantiate<GameObject>(m_left_stick_prefab);
        m_left_stick.name = "Left_stick";
		Transform lt = m_left_stick.transform.Find("hand");
		m_left_hand = lt.gameObject;
		m_left_hand_base_rot = lt.localRotation;
        m_right_stick = Instantiate<GameObject>(m_right_stick_prefab);
        m_right_stick.name = "Right_stick";
		Transform rt = m_right_stick.transform.Find("hand");
		m_right_hand = rt.gameObject;
		m_right_hand_base_rot = rt.localRotation;

		GameObject go;
		go = new GameObject();
		go.name = "Left_stick_trail";
		StickTrail lst = go.AddComponent<StickTrail>();
		lst.m_stick_transform = m_left_stick.transform;
		lst.m_material = m_left_stick_trail_material;
		lst.m_tip_offset = 0.6433f;
		lst.m_butt_offset = -0.1556f;
		go = new GameObject();
		go.name = "Right_stick_trail";
		StickTrail rst = go.AddComponent<StickTrail>();
		rst.m_stick_transform = m_right_stick.transform;
		rst.m_material = m_right_stick_trail_material;
		rst.m_tip_offset = 0.6433f;
		rst.m_butt_offset = -0.1556f;

		go = new GameObject();
        go.name = "Rings";
        for (int i = 0; i < 16; ++i)
        {
            GameObject n = Instantiate(m_ring_prefab);
            // 16 rings 0.5 apart from z = 0 to 7.5, each turned 10 degrees more than the last.
            n.transform.position = new Vector3(0.0f, 0.25f, 0.5f * i);
            n.transform.rotation = Quaternion.Euler(0.0f, 0.0f, i * 10.0f);
            n.transform.SetParent(go.transform);
        }

		if (m_add_debug_quads)
        {
            GameObject quads = new GameObject();
            quads.name = "Debug Quads";
            // Each quad fills 90% of a cell: 0.27 by 0.225.
            float x_scale = (GetX(1) - GetX(0)) * 0.9f;
            float y_scale = (GetY(1) - GetY(0)) * 0.9f;

            // A 3-layer by 4-line grid at z = 0, where GetZ puts a block at its exact time.
            for (int i = 0; i <= 2; ++i)
            {
                for (int j = 0; j <= 3; ++j)
                {
                    GameObject n = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    n.transform.position = new Vector3(GetX(j), GetY(i), 0.0f);
                    n.transform.localScale = new Vector3(x_scale, y_scale, 1.0f);
                    n.GetComponent<MeshRenderer>().material = m_debug_quad_material;
                    n.transform.SetParent(quads.transform);
                    Destroy(n.GetComponent<Collider>());
                }
            }
        }
        SceneFader.s_ready_to_go = true;
	}

    void Update()
    {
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
        m_left_stick.transform.localPosition = pos;
        m_left_stick.transform.localRotation = Quaternion.LookRotation(-dir);
        m_left_hand.transform.localRotation = Quaternion.FromToRotation(dir, hand_dir) * m_left_hand_base_rot;
        pos = Elronia2.GetInstance().GetRightStickPos();
        dir = Elronia2.GetInstance().GetRightStickDir();
        hand_dir = Elronia2.GetInstance().GetRightHandDir();
        m_right_stick.transform.localPosition = pos;
        m_right_stick.transform.localRotation = Quaternion.LookRotation(-dir);
        m_right_hand.transform.localRotation = Quaternion.FromToRotation(dir, hand_dir) * m_right_hand_base_rot;

		// The quit button shows only on the menu, so gameplay is skipped until StartSong hides it.
		if (m_quit_button.gameObject.activeSelf)
			return;

		float cur_time = Elronia2.GetInstance().GetSongTimeClient();
		if (m_waiting_for_song)
        {
			if (cur_time >= 0)
				m_waiting_for_song = false;
			else
				return;
        }
		// Once playing, a negative client time is taken as the song having stopped.
		if (cur_time < 0)
        {
            m_prestart_text.text = "Game over - you scored " + m_score.ToString() + " points!";
            m_start_song_1_button.gameObject.SetActive(true);
            m_start_song_2_button.gameObject.SetActive(true);
            m_start_song_3_button.gameObject.SetActive(true);
            m_start_song_4_button.gameObject.SetActive(true);
            m_start_song_5_button.gameObject.SetActive(true);
            m_quit_button.gameObject.SetActive(true);
            m_prestart_text.gameObject.SetActive(true);
            m_score_text.gameObject.SetActive(false);
			// Blocks not yet sliced or passed go with the song, so none waits for the next one.
			for (int i = 0; i < transform.childCount; ++i)
				Destroy(transform.GetChild(i).gameObject);
			return;
		}

		int n_notes = transform.childCount;
		// Destroy takes effect at the end of the frame, so childCount and GetChild indexes stay
		// valid while this loop removes blocks.
		for (int i = 0; i < n_notes; ++i)
		{
			Transform t = transform.GetChild(i);
			BeatMap.Note n = t.gameObject.GetComponent<Note>().m_note;
			float z = GetZ(n.time);
			t.position = new Vector3(t.position.x, t.position.y, z);
			GameObject stick = (n.type == 0) ? m_left_stick : m_right_stick;
			// A block within 0.2 of its own side's stick origin counts as sliced: 10 points and a
			// sliced prefab in its place.
			if (Vector3.Distance(t.position, stick.transform.position) < 0.2f)
            {
				m_score += 10;
				m_score_text.text = m_score.ToString();
				Instantiate((n.type == 0) ? m_left_block_sliced_prefab : m_right_block_sliced_prefab, t.position, t.rotation);
				Destroy(t.gameObject);
			}
			else if (z < m_destroy_time * m_scale)
            {
				Destroy(t.gameObject);
			}
		}
		// Spawning after the move gives new blocks this frame's z straight away.
		SpawnNotes();
	}

    void OnDestroy()
    {
        Elronia2.GetInstance().StopSong();
    }
}
