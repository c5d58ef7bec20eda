/*
 * Runs a drum rhythm game scene: the player picks a difficulty and a song, LoadSong turns a chart
 * resource into wall-clock onset times for barlines, eight note lanes and lyric phrases, and
 * Update scrolls spawned board items toward the player while judging drum hits from the Elronia2
 * hit queue. SelectSong must load successfully before play begins, and it resets the spawn indices
 * and score counters that Spawn and Update then advance frame by frame. Playback starts once the
 * server reports a non-negative song time. A later negative time ends the song through
 * ReturnToSongSelect, which destroys the spawned items and restores the menu.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Video;

/// <summary>
/// HomePressed fetches SceneFader with GetComponent, so requiring it guarantees that lookup finds
/// one.
/// </summary>
[RequireComponent(typeof(SceneFader))]
public class Level12 : MonoBehaviour
{
    /// <summary>
    /// Maps a beat number (ticks divided by resolution) to seconds from song start; LoadSong builds
    /// one per whole beat.
    /// </summary>
    private struct TimePair
    {
        public float beat;
        public float time;
    }
    /// <summary>
    /// Text to display and the second at which it counts as sung for highlighting.
    /// </summary>
    private struct Syllable
    {
        public string str;
        public float time;
    }
    /// <summary>
    /// A phrase is displayed while the client song time lies between start_time and end_time
    /// inclusive.
    /// </summary>
    private struct Phrase
    {
        public float start_time;
        public float end_time;
        public List<Syllable> syllables;
    }

    public Transform m_board;

    public GameObject m_barline_prefab;
    public GameObject m_nonbarline_prefab;
    /// <summary>
    /// Index i here is also the lane index into m_notes and the m_type given to spawned BoardItems.
    /// </summary>
    public GameObject[] m_note_prefab = new GameObject[8];  // kick, red, box yellow, x yellow, bell blue, tom1 yellow, tom2 blue, low tom orange

    public Canvas m_canvas;
    public Button m_home_button;
    public Button m_back_button;
    public Button m_difficulty_button;
    public Button[] m_song_buttons;
    public TMP_Text m_difficulty_text;
    public TMP_Text m_score_text;
    public TMP_Text m_combo_text;
    public TMP_Text m_score_debug_text;
    public TMP_Text m_lyrics_text;
    public TMP_Text m_text;
    public GameObject m_song_progress_bar;

    public VideoClip m_default_video;
    public VideoClip m_combat_baby_video;

    /// <summary>
    /// Exponentially smoothed frame time, used only for the FPS readout.
    /// </summary>
    private float m_fps_dt = 0.0f;

    private bool m_did_start = false;
    private string m_last_used_kit;
    /// <summary>
    /// Stays true until the server reports a non-negative time, so the negative-time end check
    /// cannot fire before the song has begun.
    /// </summary>
    private bool m_waiting_for_song = true;

    private List<float> m_barlines;
    private List<float> m_nonbarlines;
    private List<float>[] m_notes;
    /// <summary>
    /// Per-lane index of the next onset not yet spawned; Spawn only moves it forward.
    /// </summary>
    private int[] m_note_idx = new int[8];
    private List<Phrase> m_phrases;

    private int m_barline_idx = 0;
    private int m_nonbarline_idx = 0;

    private int m_score = 0;
    private int m_combo = 0;
    private int m_best_combo = 0;
    private int m_num_mishits = 0;
    private int m_num_misses = 0;
    private int m_num_early = 0;
    private int m_num_late = 0;
    private int m_num_perfect = 0;

    const float m_speed = 1.0f;
    /// <summary>
    /// Items spawn this many seconds before their onset.
    /// </summary>
    const float m_lookahead_time = 5.0f;
    /// <summary>
    /// Items are destroyed once their z drops below this; at speed 1 that is one second after the
    /// onset.
    /// </summary>
    const float m_destroy_time = -1.0f;

    /// <summary>
    /// The label text itself is the difficulty state that LoadSong reads; text outside the four
    /// names is left unchanged.
    /// </summary>
    public void CycleDifficulty()
    {
        switch(m_difficulty_text.text)
        {
            case "Easy": m_difficulty_text.text = "Medium"; break;
            case "Medium": m_difficulty_text.text = "Hard"; break;
            case "Hard": m_difficulty_text.text = "Expert"; break;
            case "Expert": m_difficulty_text.text = "Easy"; break;
        }
    }

    public void SelectSong(string name)
    {
        // A false result, meaning the chosen difficulty has no notes, leaves the menu untouched.
        if (!LoadSong("level12_rbc/" + name + ".chart"))
            return;

        // Disable top-level buttons
        m_home_button.gameObject.SetActive(false);
        m_back_button.gameObject.SetActive(true);
        m_difficulty_button.gameObject.SetActive(false);
        // Disable song buttons
        foreach (var b in m_song_buttons)
            b.gameObject.SetActive(false);
        // Enable score text
        m_score_text.gameObject.SetActive(true);
        m_score_text.text = "0";
        m_combo_text.gameObject.SetActive(true);
        m_score_debug_text.gameObject.SetActive(true);
        m_lyrics_text.gameObject.SetActive(true);
        m_lyrics_text.text = "";
        // Enable song progress bar
        m_song_progress_bar.SetActive(true);
        UpdateSongProgressBar(0.0f);

        // Move song bar indices back to origin
        m_barline_idx = 0;
        m_nonbarline_idx = 0;
        // Rewinding every spawn index lets Spawn start again from the first onset of the new
        // lists.
        for (int i = 0; i < 8; i++)
            m_note_idx[i] = 0;

        m_score = 0;
        m_combo = 0;
        m_best_combo = 0;
        m_num_mishits = 0;
        m_num_misses = 0;
        m_num_early = 0;
        m_num_late = 0;
        m_num_perfect = 0;

        Elronia2.GetInstance().PlaySong(name + ".mp3", m_speed);

        m_waiting_for_song = true;

        var vp = GetComponent<VideoPlayer>();
        if (vp != null)
        {
            if (name == "combat_baby")
            {
                vp.clip = m_combat_baby_video;
                vp.isLooping = false;
                // This clip starts 3.5 s after the song request; ReturnToSongSelect cancels the
                // pending coroutine if the player leaves first.
                StartCoroutine(PlayVideo(vp, 3.5f));
            }
            else
            {
                vp.clip = m_default_video;
                vp.isLooping = true;
                vp.Play();
            }
        }
    }

    public void ReturnToSongSelect()
    {
        Elronia2.GetInstance().StopSong();
        
        var vp = GetComponent<VideoPlayer>();
        if (vp != null)
        {
            // Stops a pending PlayVideo so it cannot start the clip after leaving the song.
            StopAllCoroutines();
            vp.Stop();
        }

        // Delete all spawned notes
        foreach (Transform t in transform)
            Destroy(t.gameObject);

        // Move non-spawned items back out of view
        Vector3 pos = m_board.localPosition;
        pos.z = 0;
        m_board.localPosition = pos;

        // Enable top-level buttons
        m_home_button.gameObject.SetActive(true);
        m_back_button.gameObject.SetActive(false);
        m_difficulty_button.gameObject.SetActive(true);
        // Enable song buttons
        foreach (var b in m_song_buttons)
            b.gameObject.SetActive(true);
        m_difficulty_button.gameObject.SetActive(true);
        // Disable score text
        m_score_text.gameObject.SetActive(false);
        m_combo_text.gameObject.SetActive(false);
        m_score_debug_text.gameObject.SetActive(false);
        m_lyrics_text.gameObject.SetActive(false);
        // Disable song progress bar
        m_song_progress_bar.SetActive(false);
    }

    /// <summary>
    /// Converts ticks to beats, finds the pair of whole-beat entries that brackets it and
    /// interpolates linearly. For example, with res 192 and ticks 288, beat 1.5 lies between beat 1
    /// at 0.5 s and beat 2 at 1.0 s, giving f = 0.5 and 0.75 s. A beat past the last pair is logged
    /// and clamped to the last time.
    /// </summary>
    float GetWallClockTime(uint ticks, uint res, List<TimePair> timepairs)
    {
        float beat = (float)ticks / (float)res;
        for (int i = 0; i < timepairs.Count - 1; i++)
        {
            if (beat >= timepairs[i].beat && beat <= timepairs[i + 1].beat)
            {
                var a = timepairs[i];
                var b = timepairs[i + 1];
                float f = (beat - a.beat) / (b.beat - a.beat);
                return a.time + (b.time - a.time) * f;
            }
        }

        Debug.Log("Failed to convert " + ticks);
        return timepairs[timepairs.Count - 1].time;
    }

    bool LoadSong(string filename)
    {
        SongLoader songloader = new SongLoader();
        Song song = new Song();

        TextAsset textAsset = Resources.Load<TextAsset>(filename);
        // Splitting on CRLF or LF and dropping empty entries yields one chart line per element.
        string[] lines = textAsset.text.Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.RemoveEmptyEntries);
        songloader.Parse(lines, ref song);

        Debug.Log("Resolution: " + song.data.info.resolution);
        Debug.Log("Num notes (E): " + song.data.notes.easy.Count);
        Debug.Log("Num notes (M): " + song.data.notes.medium.Count);
        Debug.Log("Num notes (H): " + song.data.notes.hard.Count);
        Debug.Log("Num notes (X): " + song.data.notes.expert.Count);
        Debug.Log("Num syncs: " + song.data.syncTrack.Count);
        Debug.Log("Num events: " + song.data.events.Count);

        var notes = default(List<Song.Note>);
        switch (m_difficulty_text.text)
        {
            case "Easy": notes = song.data.notes.easy; break;
            case "Medium": notes = song.data.notes.medium; break;
            case "Hard": notes = song.data.notes.hard; break;
            case "Expert": notes = song.data.notes.expert; break;
        }
        // Returning here happens before any member list is touched, so the previous song's data
        // stays as it was.
        if (notes.Count == 0)
            return false;

        uint res = song.data.info.resolution;
        // The last entry's tick marks the end of the song for the beat grid.
        uint last_note =  notes[notes.Count - 1].timestamp;
        uint cur_tick = 0;
        // Walks the sync track's tempo entries in order; GetNextIdx yields -1 when none remain.
        int syncId = song.GetNextIdx(-1, "B");
        float wallClockTime = 0.0f;
        // Seconds per beat stays 0 until the first tempo event, so time does not advance before
        // it.
        float spb = 0.0f;

        // Get sorted (wall clock time, beat) tuples from sync track
        List<TimePair> timepairs = new List<TimePair>();
        // Builds one pair per whole beat from tick 0 up to the first whole beat at or after the last
        // note, so the list index equals the beat number; the barline loop below relies on this.
        while (cur_tick < last_note + res)
        {
            TimePair tp;
            tp.beat = (float)cur_tick / (float)res;
            tp.time = wallClockTime;
            timepairs.Add(tp);

            // A tempo change before the next beat takes effect at its own tick, on a whole beat or not.
            uint tick = cur_tick;
            // Time accumulates piecewise: with res 192, a beat starting at tick 0 at 0.5 s per
            // beat and a change at tick 96 to 0.25 s per beat adds 0.5*96/192 = 0.25 s, then
            // 0.25*96/192 = 0.125 s, so the next beat sits 0.375 s later.
            while (syncId != -1 && song.data.syncTrack[syncId].timestamp < cur_tick + res)
            {
                wallClockTime += spb * (song.data.syncTrack[syncId].timestamp - tick) / res;
                tick = song.data.syncTrack[syncId].timestamp;
                // The value divided by 1000 is beats per minute, so 120000 gives 0.5 s per beat.
                spb = 60.0f / (song.data.syncTrack[syncId].value / 1000.0f);
                syncId = song.GetNextIdx(syncId, "B");
            }

            wallClockTime += spb * (cur_tick + res - tick) / res;
            cur_tick += res;
        }

        // The lists are allocated on the first load and cleared on later loads, so the same list
        // objects persist between songs.
        if (m_notes == null)
        {
            m_barlines = new List<float>();
            m_nonbarlines = new List<float>();
            m_notes = new List<float>[8];
            for (int i = 0; i < 8; i++)
                m_notes[i] = new List<float>();
            m_phrases = new List<Phrase>();
        }
        else
        {
            m_barlines.Clear();
            m_nonbarlines.Clear();
            foreach (var n in m_notes)
                n.Clear();
            m_phrases.Clear();
        }

        // Do making of barlines and non-barlines
        cur_tick = 0;
        // Time signature entries supply the beats-per-bar count; one is matched only when its tick
        // equals a whole-beat tick.
        syncId = song.GetNextIdx(-1, "TS");
        int beats_per_bar = 0;
        int num_beats_this_bar = 0;

        // Index cur_tick / res stays within timepairs, because that list runs to at least one beat
        // past last_note.
        while (cur_tick <= last_note)
        {
            if (num_beats_this_bar == beats_per_bar)
            {
                // A bar starts when the beat count reaches the time signature's numerator; before
                // the first signature beats_per_bar is 0, so tick 0 is always a barline.
                m_barlines.Add(timepairs[(int)(cur_tick / res)].time);
                num_beats_this_bar = 0;
            }
            else
            {
                m_nonbarlines.Add(timepairs[(int)(cur_tick / res)].time);
            }

            // A signature is applied after the current beat is classified. With 4 at tick 0, beat
            // 0 is a barline, beats 1 to 3 are not, and beat 4 is the next barline.
            if (syncId != -1 && cur_tick == song.data.syncTrack[syncId].timestamp)
            {
                beats_per_bar = (int)song.data.syncTrack[syncId].value;
                syncId = song.GetNextIdx(syncId, "TS");
            }

            num_beats_this_bar++;
            cur_tick += res;
        }

        // Do making of notes
        int note_idx = 0;
        // Consecutive entries sharing a timestamp form one chord; the flags collect which pads it
        // holds, so each lane gets at most one onset per timestamp.
        while (note_idx < notes.Count)
        {
            bool bghit = false;
            bool rhit = false;
            bool yhit = false;
            bool bhit = false;
            bool ghit = false;
            bool ychit = false;
            bool bchit = false;
            bool locymod = false;

            uint u = notes[note_idx].timestamp;
            while (note_idx < notes.Count && u == notes[note_idx].timestamp)
            {
                switch (notes[note_idx].fred)
                {
                    case 0: // Green / Kick
                        bghit = true;
                        break;
                    case 1: // Red / Snare
                        rhit = true;
                        break;
                    case 2: // Yellow / Hat / Box / X
                        yhit = true;
                        break;
                    case 3: // Blue / Ride / Bell
                        bhit = true;
                        break;
                    case 4: // Orange / Crash / Tom1 / Tom2 / LowTom
                        ghit = true;
                        break;
                    case 66: // Yellow Cymbal / X Cymbal
                        ychit = true;
                        break;
                    case 67: // Blue Cymbal / Tom2 Cymbal
                        bchit = true;
                        break;
                    case 68: // LowTom Cymbal
                        locymod = true;
                        break;
                }
                note_idx++;
            }
            
            float t = GetWallClockTime(u, res, timepairs);
            if (bghit)
                m_notes[0].Add(t);
            if (rhit)
                m_notes[1].Add(t);
            if (yhit)
                m_notes[ychit ? 5 : 2].Add(t);
            if (bhit)
                m_notes[bchit ? 6 : 3].Add(t);
            if (ghit)
                m_notes[locymod ? 7 : 4].Add(t);
        }

        // Get song lyrics
        note_idx = 0;
        while (note_idx < song.data.events.Count)
        {
            // The index is advanced inside the test, so the matching phrase_start event is at
            // note_idx - 1.
            if (song.data.events[note_idx++].name == "\"phrase_start\"")
            {
                Phrase p;
                p.start_time = GetWallClockTime(song.data.events[note_idx - 1].timestamp, res, timepairs);
                p.syllables = new List<Syllable>();

                while (note_idx < song.data.events.Count &&
                        song.data.events[note_idx].name != "\"phrase_start\"" &&
                        song.data.events[note_idx].name != "\"phrase_end\"")
                {
                    if (song.data.events[note_idx].name.StartsWith("\"lyric"))
                    {
                        // Remove modifiers from string (*, #, +, ^)
                        string next = song.data.events[note_idx].name.Substring(7, song.data.events[note_idx].name.Length-8).Trim(new char[] { '+', '#', '^', '*' });
                        // Plain hyphens are dropped and '=' becomes a literal hyphen: Hel- gives
                        // Hel, and x= gives x-.
                        string next_no_space = next.Replace("-", "").Replace('=', '-');
                        if (next_no_space.Length > 0)
                        {
                            // A space is added unless the raw syllable ends in '-' or '=', so Hel-
                            // joins the next syllable directly while lo becomes "lo ".
                            if (next.Length == 0 || next[next.Length - 1] == '§' || next[next.Length - 1] == '_' || next[next.Length - 1] != '-' && next[next.Length - 1] != '=')
                                next_no_space += " ";
                        }

                        if (next_no_space.Length > 0)
                        {
                            Syllable s;
                            s.str = next_no_space;
                            s.time = GetWallClockTime(song.data.events[note_idx].timestamp, res, timepairs);
                            p.syllables.Add(s);
                        }
                    }
                    note_idx++;
                }

                // The trailing space of the phrase's last syllable is removed.
                if (p.syllables.Count > 0)
                {
                    var end = p.syllables[p.syllables.Count - 1];
                    end.str = end.str.TrimEnd();
                    p.syllables[p.syllables.Count - 1] = end;
                }

                // The end is the event that stopped the scan, or the last event if the list ran
                // out. A stopping phrase_start is not consumed, so the outer loop opens the next
                // phrase with it.
                p.end_time = GetWallClockTime(song.data.events[Mathf.Min(note_idx, song.data.events.Count - 1)].timestamp, res, timepairs);

                m_phrases.Add(p);
            }
        }

        return true;
    }

    /// <summary>
    /// Instantiates every onset up to lookahead seconds ahead of time, in list order, parenting
    /// each under this object. Type -1 marks barlines as already scored, so they are never judged
    /// as hits or misses.
    /// </summary>
    void Spawn(int type, float time, List<float> onsets, GameObject prefab, ref int idx)
    {
        float t = time + m_lookahead_time;
        while (idx < onsets.Count && onsets[idx] <= t)
        {
            var go = Instantiate(prefab);
            go.transform.position = new Vector3(go.transform.position.x, go.transform.position.y, onsets[idx]);
            go.transform.SetParent(gameObject.transform);

            var item = go.AddComponent<BoardItem>();
            item.m_type = type;
            item.m_time = onsets[idx];
            item.m_scored = type == -1;

            idx++;
        }
    }

    void UpdateSongProgressBar(float frac)
    {
        Vector2 canvas_size = m_canvas.GetComponent<RectTransform>().sizeDelta;

        // Width is frac of the canvas width; height is 1.3% of the canvas height but never below
        // 8.
        Vector2 new_size = new Vector2(canvas_size.x * frac, Mathf.Max(8, canvas_size.y * 0.013f));
        m_song_progress_bar.GetComponent<RectTransform>().sizeDelta = new_size;
        // With frac 0.5 and a canvas 1000 wide, the bar is 500 wide and centered at -250, so it
        // spans from the left edge to the middle and sits against the top.
        m_song_progress_bar.GetComponent<RectTransform>().anchoredPosition = new Vector2(canvas_size.x * (-0.5f+frac*0.5f), (canvas_size.y-new_size.y)*0.5f);
    }

    IEnumerator PlayVideo(VideoPlayer vp, float delay)
    {
        yield return new WaitForSeconds(delay);
        vp.Play();
    }

    /// <summary>
    /// Remembers the active kit so HomePressed can restore it, loads the scene's kit and sets the
    /// flag that Update waits on.
    /// </summary>
    void DelayedStart()
    {
        m_last_used_kit = Elronia2.GetInstance().GetDrumkitName();
        Elronia2.GetInstance().LoadDrumkit("11 - Studio 4pc.a2k");
        m_did_start = true;
    }

    public void HomePressed()
    {
        Elronia2.GetInstance().SetDrumkit(null);
        Elronia2.GetInstance().LoadDrumkit(m_last_used_kit);
        GetComponent<SceneFader>().FadeToScene();
    }

    // Use this for initialization
    void Start()
    {
        DelayedStart();
    }

    // Update is called once per frame
    void Update()
    {
        // Gameplay is held back until start has run, the kit has finished loading and voice
        // loading reports 100; the static flag then lets SceneFader proceed.
        if (!SceneFader.s_ready_to_go)
        {
            if (!m_did_start || Elronia2.GetInstance().IsDrumkitLoading() || Elronia2.GetInstance().GetVoiceLoadingProgress() != 100)
                return;
            SceneFader.s_ready_to_go = true;
        }

        // The rest of this frame still runs after HomePressed starts the fade.
        if (!Elronia2.GetInstance().IsConnected() || Input.GetKeyDown(KeyCode.Escape))
            HomePressed();

        float smoothing = 0.1f;
        // Moving average with factor 0.1: a previous 0.016 s and a 0.026 s frame give 0.017 s.
        m_fps_dt += (Time.deltaTime - m_fps_dt) * smoothing;
        m_text.text = "FPS: " + (1 / m_fps_dt).ToString("0.0");

        // A visible home button means the song menu is showing, so no song logic runs.
        if (m_home_button.gameObject.activeSelf)
            return;

        // Server time drives judging, the end check and progress, while client time drives item
        // and lyric positions.
        float server_song_time = Elronia2.GetInstance().GetSongTimeServer();
        float new_song_time = Elronia2.GetInstance().GetSongTimeClient();
    
        // Maps a hit's pad index (0 to 8) to the lane number stored in BoardItem.m_type.
        int[] note_class = { 1, 2, 4, 0, 5, 6, 6, 7, 7 };

        // If we're yet to start, check server if we're at correct time to start song...
        if (m_waiting_for_song)
        {
            if (server_song_time < 0)
               return;           
            m_waiting_for_song = false;
        }

        // Detect if song ended, and return back to song select...
        if (server_song_time < 0)
        {
            ReturnToSongSelect();
            return;
        }

        // Move board depending on song position
        Vector3 pos = m_board.localPosition;
        // Board z runs from 4 down toward 2 and wraps every 2 units; at t = 3.5 it is 4 - 1.5 =
        // 2.5.
        pos.z = new_song_time * m_speed % 2 * -1 + 4;
        m_board.localPosition = pos;

        List<BoardItem> items = new List<BoardItem>();

        // Update note movement, and remove old notes later than destroy time
        foreach (Transform t in transform)
        {
            var item = t.gameObject.GetComponent<BoardItem>();
            // z is the seconds until the onset times speed, so an item reaches z = 0 at its onset.
            float z = (item.m_time - new_song_time) * m_speed;
            t.position = new Vector3(t.position.x, t.position.y, z);
            if (z < m_destroy_time)
                Destroy(t.gameObject);
            else if (!item.m_scored)
            {
                // Check for notes that have been missed (and remove them)
                if (item.m_time < server_song_time - 0.24f)
                {
                    m_num_misses++;
                    m_combo = 0;
                    item.m_scored = true;
                }
                else if (item.m_time < server_song_time + 0.24f)
                    items.Add(item);
            }
        }

        // Check for recent drum hits, and convert to score if hitting note
        foreach (Elronia2.Hit h in Elronia2.GetInstance().GetHitQueue())
        {
            if (h.speed < Constants.SOFT_HIT_SPEED_THRESHOLD)
                continue;

            int note = note_class[h.idx];

            BoardItem closest = null;
            float closest_time = 1000000.0f;
            foreach (var i in items)
            {
                // A hit in lane 4 may also claim an item in lane 3.
                if (note == i.m_type || (note == 4 && i.m_type == 3))
                {
                    float t = Mathf.Abs(i.m_time - h.timestamp);
                    if (t < closest_time)
                    {
                        closest_time = t;
                        closest = i;
                    }
                }
            }

            if (closest != null)
            {
                // Within 0.06 s scores 10 as perfect and within 0.12 s scores 5 as early or late;
                // for example, a note at 10.00 hit at 10.08 is late. A closest candidate from 0.12
                // to 0.24 s counts as a miss and is consumed.
                if (closest_time < 0.12f)
                {
                    if (closest_time < 0.06f)
                    {
                        m_score += 10;
                        m_num_perfect++;
                    }
                    else
                    { 
                        m_score += 5;
                        if (h.timestamp < closest.m_time)
                            m_num_early++;
                        else
                            m_num_late++;
                    }
                    m_combo++;
                    // Deactivating hides the item now, since Destroy only takes effect at the end
                    // of the frame.
                    closest.gameObject.SetActive(false);
                    Destroy(closest.gameObject);
                }
                else
                {
                    m_num_misses++;
                    m_combo = 0;
                }
                closest.m_scored = true;
                // Removing the item stops a later hit in the same queue from claiming it again.
                items.Remove(closest);
            }
            else
                m_num_mishits++;        
        }

        // Update score / combo
        m_score_text.text = m_score.ToString();
        m_best_combo = Mathf.Max(m_best_combo, m_combo);
        m_combo_text.text = m_combo.ToString();
        if (m_best_combo > 0)
            m_combo_text.text += "\n" + m_best_combo;
        m_score_debug_text.text = "<color=green>Perfect: " + m_num_perfect + "</color>\nToo Late: " + m_num_late + "\nToo Early: " + m_num_early +
            "\n<color=red>Missed: " + m_num_misses + "</color>\nMishit: " + m_num_mishits;

        // Update vocals
        string lyrics_str = "";
        // Each active phrase is rendered with an orange tag that is closed before the first
        // syllable still in the future, so the syllables already sung appear orange.
        for (int i = 0; i < m_phrases.Count; i++)
        {
            if (new_song_time >= m_phrases[i].start_time && new_song_time <= m_phrases[i].end_time)
            {
                lyrics_str += "<color=#ff6600>";
                bool need_white = true;
                foreach (var syl in m_phrases[i].syllables)
                {
                    if (need_white && new_song_time < syl.time)
                    {
                        lyrics_str += "</color>";
                        need_white = false;
                    }
                    lyrics_str += syl.str;
                }
            }
        }
        m_lyrics_text.text = lyrics_str;

        // Spawn barlines
        Spawn(-1, new_song_time, m_barlines, m_barline_prefab, ref m_barline_idx);
        Spawn(-1, new_song_time, m_nonbarlines, m_nonbarline_prefab, ref m_nonbarline_idx);

        // Spawn notes...
        for (int i = 0; i < 8; i++)
            Spawn(i, new_song_time, m_notes[i], m_note_prefab[i], ref m_note_idx[i]);

        // Update song position progress bar
        float frac = server_song_time / Elronia2.GetInstance().GetSongDuration();
        UpdateSongProgressBar(frac);
    }

    /// <summary>
    /// Stops playback if the scene is torn down while a song is running.
    /// </summary>
    void OnDestroy()
    {
        Elronia2.GetInstance().StopSong();
    }
}
