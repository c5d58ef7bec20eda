/*
 * Loads a packed drum-notation lesson and renders it on a UI canvas as two stacked rows
 * ("strips"). While the lesson plays, it grades incoming drum hits against the written notes. Load
 * fills bars, strips and a byte buffer of per-note records, and Play clears the grades and starts
 * the lesson through the Elronia2 singleton. Step is then called repeatedly: it locates the
 * current bar and note from the song clock, scores queued hits, and rebuilds the strip rows,
 * fades, markers and the moving beat digit. Each per-note record's high nibble holds its grade,
 * and Step, the drawing methods and GetHitCounts all read it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Unity.VectorGraphics;
using UnityEngine.Rendering.Universal;

public class Notation : MonoBehaviour
{
    /// <summary>
    /// Every created container is parented to this canvas's transform, so all notation positions
    /// are relative to it.
    /// </summary>
    public Canvas        m_canvas;
    public GameObject    m_quad_prefab;
    public GameObject    m_shape_prefab;
    public GameObject    m_bar_label_prefab;
    public GameObject    m_note_marker_prefab;
    /// <summary>
    /// Indexed by digit - 1; Step picks from it for the count-in and the current-beat indicator.
    /// </summary>
    public Sprite[]      m_digit_sprites = new Sprite[9];
    public Glyph[]       m_glyphs = new Glyph[40];
    /// <summary>
    /// Timing window in seconds. Hits closer than half of it are perfect, closer than all of it
    /// early or late, and notes more than twice it in the past become misses.
    /// </summary>
    public float         m_hit_range = 0.1f;
    /// <summary>
    /// Queued hits with a speed below this value are ignored by ScoreHits.
    /// </summary>
    public float         m_hit_speed_threshold;

    private const int TOP = 0;
    private const int BOT = 1;

    private string     m_song_file_name;
    private float      m_song_offset;
    private float      m_bpm;
    private float      m_time_scale;
    private bool       m_count_in;
    /// <summary>
    /// Time of each beat in seconds when the tempo varies; null means constant tempo, which is then
    /// derived from m_bpm.
    /// </summary>
    private float[]    m_beatstamps;
    /// <summary>
    /// Vertical offset per track index, added when placing note markers in SetStripScore.
    /// </summary>
    private float[]    m_line_offsets;
    private uint       m_tracks_bf;            // set bit = track used
    private Bar[]      m_bars;
    private Strip[]    m_strips;
    /// <summary>
    /// Packed note records reached through Bar.Note.data_offset: a count byte, then that many
    /// 4-byte entries of grade/skew nibbles, track, velocity and a fraction byte.
    /// </summary>
    private byte[]     m_data;
    /// <summary>
    /// Which strip each on-screen row currently shows; -1 means empty. SetStrip compares against
    /// this to skip rebuilding.
    /// </summary>
    private int[]      m_strip_idx = { -1, -1 };
    /// <summary>
    /// Vertical placement of the top and bottom rows in notation units; callers negate it. With 18
    /// units between rows it matches one system height.
    /// </summary>
    private readonly float[]  m_strip_y = { -3.5f, 14.5f };
    private GameObject[]      m_strip_quads = new GameObject[2];
    private GameObject[]      m_strip_shapes = new GameObject[2];
    private GameObject[]      m_strip_fade = new GameObject[2];
    private GameObject[]      m_strip_wipe = new GameObject[2];
    private GameObject  m_bar_labels;
    private GameObject  m_note_markers;
    private GameObject  m_digit;
    private float       m_secs_per_note;
    private bool        m_lesson_playing;
    private bool        m_lesson_started;
    private string	    m_curr_bar_text;
    private float       m_duration;


    public float GetTempo()
    {
        // -1 indicates variable tempo
        if (m_beatstamps != null)
        {
            // Callers get -1 instead of a bpm whenever beat timestamps were loaded, because the
            // tempo then changes over the song.
            return -1.0f;
        }
        return m_bpm;
    }

    public string GetCurrentBarText()
    {
        return m_curr_bar_text;
    }

    public float GetDuration()
    {
        return m_duration;
    }

    public void Hide()
    {
        // Stopping first also clears fades, digit and annotations through Reset before both rows
        // are emptied.
        Stop();
        SetStrip( 0, -1 );
        SetStrip( 1, -1 );
        m_strip_wipe[0].SetActive( false );
        m_strip_wipe[1].SetActive( false );
    }

    public void Show()
    {
        SetStrip( 0, 0 );
        // A one-strip song leaves the bottom row empty, which SetStripWipe then covers entirely.
        SetStrip( 1, m_strips.Length > 1? 1 : -1 );
        SetStripWipe( 0, 0 );
        SetStripWipe( 1, m_strips.Length > 1? 1 : -1 );
    }

    /// <summary>
    /// Reads the binary layout in a fixed order: song name, offset, bpm, time scale, count-in flag,
    /// beatstamps, line offsets, track bitfield, bars with notes, strips with quads and shapes,
    /// then the note-data bytes. Any reordering breaks every later field.
    /// </summary>
    public bool Load( BinaryReader b )
    {
        Hide();

        {
            // The song name is stored as a 32-bit byte count followed by that many UTF-8 bytes.
            var num_bytes = b.ReadInt32();
            var bytes = b.ReadBytes(num_bytes);
            m_song_file_name = Encoding.UTF8.GetString( bytes );
        }
        m_song_offset = b.ReadSingle();
        m_bpm = b.ReadSingle();
        m_time_scale = b.ReadSingle();
        m_count_in = b.ReadInt32() == 1;

        m_beatstamps = null;
        var num_beatstamps = b.ReadInt32();
        if (num_beatstamps > 0)
        {
            m_beatstamps = new float[num_beatstamps];
            for (var k = 0; k < num_beatstamps; k++)
            {
                m_beatstamps[k] = b.ReadSingle();
            }
            m_count_in = false;    // for variable tempo, turn off count_in
        }

        var num_line_offsets = b.ReadInt32();
        m_line_offsets = new float[num_line_offsets];
        for (var k = 0; k < num_line_offsets; k++)
        {
            m_line_offsets[k] = b.ReadSingle();
        }
        // Bit n set means track n has notes; ScoreHits skips tracks whose bit is clear.
        m_tracks_bf = b.ReadUInt32();

        var num_bars = b.ReadInt32();
        m_bars = new Bar[num_bars];
        for (var k = 0; k < num_bars; k++)
        {
            m_bars[k].leading_space = b.ReadSingle();
            m_bars[k].trailing_space = b.ReadSingle();
            var num_notes = b.ReadInt32();
            m_bars[k].notes = new Bar.Note[num_notes];
            for (var k2 = 0; k2 < num_notes; k2++)
            {
                m_bars[k].notes[k2].data_offset = b.ReadInt32();
                m_bars[k].notes[k2].width = b.ReadSingle();
            }
        }

        var num_strips = b.ReadInt32();
        m_strips = new Strip[num_strips];
        for (var k = 0; k < num_strips; k++)
        {
            var num_quads = b.ReadInt32();
            m_strips[k].quads = new Strip.Quad[num_quads];
            for (var k2 = 0; k2 < num_quads; k2++)
            {
                m_strips[k].quads[k2].x0 = b.ReadSingle();
                m_strips[k].quads[k2].y0 = b.ReadSingle();
                m_strips[k].quads[k2].x1 = b.ReadSingle();
                m_strips[k].quads[k2].y1 = b.ReadSingle();
            }

            var num_shapes = b.ReadInt32();
            m_strips[k].shapes = new Strip.Shape[num_shapes];
            for (var k2 = 0; k2 < num_shapes; k2++)
            {
                m_strips[k].shapes[k2].x = b.ReadSingle();
                m_strips[k].shapes[k2].y = b.ReadSingle();
                m_strips[k].shapes[k2].scale = b.ReadSingle();
                m_strips[k].shapes[k2].gi = b.ReadInt32();
            }

            // sbi and ebi are the first and last bar index of the strip; every loop over them
            // treats the range as inclusive.
            m_strips[k].sbi = b.ReadInt32();
            m_strips[k].ebi = b.ReadInt32();
        }

        var num_data = b.ReadInt32();
        // Returns true for every layout the reads complete on; a short stream makes BinaryReader
        // throw instead.
        m_data = b.ReadBytes(num_data);

        return true;
    }

    /// <summary>
    /// Must follow Load, since it reads m_bars[0]. Overrides take effect only when positive, so the
    /// -1 defaults keep the loaded bpm and time scale.
    /// </summary>
    public void Play( float bpm_override = -1.0f, float time_scale_override = -1.0f )
    {
        // clear hit flags
        for (var k = 0; k < m_bars.Length; k++)
        {
            m_bars[k].num_mishits = 0;
            m_bars[k].num_misses = 0;
            foreach (var v in m_bars[k].notes)
            {
                // Each note starts with a count byte followed by 4-byte entries. The grade sits in
                // the high nibble of the entry's first byte.
                var offset = v.data_offset;
                var num = m_data[offset++];
                for (var k2 = 0; k2 < num; k2++)
                {
                    // Masking with 0xf erases the previous grade but keeps the skew index in the
                    // low nibble, so timing data survives a replay.
                    m_data[offset] &= 0xf;     // uint4   type;
                    offset += 4;
                }
            }
        }

        Reset();
        m_lesson_playing = true;
        m_lesson_started = false;

        var bpm = bpm_override > 0.0f? bpm_override : m_bpm;
        var time_scale = time_scale_override > 0.0f? time_scale_override : m_time_scale;
        // For example, 120 bpm gives 0.5 seconds per note slot. The count-in digits in Step use
        // this value even when the tempo is variable.
        m_secs_per_note = 60.0f / bpm;
        // With a bpm override, an empty song name and a zero offset are passed instead of the
        // loaded ones.
        Elronia2.GetInstance().StartLesson( bpm_override > 0.0f? "" : m_song_file_name, bpm_override > 0.0f? 0.0f : m_song_offset, bpm, m_bars[0].notes.Length, m_bars.Length, time_scale, m_count_in );

        if (m_beatstamps == null)
        {
            // Constant tempo: duration is the total note slots times seconds per slot, e.g. 16
            // bars of 4 notes at 0.5 s gives 32 s.
            m_duration = 0.0f;
            foreach (var v in m_bars)
            {
                m_duration += (v.notes.Length * m_secs_per_note);
            }
        }
        else
        {
            m_duration = m_beatstamps[m_beatstamps.Length - 1];
        }
    }

    public void Stop()
    {
        // Reset runs even when nothing is playing, so Stop is usable to clear the display at any
        // time.
        Reset();
        if (m_lesson_playing)
        {
            m_lesson_playing = false;
            Elronia2.GetInstance().StopLesson();
        }
    }

    /// <summary>
    /// Advances the display and scoring for the current song time. It returns true once the lesson
    /// has ended, after which later calls return false straight away.
    /// </summary>
    public bool Step()
    {
        if (m_lesson_playing == false)
        {
            return false;
        }
        var song_time_server = Elronia2.GetInstance().GetSongTimeServer();
        var song_time_client = Elronia2.GetInstance().GetSongTimeClient();

        // don't allow Step() to be called until client receives notification that lesson has started
        if (song_time_client < -999.0f)
        {
            if (m_lesson_started == false)
            {
                return false;
            }
        }
        else
        {
            m_lesson_started = true;
            m_digit.SetActive(true);
        }

        var curr_bar_idx = 0;
        var curr_note_idx = 0;
        var fraction = 0.0f;         // note completion fraction (0 = empty, 1 = finished)
        if (m_beatstamps == null)
        {
            // t counts note slots since song start. For example, time 2.6 s at 0.5 s per slot
            // gives t = 5.2 and fraction 0.2. Four-note bars then leave bar 1, note 1.
            var t = song_time_client / m_secs_per_note;
            fraction = t - Mathf.Floor(t);
            if (song_time_client > 0.0f)
            {
                foreach (var bar in m_bars)
                {
                    var num_notes = bar.notes.Length;
                    if (num_notes > t)
                    {
                        curr_note_idx = (int)t;
                        break;
                    }
                    t -= num_notes;
                    curr_bar_idx++;
                }
            }
        }
        else
        {
            if (song_time_client > 0.0f)
            {
                // Each beatstamp already passed moves one note forward, wrapping into the next bar
                // when the bar's note count is reached. The first unreached stamp gives the
                // fraction between neighbouring beats.
                for (var k = 0; k < m_beatstamps.Length - 1; k++)
                {
                    if (m_beatstamps[k + 1] <= song_time_client)
                    {
                        curr_note_idx++;
                        if (curr_note_idx == m_bars[curr_bar_idx].notes.Length)
                        {
                            curr_bar_idx++;
                            curr_note_idx = 0;
                        }
                    }
                    else
                    {
                        fraction = (song_time_client - m_beatstamps[k]) / (m_beatstamps[k + 1] - m_beatstamps[k]);
                        break;
                    }
                }
            }
        }

        var end = song_time_client < -999.0f || curr_bar_idx >= m_bars.Length;
        if (end)
        {
            m_lesson_playing = false;
            Elronia2.GetInstance().StopLesson();
            m_digit.SetActive(false);
            // At the end, the position is pinned to the last note so the drawing below stays
            // within the arrays.
            curr_bar_idx = m_bars.Length - 1;
            curr_note_idx = m_bars[curr_bar_idx].notes.Length - 1;
        }

        // Passing a time of 10000 at the end pushes every still-ungraded note in the context
        // window past the miss limit.
        ScoreHits(end? 10000.0f : song_time_server, curr_bar_idx);

        // find the active strip (with curr_idx within its bar range; bar slots differ per line)
        var curr_strip_idx = -1;
        for (var k = 0; k < m_strips.Length; k++)
        {
            if (curr_bar_idx >= m_strips[k].sbi && curr_bar_idx <= m_strips[k].ebi)
            {
                curr_strip_idx = k;
                break;
            }
        }

        // compute x position in active strip and index
        var strip_x = 0.0f;
        if (song_time_client > 0.0f)
        {
            // strip_x is the distance from the strip's left edge to the current note: whole bars
            // before it, then the current bar's leading space and preceding note widths.
            for (var k = m_strips[curr_strip_idx].sbi; k < curr_bar_idx; k++)
            {
                strip_x += m_bars[k].leading_space + m_bars[k].trailing_space;
                foreach (var note in m_bars[k].notes)
                {
                    strip_x += note.width;
                }
            }
            strip_x += m_bars[curr_bar_idx].leading_space;
            for (var k = 0; k < curr_note_idx; k++)
            {
                strip_x += m_bars[curr_bar_idx].notes[k].width;
            }
        }
        else
        {
            strip_x = m_bars[m_strips[curr_strip_idx].sbi].leading_space;
        }

        // swap top and bottom strip positions when curr strip changes
	    var top = (curr_strip_idx % 2) == 0;
	    // x is the fraction of the row already passed. Before the midpoint the other row keeps the
	    // previous strip, after it the next strip.
	    var x = strip_x / strip_width;
	    int strip_row0, strip_row1;
	    if (top)
        {
		    strip_row0 = curr_strip_idx;
		    // For example, current strip 2 at x = 0.3 puts rows at (2, 1); at x = 0.7 they become
		    // (2, 3). Strip 0 always pairs with strip 1.
		    strip_row1 = x < 0.5f && !end && curr_strip_idx != 0 ? curr_strip_idx - 1 : curr_strip_idx + 1;
            if (strip_row1 >= m_strips.Length)
            {
                strip_row1 = -1;
            }
	    }
        else
        {
		    // On an odd strip the top row shows the previous strip until halfway, then the next
		    // one. The last strip keeps the previous one.
		    strip_row0 = x < 0.5f || curr_strip_idx == m_strips.Length - 1 ? curr_strip_idx - 1 : curr_strip_idx + 1;
		    strip_row1 = curr_strip_idx;
	    }

        SetStrip( 0, strip_row0 );
        SetStrip( 1, strip_row1 );
        SetStripWipe( 0, strip_row0 );
        SetStripWipe( 1, strip_row1 );

        // At the end, a bar index past the last bar makes the fades cover every bar.
        var fade_bar_idx = end? m_bars.Length : curr_bar_idx;
        SetStripFade( 0, strip_row0, fade_bar_idx );
        SetStripFade( 1, strip_row1, fade_bar_idx );

        // Markers and labels are returned to their pools every frame and redrawn by SetStripScore.
        ClearAnnotations();
        SetStripScore( 0, strip_row0, fade_bar_idx );
        SetStripScore( 1, strip_row1, fade_bar_idx );

        if (end == false)
        {
            // move bar number to top and swap top/bot strip when reaching end of strip
            if (x > 1.0f)
            {
                strip_x -= strip_width;
                top = !top;
            }
            var y = top? m_strip_y[TOP] : m_strip_y[BOT];

            // show count downs during count in
            var digit = Mathf.Clamp(curr_note_idx + 1, 1, 9);
            var r = 0.7f;              
            var g = 0.56f;
            var b = 0.0f;
            if (song_time_client < 0.0f)
            {
                var t = -song_time_client / m_secs_per_note;
                // Counts down during the count-in. For example, 4-note bars, time -1.2 s and 0.5 s
                // per slot give t = 2.4 and digit 4 - 2 = 2, drawn in gray.
                digit = m_bars[0].notes.Length - (int)Mathf.Floor(t);
                g = r = b = 0.5f;
            }

            // fade in and out around transition from n to n+1
            var a = 0.0f;
            // a peaks at 1 on each beat and falls to 0 within 15% of a note either side, growing
            // the digit diameter from 1.6 to 1.7 for a short pulse.
            if (fraction < 0.15f)
            {
                a = 1.0f - (fraction / 0.15f);
            }
            else if (fraction > 0.85f)
            {
                a = (fraction - 0.85f) / 0.15f;
            }
            var diameter = 1.6f + 0.1f * a;
            // The digit is centred on strip_x, 8 units above the row's vertical position.
            SetRect( m_digit, strip_x - diameter, -y + 8.0f - diameter, diameter * 2.0f, diameter * 2.0f );
            m_digit.GetComponent<Image>().color = new Color( r, g, b, 1.0f );
            m_digit.GetComponent<Image>().sprite = m_digit_sprites[digit - 1];

            // Shows "-" during the count-in and a 1-based bar otherwise, e.g. "3 / 16".
            m_curr_bar_text = (song_time_client < 0.0f? "-" : (curr_bar_idx + 1).ToString()) + " / " + m_bars.Length;
        }

        return end;
    }

    /// <summary>
    /// The slots match HitType, and the per-bar mishit and miss counters are summed across all
    /// bars.
    /// </summary>
    public int[] GetHitCounts()
    {
        var hit_counts = new int[6];
        var total_mishits = 0;
        var total_misses = 0;
        var total_notes = 0;
        for (int k = 0; k < m_bars.Length; k++)
        {
            total_mishits += m_bars[k].num_mishits;
            total_misses += m_bars[k].num_misses;
            foreach (var v in m_bars[k].notes)
            {
                var offset = v.data_offset;
                var num = m_data[offset++];
                for (var k2 = 0; k2 < num; k2++)
                {
                    // The high nibble is the grade; hit_counts[1] to hit_counts[4] count misses, early,
                    // late and perfect, hit_counts[0] holds total mishits and hit_counts[5] the number
                    // of written notes.
                    var type = m_data[offset] >> 4;
                    if (type != 0)
                    {
                        hit_counts[type]++;
                    }
                    offset += 4;
                }
                // total_notes counts note entries, not note slots, so a slot holding two tracks
                // adds 2.
                total_notes += num;
            }
        }
        hit_counts[0] = total_mishits;
        hit_counts[5] = total_notes;

        return hit_counts;
    }

    /// <summary>
    /// Half a barline's width, in notation units; fades and wipes shift by it so they line up with
    /// barlines.
    /// </summary>
    private const float barline_half_width = 0.095f;
    /// <summary>
    /// Width of one row in notation units; SetRect maps it to 1728 canvas units.
    /// </summary>
    private const float strip_width = 150.0f;

    private void ClearAnnotations()
    {
        // return bar labels and note markers (their two usages)
        var bl_pool = m_bar_labels.GetComponent<ObjectPool>();
        foreach (Transform t in m_bar_labels.transform)
        {
            bl_pool.Return( t.gameObject );
        }
        var nm_pool = m_note_markers.GetComponent<ObjectPool>();
        foreach (Transform t in m_note_markers.transform)
        {
            nm_pool.Return( t.gameObject );
        }        
    }

    /// <summary>
    /// Hides fades and digit and returns annotations. It leaves the rows and wipes in place.
    /// </summary>
    private void Reset()
    {
        m_strip_fade[0].SetActive(false);
        m_strip_fade[1].SetActive(false);
        m_digit.SetActive(false);
        ClearAnnotations();
    }

    /// <summary>
    /// Rebuilds a row only when its assigned strip changes, returning every pooled quad and shape
    /// before borrowing new ones for the strip.
    /// </summary>
    private void SetStrip( int idx, int strip_idx )
    {
        if (strip_idx != m_strip_idx[idx])
        {
            var q_pool = m_strip_quads[idx].GetComponent<ObjectPool>();
            var s_pool = m_strip_shapes[idx].GetComponent<ObjectPool>();
            foreach (Transform t in m_strip_quads[idx].transform)
            {
                q_pool.Return( t.gameObject );
            }
            foreach (Transform t in m_strip_shapes[idx].transform)
            {
                s_pool.Return( t.gameObject );
            }
            if (strip_idx != -1)
            {
                // Negating the row's y places row 0 at +3.5 and row 1 at -14.5 in notation units.
                AddStrip( strip_idx, -m_strip_y[idx], q_pool, s_pool );
            }
            m_strip_idx[idx] = strip_idx;
        }
    }

    /// <summary>
    /// Covers the bars of this strip already passed, from sbi through min(ebi, bar_idx - 1); it is
    /// hidden while bar_idx has not passed sbi.
    /// </summary>
    private void SetStripFade( int idx, int strip_idx, int bar_idx )
    {
        if (strip_idx == -1)
        {
            return;
        }
        var strip = m_strips[strip_idx];
        var visible = bar_idx > strip.sbi;
        m_strip_fade[idx].SetActive(visible);
        if (visible == false)
        {
            return;
        }

        var width = 0.0f;
        var top_bar_index = Mathf.Min( strip.ebi, bar_idx - 1 );
        for (var k = strip.sbi; k <= top_bar_index; k++)
        {
            width += m_bars[k].leading_space + m_bars[k].trailing_space;
            foreach (var note in m_bars[k].notes)
            {
                width += note.width;
            }
        }
        // When the whole strip is covered, the fade extends half a barline past the final barline;
        // otherwise it stops half a barline before the next one.
        if (strip.ebi == top_bar_index)
        {
            width += barline_half_width;
        }
        else
        {
            width -= barline_half_width;
        }

        // The rect starts half a barline left of the strip. For example, two 30-unit bars give
        // width 59.905, so the rect spans -0.095 to 59.905.
        SetRect( m_strip_fade[idx], -barline_half_width, -m_strip_y[idx] - 9.2f, width - -barline_half_width, 18.0f );
    }

    /// <summary>
    /// Covers the row to the right of the song's last bar. Rows showing any earlier strip get no
    /// wipe, and an empty row (-1) is covered from x = 0.
    /// </summary>
    private void SetStripWipe( int idx, int strip_idx )
    {
        if (strip_idx != -1 && m_strips[strip_idx].ebi != m_bars.Length - 1)
        {
            m_strip_wipe[idx].SetActive(false);
            return;
        }
        var wipe_x = 0.0f;
        if (strip_idx != -1)
        {
            for (var k = m_strips[strip_idx].sbi; k <= m_strips[strip_idx].ebi; k++)
            {
                wipe_x += m_bars[k].leading_space + m_bars[k].trailing_space;
                foreach (var note in m_bars[k].notes)
                {
                    wipe_x += note.width;
                }
            }
            wipe_x += barline_half_width;
        }
        m_strip_wipe[idx].SetActive(true);
        // Width runs from wipe_x to half a barline past the row's right edge.
        SetRect( m_strip_wipe[idx], wipe_x, -m_strip_y[idx] - 9.2f, strip_width - wipe_x + barline_half_width, 18.0f );
    }

    /// <summary>
    /// Draws grade markers for every bar before bar_idx in this strip, plus a "N MISSED" label
    /// centred over each such bar that has misses.
    /// </summary>
    private void SetStripScore( int idx, int strip_idx, int bar_idx )
    {
        if (strip_idx == -1)
        {
            return;
        }
        var strip = m_strips[strip_idx];
        var bar_x = 0.0f;
        for (var k = strip.sbi; k <= strip.ebi; k++)
        {
            var begin_x = bar_x;
            bar_x += m_bars[k].leading_space;
            foreach (var note in m_bars[k].notes)
            {
                if (k < bar_idx)
                {
                    var offset = note.data_offset;
                    var num = m_data[offset++];
                    for (var k2 = 0; k2 < num; k2++)
                    {
                        var type = (byte)(m_data[offset++] >> 4);
                        var track = m_data[offset++];
                        offset++; // velocity
                        // The fourth byte of each entry is read as the marker's position within
                        // the note's width, from 0 to 1.
                        var fraction = m_data[offset++] / 255.0f;
                        if (type != 0)
                        {
                            var note_pop = m_note_markers.GetComponent<ObjectPool>().Borrow();
                            var diameter = 0.8f;
                            // Markers sit at the note's start plus fraction times its width,
                            // raised by the track's line offset.
                            SetRect( note_pop, bar_x + note.width * fraction - diameter, -m_strip_y[idx] - 4.5f + m_line_offsets[track] - diameter, diameter * 2.0f, diameter * 2.0f );
                            var image = note_pop.GetComponent<Image>();
                            if (type == 1)
                            {
                                image.color = new Color( 0.8117647f, 0.09803922f, 0.06666667f );      // miss: red
                            }
                            else if (type >= 2 && type <= 4)
                            {
                                image.color = new Color( 0.41568628f, 0.67058825f, 0.09411765f );     // hit: green
                            }
                        }
                    }
                }
                bar_x += note.width;
            }
            bar_x += m_bars[k].trailing_space;

            if (k < bar_idx && m_bars[k].num_misses > 0)
            {
                var mid_x = (begin_x + bar_x) * 0.5f;
                var bar_label = m_bar_labels.GetComponent<ObjectPool>().Borrow();
                var label_text = bar_label.GetComponent<TMP_Text>();
                var width = 200.0f;
                SetRect( bar_label, mid_x - width, -m_strip_y[idx] + 8.0f - width, width * 2.0f, width * 2.0f );
                // Scales the label font with the screen height, e.g. 20 at a screen scale of 1080.
                label_text.fontSize = 20.0f * Elronia2.GetInstance().GetScreenScale().y / 1080.0f;
                label_text.color = new Color( 160.0f / 255.0f, 160.0f / 255.0f, 159.0f / 255.0f, 1.0f );
                label_text.text = m_bars[k].num_misses.ToString() + " MISSED";
            }
        }
    }

    /// <summary>
    /// Grades notes in the previous, current and next bar against queued hits at the given server
    /// time. Results are written back into the grade nibbles of m_data and the per-bar counters.
    /// </summary>
    private void ScoreHits( float time, int curr_bar_idx )
    {
        // The note's low nibble indexes this table; the result divided by 48 is the fraction of a
        // beat added to the note's time.
        var hit_skew_offsets = new int[12] { 0, 6, 8, 12, 16, 18, 24, 30, 32, 36, 40, 42 };       // was [Q].[D] where Q = quarter beats component [0, 3] and D = tick component [0, H)

        var context_bar_start = Mathf.Max( 0, curr_bar_idx - 1 );
        var context_bar_end = Mathf.Min( m_bars.Length - 1, curr_bar_idx + 1 );

        // compute time of first non-rest note (in context bar range)
        var context_song_start = m_beatstamps == null? 0.0f : -1.0f;
        // Constant tempo: the time of the first note slot in the context window, e.g. 2 bars of 4
        // slots at 0.5 s gives 4.0 s.
        var offset_time_notes = 0.0f;
        if (m_beatstamps == null)
        {
            for (var k = 0; k < context_bar_start; k++)
            {
                offset_time_notes += (m_bars[k].notes.Length * m_secs_per_note);
            }
        }
        else
        {
            // Variable tempo: context_song_start holds a beat index into m_beatstamps rather than
            // a time.
            if (curr_bar_idx == 0)
            {
                context_song_start = 0.0f;
            }
            else
            {
                var curr_bar_idx2 = 0;
                var curr_note_idx2 = 0;
                for (var k = 0; k < m_beatstamps.Length; k++)
                {
                    curr_note_idx2++;
                    if (curr_note_idx2 == m_bars[curr_bar_idx2].notes.Length)
                    {
                        curr_bar_idx2++;
                        curr_note_idx2 = 0;
                        if (curr_bar_idx2 == curr_bar_idx)
                        {
                            // context_song_start becomes the beat index of the first note of the
                            // previous bar (context_bar_start), where the loop below begins.
                            context_song_start = k - m_bars[curr_bar_idx2 - 1].notes.Length + 1;
                            break;
                        }
                    }
                }
            }
        }

        // copy current hit list
        var hit_queue = new List< Hit >();
        {
            Hit hit;
            // Only the local copy is consumed below; each hit is matched at most once per call.
            foreach (var v in Elronia2.GetInstance().GetHitQueue())
            {
                if (v.speed >= m_hit_speed_threshold)
                {
                    hit.time = v.timestamp;
                    hit.ti = Elronia2.GetInstance().GetTrackIndex(v.idx);
                    // null track found for the magic feet - turn that into a real (hi-hat) track as the notation expects values in 0-22.
                    if(hit.ti == 22) {
                        if(v.limb == Elronia2.Limb.LEFT_FOOT || v.limb == Elronia2.Limb.RIGHT_FOOT) {
                            hit.ti = (v.openness == 0 ? 10 : 11);
                        }
                    }
                    hit.openness = v.openness;
                    hit_queue.Add( hit );
                }
            }
        }

        var hittable_notes = new List<HittableNote>();
        // Tracks 0 to 22 are processed independently, each matching its own hits against its own
        // notes.
        for (var track_index = 0; track_index < 23; track_index++)
        {
            if (0 == (m_tracks_bf & (1 << track_index)))
            {
                continue;
            }
            hittable_notes.Clear();
            // t and song_time restart at the window's first slot for each track.
            var t = offset_time_notes;
            var song_time = context_song_start;
            for (var bar_index = context_bar_start; bar_index <= context_bar_end; bar_index++)
            {
                for (var k = 0; k < m_bars[bar_index].notes.Length; k++)
                {
                    var offset = m_bars[bar_index].notes[k].data_offset;      
                    var num = m_data[offset++];
                    for (var k2 = 0; k2 < num; k2++)
                    {
                        var offset1 = offset;
                        var b1 = m_data[offset++];
                        var type = (byte)(b1 >> 4);
                        b1 &= 0xf;
                        var track = m_data[offset++];
                        offset++;     // velocity
                        offset++;     // dummy
                        // Note time is the slot's start plus a skew fraction of the slot length.
                        // For example, skew index 2 gives 8/48, so 0.5 s slots add about 0.083 s.
                        var note_time = (m_beatstamps == null? t : m_beatstamps[(int)song_time]);
                        note_time += (m_beatstamps == null? m_secs_per_note : m_beatstamps[(int)song_time + 1] - m_beatstamps[(int)song_time]) * (hit_skew_offsets[b1] / 48.0f);
                        // Only ungraded entries (grade 0) on this track take part; graded ones are
                        // left alone.
                        if (type == 0 && track == track_index)
                        {
                            if (note_time < time - m_hit_range * 2.0f)
                            {
                                m_bars[bar_index].num_misses++;
                                // A note more than twice the hit range in the past becomes a miss,
                                // with grade 1 written into its high nibble.
                                m_data[offset1] |= (1 << 4);
                            }
                            else if (note_time < time + m_hit_range * 2.0f)
                            {
                                HittableNote hittable_note;
                                hittable_note.time = note_time;
                                hittable_note.si_offset = offset1;
                                hittable_notes.Add( hittable_note );
                            }
                        }
                    }
                    t += m_secs_per_note;
                    song_time++;
                }
            }

            // Each hit takes the nearest hittable note. With a range of 0.1 and a note at 2.00, a
            // hit at 2.03 is perfect, one at 1.93 is early, and one at 2.15 is a miss.
            for (var k = 0; k < hit_queue.Count; k++)
            {
                if (hit_queue[k].ti == track_index)
                {
                    var min_dist = 1000000.0f;
                    var min_k2 = -1;
                    for (var k2 = 0; k2 < hittable_notes.Count; k2++)
                    {
                        var d = Mathf.Abs(hittable_notes[k2].time - hit_queue[k].time);
                        if (d < min_dist)
                        {
                            min_dist = d;
                            min_k2 = k2;
                        }
                    }

		            if (min_k2 != -1)
                    {                        
                        byte result;
                        if (min_dist < m_hit_range)
                        {
                            if (min_dist < m_hit_range * 0.5f)
                            {
                                result = 4;         // perfect: adjust this to make it more or less forgiving
                            }
                            else
                            {
                                result = (byte)(hit_queue[k].time < hittable_notes[min_k2].time ? 2 : 3);    // early : late
                            }
                        }
                        else
                        {
                            result = 1;	   // miss
                            m_bars[curr_bar_idx].num_misses++;
                        }
                        m_data[hittable_notes[min_k2].si_offset] |= (byte)(result << 4);
                        // Removing the matched note stops a second hit from grading the same note.
                        hittable_notes.RemoveAt(min_k2);
                    }
                    else if (time >= 0.0f)
                    {
                        m_bars[curr_bar_idx].num_mishits++;
                    }
                    hit_queue.RemoveAt(k);
                    // The index steps back because the hit at k was just removed.
                    k--;
                }
            }
        }
    }

    /// <summary>
    /// Creates an empty RectTransform object under the canvas. Its anchors and pivot sit at the
    /// lower-left, so SetRect positions measure from that corner.
    /// </summary>
    private GameObject CreateObject( String name )
    {
        var go = new GameObject( name, new Type[] { typeof(RectTransform) });
        go.transform.SetParent( m_canvas.transform, false );
        var rt = go.GetComponent<RectTransform>();
        rt.localRotation = Quaternion.identity;
        rt.localScale = Vector3.one;

        // lower-left corner orgin
        rt.anchorMin = new Vector2(0.0f, 0.0f);
        rt.anchorMax = new Vector2(0.0f, 0.0f);
        rt.pivot = new Vector2(0.0f, 0.0f);

        return go;
    }

    /// <summary>
    /// Converts a rect in notation units to canvas units, then normalizes it by 1920x1080 and
    /// applies the screen scale and offset.
    /// </summary>
    private void SetRect( GameObject go, float rx, float ry, float rw, float rh )
    {
        var offset = Elronia2.GetInstance().GetScreenOffset();
        var scale = Elronia2.GetInstance().GetScreenScale();

        // convert notation units (150 per system x, 18 per system y) to 1080p Overlay Canvas units
        var x = 96.0f + rx * 11.52f;
        var y = 900.0f + ry * 11.52f;
        var width = rw * 11.52f;
        var height = rh * 11.52f;

        var rt = go.GetComponent<RectTransform>();
        rt.anchoredPosition3D = new Vector2( x / 1920.0f, y / 1080.0f ) * scale + offset;
        rt.sizeDelta = new Vector2( width / 1920.0f, height / 1080.0f ) * scale; 
    }

    /// <summary>
    /// Borrows one pooled object per quad and per shape in the strip and places each at the given
    /// row y.
    /// </summary>
    private void AddStrip( int strip_idx, float y, ObjectPool quad_pool, ObjectPool shape_pool )
    {
        var strip = m_strips[strip_idx];
        foreach (var quad in strip.quads)
        {
            var go = quad_pool.Borrow();
            var size = new Vector2(quad.x1 - quad.x0, quad.y1 - quad.y0);
            SetRect( go, quad.x0, y + quad.y0, size.x, size.y );
        }

        foreach (var shape in strip.shapes)
        {
            var go = shape_pool.Borrow();
            // gi indexes m_glyphs, which supplies the sprite, base size and pivot.
            var glyph = m_glyphs[shape.gi];
            go.GetComponent<SVGImage>().sprite = glyph.sprite;       // warning: will cause GC alloc if using same prefab with different sprites
            var rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = glyph.size;
            rt.pivot = glyph.pivot;
            // The glyph's base size times the shape's scale becomes the rect size, replacing the
            // sizeDelta set just above.
            SetRect( go, shape.x, y + shape.y, rt.sizeDelta.x * shape.scale, rt.sizeDelta.y * shape.scale );            
        }
    }

    /// <summary>
    /// Builds eleven containers, six of them with object pools. The fade and wipe rects are a
    /// tinted 1x1 white texture.
    /// </summary>
    void Start()
    {
        m_strip_quads[0] = CreateObject("Strip0 Quads");
        m_strip_quads[1] = CreateObject("Strip1 Quads");
        m_strip_shapes[0]= CreateObject("Strip0 Shapes");
        m_strip_shapes[1]= CreateObject("Strip1 Shapes");
        m_strip_fade[0]  = CreateObject("Strip0 Fade");
        m_strip_fade[1]  = CreateObject("Strip1 Fade");
        m_strip_wipe[0]  = CreateObject("Strip0 Wipe");
        m_strip_wipe[1]  = CreateObject("Strip1 Wipe");
        m_bar_labels     = CreateObject("Bar Labels");
        m_note_markers   = CreateObject("Note Markers");
        m_digit          = CreateObject("Digit");       // count in digits and next note indicator

        m_strip_quads[0].AddComponent<ObjectPool>().m_prefab = m_quad_prefab;
        m_strip_quads[1].AddComponent<ObjectPool>().m_prefab = m_quad_prefab;
        m_strip_shapes[0].AddComponent<ObjectPool>().m_prefab = m_shape_prefab;
        m_strip_shapes[1].AddComponent<ObjectPool>().m_prefab = m_shape_prefab;
        m_bar_labels.AddComponent<ObjectPool>().m_prefab = m_bar_label_prefab;
        m_note_markers.AddComponent<ObjectPool>().m_prefab = m_note_marker_prefab;

        var ri00 = m_strip_fade[0].AddComponent<RawImage>();
        var ri01 = m_strip_fade[1].AddComponent<RawImage>();
        var ri10 = m_strip_wipe[0].AddComponent<RawImage>();
        var ri11 = m_strip_wipe[1].AddComponent<RawImage>();
        m_digit.AddComponent<Image>();
        var tex = new Texture2D(1, 1);
        tex.SetPixel( 0, 0, Color.white );
        tex.Apply();
        ri00.texture = tex;
        ri01.texture = tex;
        ri10.texture = tex;
        ri11.texture = tex;
        ri00.color = new Color( 0.9019608f, 0.9019608f, 0.9019608f, 0.75f );      // gray, alpha 0.75
        ri01.color = new Color( 0.9019608f, 0.9019608f, 0.9019608f, 0.75f );      // gray, alpha 0.75
        ri10.color = new Color( 0.9019608f, 0.9019608f, 0.9019608f, 1.0f );       // gray, opaque
        ri11.color = new Color( 0.9019608f, 0.9019608f, 0.9019608f, 1.0f );       // gray, opaque

        m_strip_fade[0].SetActive(false);
        m_strip_fade[1].SetActive(false);
        m_digit.SetActive(false);
    }
    
    /// <summary>
    /// One bar: note slots with their widths and data offsets, spacing around them, and the miss
    /// and mishit counters that Play clears.
    /// </summary>
    struct Bar
    {
        public struct Note
        {
            public int data_offset;
            public float width;
        }
        public float leading_space;
        public float trailing_space;
        public Note[] notes;
        public int num_misses;
        public int num_mishits;
    }

    // The slots of GetHitCounts: the grades of the notes' high nibbles, then the note count.
    public enum HitType
    {
        MISHIT = 0,
        MISSED,
        EARLY,
        LATE,
        PERFECT,
        NUM_TYPES,
    };

    [Serializable]
    public struct Glyph
    {
        public Sprite sprite;
        public Vector2 size;
        public Vector2 pivot;
    };

    /// <summary>
    /// A drum hit copied from the hit queue: timestamp, resolved track index and openness.
    /// </summary>
    struct Hit
    {
        public float time;
        public int ti;
        public byte openness;
    };

    /// <summary>
    /// A note eligible for matching; si_offset is the byte offset of its grade/skew byte in m_data.
    /// </summary>
    struct HittableNote
    {
        public float time;
        public int si_offset;
    }

    /// <summary>
    /// One row's drawing: rectangles, glyph placements and the inclusive range of bars it covers.
    /// </summary>
    struct Strip
    {
        public struct Quad
        {
            public float x0, y0, x1, y1;
        }
        public struct Shape
        {
            public float x, y, scale;
            public int gi;
        }
        public Quad[] quads;
        public Shape[] shapes;
        public int sbi, ebi;
    }
}
