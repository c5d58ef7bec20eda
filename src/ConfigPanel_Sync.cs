using UnityEngine;
using UnityEngine.UI;

public class ConfigPanel_Sync : MonoBehaviour
{
	public Toggle m_manual_sync_offset_toggle;
	public ValueDragger m_sync_offset_dragger;
	public ValueDragger m_tv_offset_dragger;
	public TMPro.TMP_Text m_text;
	public RectTransform m_panel_rt;
	public RectTransform m_cursor_rt;
	public GameObject m_hit_cursor;

	private const float TEMPO = 100;
	private const float HIT_CURSOR_DURATION = 1;
	private const float TIMELINE_WIDTH = 604;
	/// <summary>
	/// The markers are reused in a ring, so a ninth hit within one second reuses the oldest one.
	/// </summary>
	private const int MAX_HITS = 8;	// Shouldn't have more than 2 overlapping in practice this low a tempo

	private class HitMarker
	{
		public RectTransform rt;
		public RawImage ri;
		public float hit_time;
	}

	private HitMarker[] m_hit_markers;
	private int m_next_hit_idx;

	private void Awake()
	{
		// Unity UI doesn't support particle systems, so we'll just directly instantiate the hit cursors
		m_hit_markers = new HitMarker[MAX_HITS];
		for( int i = 0; i < MAX_HITS; i++ )
		{
			// Slot 0 reuses the cursor from the scene, so only MAX_HITS-1 copies are made.
			GameObject go = (i == 0) ? m_hit_cursor : Instantiate(m_hit_cursor, m_hit_cursor.transform.parent);
			go.name = $"HitCursor_{i}";
			m_hit_markers[i] = new HitMarker {
				rt = go.GetComponent<RectTransform>(),
				ri = go.GetComponent<RawImage>(),
				hit_time = -100
			};
		}
	}

	// Start is called before the first frame update
	void Start()
	{
		m_manual_sync_offset_toggle.isOn = !Elronia2.GetInstance().GetAutoSyncOffset();
		m_sync_offset_dragger.m_value = Elronia2.GetInstance().GetSyncOffset();
		m_sync_offset_dragger.UpdateDisplay();
		m_tv_offset_dragger.m_value = Elronia2.GetInstance().GetTvOffset();
		m_tv_offset_dragger.UpdateDisplay();
	}

	void OnDestroy()
	{
		Elronia2.GetInstance().StopMetronome();
	}

	// Update is called once per frame
	void Update()
	{
		// We need two offsets here:
		// - The network + glass-to-glass latency, set on the left.
		// - The display latency, which starts out at a very high fixed value, but can be adjusted with the display popup. This is what you're adjusting on this screen.
		//
		// The total lag compensation is the appropriately shifted timing of the music and cursor.
		// Displaying one means showing the other with that many ms less; if you display the music at a time that would correspond to what's being played in 15ms, the cursor
		// gets drawn 15ms left of the hit cursor, and hitting the drum at the hit cursor ensures it'll perfectly line up with the audio even at high latencies.
		float song_time = Elronia2.GetInstance().GetSongTimeClient();

		// At 100 BPM a beat is 0.6 s, so the 4-beat timeline loops every 2.4 s.
		float secs_per_beat = 60 / TEMPO;
		int num_beats = 4;	// Really a single bar, but it's easier to view if we have a static rectangle with a 4x bar size

		// Update cursor
		float cursor_timing = UnityEngine.Mathf.Repeat(song_time + secs_per_beat * 0.5f, secs_per_beat * num_beats) / (secs_per_beat * num_beats);

		// Maps [0,1) onto a timeline centred on 0, from -302 to +302.
		m_cursor_rt.anchoredPosition3D = new Vector3( TIMELINE_WIDTH * (cursor_timing - 0.5f), 0, 0 );

		foreach( Elronia2.Hit hit in Elronia2.GetInstance().GetHitQueue() )
		{
			// Only hits with speed 2 or more show a marker.
			if( hit.speed >= 2 )
				TriggerHitVisual();
		}

		for( int i = 0; i < m_hit_markers.Length; i++ )
		{
			HitMarker hm = m_hit_markers[i];
			float elapsed = Time.time - hm.hit_time;
			// Opacity fades from 1 to 0 over one second and stays 0 outside that span.
			float opacity = (elapsed >= 0 && elapsed < HIT_CURSOR_DURATION) ? 1 - (elapsed / HIT_CURSOR_DURATION) : 0;
			hm.ri.color = new Color(0.9372549f, 0.6352941f, 0, opacity);
		}

		// Update text
		bool auto = Elronia2.GetInstance().GetAutoSyncOffset();
		// In auto mode the network part is half the ping; e.g. 40 ms ping gives 20 ms.
		int sync_offset = auto ? Elronia2.GetInstance().GetPingMs() / 2 : Elronia2.GetInstance().GetSyncOffset();
		int tv_offset = Elronia2.GetInstance().GetTvOffset();
		int total = sync_offset + tv_offset;
		string auto_manual = auto ? "auto" : "manual";

		m_text.text = $"Total lag compensation:  <color=white><size=150%>{total}</size> ms</color>  = <color=white>{sync_offset} ms</color> <size=80%>({auto_manual} network)</size> + <color=white>{tv_offset} ms</color> <size=80%>(display)</size>";
	}

	private void TriggerHitVisual()
	{
		// Cursor
		HitMarker hm = m_hit_markers[m_next_hit_idx];
		hm.rt.anchoredPosition3D = m_cursor_rt.anchoredPosition3D;
		hm.hit_time = Time.time;

		// This works in concert with the RawImage in there - though we're looking for a LIFO, FIFO just abuses the RawImage a little less
		m_next_hit_idx = (m_next_hit_idx + 1) % MAX_HITS;
	}

	private void ResetHitMarkers()
	{
		// We're not sorting the list from oldest to newest so we can just blanket-invalidate without worrying about weird pops
		for( int i = 0; i < m_hit_markers.Length; i++ )
			m_hit_markers[i].hit_time = -100;

		m_next_hit_idx = 0;
	}

	public void TabStateChanged(bool active)
	{
		if( active )
		{
			// The tempo is the same one the cursor uses, so the clicks line up with the beats
			// drawn.
			Elronia2.GetInstance().StartMetronomeNoSave(TEMPO, false, false);
			ResetHitMarkers();
		}
		else
		{
			// We've got other things we want the metronome for, anywhere else in the app, so don't stop it there.
			// But here we're definitely done with it.
			Elronia2.GetInstance().StopMetronome();
		}
	}

	public void ManualSyncOffsetChanged()
	{
		Elronia2.GetInstance().SetAutoSyncOffset(!m_manual_sync_offset_toggle.isOn);
	}

	public void SyncOffsetChanged()
	{
		int new_sync_offset = UnityEngine.Mathf.RoundToInt(m_sync_offset_dragger.m_value);
		Elronia2.GetInstance().SetSyncOffset(new_sync_offset);
	}

	public void TvOffsetChanged()
	{
		int new_tv_offset = UnityEngine.Mathf.RoundToInt(m_tv_offset_dragger.m_value);
		Elronia2.GetInstance().SetTvOffset(new_tv_offset);
	}
}
