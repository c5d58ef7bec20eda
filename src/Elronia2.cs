/*
 * Acts as the app's single link to a drum-tracking unit. It turns UI calls into typed TCP messages
 * queued on the Sockets component. It decodes the unit's TCP replies and its UDP hit, marker and
 * keep-alive packets. It keeps a local mirror of the unit's settings, file lists and kit pieces.
 * Awake registers one instance and hands four handlers to Sockets; ConnectionHandler then checks
 * versions and requests a sync, and TcpMessageHandler stores what the unit streams back. Most
 * setters send only while connected and then copy the value into m_settings, which the next sync
 * replaces as a whole. Update clears per-frame hit and gesture state, sends keep-alives and pushes
 * one chunk of any outgoing file.
 */
using UnityEngine;
using UnityEngine.Video;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Debug = UnityEngine.Debug;

/// <summary>
/// Awake fetches Sockets with GetComponent and registers every handler on it, so the component has
/// to sit on the same GameObject; this attribute makes Unity add it when the script is attached.
/// </summary>
[RequireComponent(typeof(Sockets))]
public class Elronia2 : MonoBehaviour
{
  /// <summary>
  /// Set by the first instance to run Awake; any later instance destroys its own GameObject, so
  /// GetInstance returns that first object or null before any Awake has run.
  /// </summary>
  private static Elronia2 s_instance;

  // The app's version number, the one ConnectionHandler compares with the unit's app minimum.
  public const int k_num_version = Constants.APP_VERSION;

  private Sockets               m_sockets;
  /// <summary>
  /// Post-incremented for each keep-alive sent, so the first packet after connecting carries index
  /// 1; a receiver that drops indices at or below its last seen value, which starts at 0, would
  /// drop an index of 0.
  /// </summary>
  private uint                  m_last_sent_keep_alive_packet_idx = 1;
  /// <summary>
  /// The last accepted UDP indices per packet kind; a packet whose index is not greater than the
  /// stored one is ignored as a duplicate or late arrival, and all three are reset to 0 on connect.
  /// </summary>
  private uint                  m_last_recv_hit_drum_packet_idx;
  private uint                  m_last_recv_markers_packet_idx;
  private uint                  m_last_recv_keep_alive_packet_idx;
  /// <summary>
  /// Both keep-alive times are in Time.unscaledTime seconds, so game time scaling or pausing does
  /// not distort the latency estimate or the dead-server timeout.
  /// </summary>
  private float                 m_last_recv_keep_alive_time;
  private float                 m_last_sent_keep_alive_time;
  /// <summary>
  /// One-way delay estimate in seconds, half of a keep-alive round trip; -1 means no sample yet,
  /// and the next sample then replaces it rather than being blended in.
  /// </summary>
  private float                 m_network_latency;
  private SyncState             m_sync_state;
  /// <summary>
  /// These lists are refilled between matching BEGIN and END messages from the unit, and the
  /// getters hand out these same instances, so callers see them change and empty under them.
  /// </summary>
  private List<CacheFileInfo>   m_cache_file_infos = new List<CacheFileInfo>();
  private List<DrumkitInfo>     m_drumkit_infos    = new List<DrumkitInfo>();
  private List<PieceInfo>       m_piece_infos      = new List<PieceInfo>();
  private List<SongInfo>        m_song_infos       = new List<SongInfo>();
  private List<RecordingInfo>   m_recording_infos  = new List<RecordingInfo>();
  private List<MidiMapInfo>     m_midi_map_infos   = new List<MidiMapInfo>();
  private MemorySizesData       m_memory_sizes;
  private StatsData             m_stats;
  /// <summary>
  /// Set only when a CLIENT_STATS message arrives, together with a reset of the four per-limb hit
  /// counters below, so "since connecting" counts from the last stats message.
  /// </summary>
  private float                 m_connection_time;
  private uint                  m_num_lh_since_connecting;
  private uint                  m_num_rh_since_connecting;
  private uint                  m_num_lf_since_connecting;
  private uint                  m_num_rf_since_connecting;
  /// <summary>
  /// Supplied by SetDrumkit; while it is null, kit-building messages are skipped except that
  /// CLIENT_END_DRUMKIT still clears the loading flag.
  /// </summary>
  private BaseDrumkit           m_drumkit;
  private bool                  m_drumkit_loading;
  /// <summary>
  /// Piece id whose hi-hat openness is driven from marker packets; -1 means the kit has none, and
  /// that value suppresses the SetHihatOpenness call.
  /// </summary>
  private int                   m_hihat_id = -1;
  /// <summary>
  /// Per-piece sound and hotspot data keyed by the piece id used in hit packets and EditKit;
  /// cleared at each CLIENT_BEGIN_DRUMKIT and on disconnect.
  /// </summary>
  private Dictionary<int, PieceData> m_id_to_piece_data = new Dictionary<int, PieceData>();
  private string                m_bluetooth_track_name;
  /// <summary>
  /// -1 marks an unknown duration; the song commands reset m_song_duration to -1, and
  /// CLIENT_SONG_STARTED fills in the real value.
  /// </summary>
  private float                 m_bluetooth_track_duration = -1.0f;
  private string                m_song_name;
  private float                 m_song_duration = -1.0f;
  private float                 m_song_time;
  /// <summary>
  /// Stopwatch ticks at the moment the last marker packet was accepted; GetSongTimeClient
  /// extrapolates the song time forward from here.
  /// </summary>
  private long                  m_markers_packet_recv_ticks = Stopwatch.GetTimestamp();
  private int                   m_save_wav_progress;
  /// <summary>
  /// Starts at 100 so that nothing appears to be loading before the unit reports
  /// CLIENT_VOICE_LOADING_PROGRESS.
  /// </summary>
  private int                   m_voice_loading_progress = 100;
  private UpdateMidiMapData     m_midi_map;
  private SyncSettingsData      m_settings;
  private Vector3               m_ls_pos;
  private Vector3               m_ls_dir;
  private Vector3               m_lh_dir;
  private Vector3               m_rs_pos;
  private Vector3               m_rs_dir;
  private Vector3               m_rh_dir;
  /// <summary>
  /// Holds at most 8 hits; Update clears it at the start of every frame.
  /// </summary>
  private Queue<Hit>            m_hit_queue = new Queue<Hit>();
  /// <summary>
  /// Callbacks set by the Set... methods stay until replaced. The playlist, WiFi-forget and RLE
  /// ones are set by the requests that use them. The MIDI-map, delete-piece and installation ones
  /// are cleared after they fire once.
  /// </summary>
  private BeginDrumkitCallback  m_begin_drumkit_callback;
  private StartStopPlaylistCallback m_start_stop_playlist_callback;
  private StartStopMetronomeCallback m_start_stop_metronome_callback;
  private StartStopRecordingCallback m_start_stop_recording_callback;
  private SongStartedCallback   m_song_started_callback;
  private BluetoothTrackChangedCallback m_bluetooth_track_changed_callback;
  private LoadPlaylistCallback  m_load_playlist_callback;
  private LoadMidiMapCallback   m_load_midi_map_callback;
  private ForgetWiFiCallback    m_forget_wifi_callback;
  private DeletePieceResultCallback m_delete_piece_result_callback;
  private InstallationCompleteCallback m_installation_complete_callback;
  private ProcessRleCallback    m_process_rle_callback;
  private UpdateScreenspaceMarkersCallback m_update_screenspace_markers_callback;
  /// <summary>
  /// Download state: the buffer is allocated when the unit announces the file size and is filled
  /// chunk by chunk, and m_file_s2c_pos counts the bytes written so far.
  /// </summary>
  private string                m_file_s2c_path;
  private byte[]                m_file_s2c_data;
  private int                   m_file_s2c_size;
  private int                   m_file_s2c_pos;
  private int                   m_file_s2c_progress;
  /// <summary>
  /// Upload state: m_file_c2s_pos is the next byte to send. Once the unit reports progress, its
  /// values replace the local estimate.
  /// </summary>
  private bool                  m_transferring_file_to_server = false;
  private byte[]                m_file_c2s_data;
  private int                   m_file_c2s_pos;
  private int                   m_file_c2s_progress;
  private bool                  m_file_c2s_have_progress_from_server;
  private bool                  m_transfer_file_already_exists;
  /// <summary>
  /// Letterbox of a 16:9 area inside the screen in pixels, computed by UpdateScreenOffsetAndScale
  /// and used by ApplyCameraOffset.
  /// </summary>
  private Vector2               m_screen_offset;
  private Vector2               m_screen_scale;
  private string                m_active_ssid = "";
  /// <summary>
  /// Three SSID slots filled from CLIENT_WIFI_SSIDS; they stay null until the first such message.
  /// </summary>
  private string[]              m_ssid = new string[3];
  private bool                  m_muted;
  private bool                  m_pairing_mode;
  private Gesture               m_active_gesture;
  /// <summary>
  /// Counts pieces added since the last CLIENT_BEGIN_DRUMKIT and doubles as the next id for a
  /// locally added piece; removals do not lower it, so ids are not reused.
  /// </summary>
  private int                   m_num_kit_pieces;
  private LeaderboardClient     m_leaderboard = new LeaderboardClient(Constants.LEADERBOARD_SERVER_URL);
  /// <summary>
  /// Best known high score per minigame id, used to skip lower scores and to decide whether the
  /// leaderboard still needs the value.
  /// </summary>
  private Dictionary<string, Score> m_scores = new Dictionary<string, Score>();

  /// <summary>
  /// Indexed by a drum type value to get the piece's track index; it has 26 entries, so a type
  /// outside 0 to 25 throws IndexOutOfRangeException when a piece is added.
  /// </summary>
  private static readonly int[] m_track_from_type = new int[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 22, 12, 13, 14, 15, 16, 17, 18, 19, 19, 20, 21, 2, 2, 0, 22 };

  public static Elronia2 GetInstance()
  {
    return s_instance;
  }

  /// <summary>
  /// Lets code that is not a MonoBehaviour run coroutines on this object, which Awake marks
  /// DontDestroyOnLoad so they outlive scene changes.
  /// </summary>
  public Coroutine RunCoroutine(IEnumerator routine)
  {
    return StartCoroutine(routine);
  }

  public void SetDrumkit(BaseDrumkit drumkit)
  {
    m_drumkit = drumkit;
  }

  /// <summary>
  /// Every call site of these callbacks checks for null, so passing null simply turns the
  /// notification off.
  /// </summary>
  public void SetBeginDrumkitCallback(BeginDrumkitCallback callback)
  {
    m_begin_drumkit_callback = callback;
  }

  public void SetStartStopPlaylistCallback(StartStopPlaylistCallback callback)
  {
    m_start_stop_playlist_callback = callback;
  }

  public void SetStartStopMetronomeCallback(StartStopMetronomeCallback callback)
  {
    m_start_stop_metronome_callback = callback;
  }

  public void SetStartStopRecordingCallback(StartStopRecordingCallback callback)
  {
    m_start_stop_recording_callback = callback;
  }

  public void SetSongStartedCallback(SongStartedCallback callback)
  {
    m_song_started_callback = callback;
  }

  public void SetBluetoothTrackChangedCallback(BluetoothTrackChangedCallback callback)
  {
    m_bluetooth_track_changed_callback = callback;
  }

  /// <summary>
  /// Nearly every request method returns early when this is false, so commands issued while
  /// disconnected are dropped, not queued.
  /// </summary>
  public bool IsConnected()
  {
    return m_sockets.IsConnected();
  }

  public string GetServerIp()
  {
    return m_sockets.GetServerIp();
  }

  public int GetFirmwareVersion()
  {
    return m_sockets.GetFirmwareVersion();
  }

  /// <summary>
  /// Compared in ConnectionHandler with this app's version constants to choose between syncing and
  /// reporting APP_INCOMPATIBLE.
  /// </summary>
  public int GetMinRequiredAppVersion()
  {
    return m_sockets.GetMinRequiredAppVersion();
  }

  public int GetMinRequiredAppVersionVR()
  {
    return m_sockets.GetMinRequiredAppVersionVR();
  }

  public SyncState GetSyncState()
  {
    return m_sync_state;
  }

  public bool IsDrumkitLoading()
  {
    return m_drumkit_loading;
  }

  /// <summary>
  /// Returns the live list, which the next BEGIN/END message group clears and refills.
  /// </summary>
  public List<CacheFileInfo> GetCacheFileInfos()
  {
    return m_cache_file_infos;
  }

  public List<DrumkitInfo> GetDrumkitInfos()
  {
    return m_drumkit_infos;
  }

  public List<PieceInfo> GetPieceInfos()
  {
    return m_piece_infos;
  }

  public List<RecordingInfo> GetRecordingInfos()
  {
    return m_recording_infos;
  }

  public List<MidiMapInfo> GetMidiMapInfos()
  {
    return m_midi_map_infos;
  }

  /// <summary>
  /// Returned by reference so callers read the latest struct without a copy; writes through the
  /// reference change the stored values.
  /// </summary>
  public ref MemorySizesData GetMemorySizes()
  {
    return ref m_memory_sizes;
  }

  public ref StatsData GetStats()
  {
    return ref m_stats;
  }

  /// <summary>
  /// Measured from the last CLIENT_STATS message, since m_connection_time is set only there; before
  /// any arrives it is 0, and the result is the time since startup.
  /// </summary>
  public float GetElapsedTimeSinceConnecting()
  {
    return Time.unscaledTime - m_connection_time;
  }

  public uint GetNumLHSinceConnecting()
  {
    return m_num_lh_since_connecting;
  }

  public uint GetNumRHSinceConnecting()
  {
    return m_num_rh_since_connecting;
  }

  public uint GetNumLFSinceConnecting()
  {
    return m_num_lf_since_connecting;
  }

  public uint GetNumRFSinceConnecting()
  {
    return m_num_rf_since_connecting;
  }

  /// <summary>
  /// Callers can edit the map in place through this reference and then call UpdateMidiMap to send
  /// the edited struct to the unit.
  /// </summary>
  public ref UpdateMidiMapData GetMidiMap()
  {
    return ref m_midi_map;
  }

  public string GetBluetoothTrackName()
  {
    return m_bluetooth_track_name;
  }

  public float GetBluetoothTrackDuration()
  {
    return m_bluetooth_track_duration;
  }

  public string GetSongName()
  {
    return m_song_name;
  }

  public float GetSongDuration()
  {
    return m_song_duration;
  }

  /// <summary>
  /// The raw song time carried by the last accepted marker packet, without extrapolation or
  /// offsets.
  /// </summary>
  public float GetSongTimeServer()
  {
    return m_song_time;
  }

  /// <summary>
  /// Adds the time elapsed since that packet, then either the measured one-way latency (when auto
  /// sync offset is on, with -1 clamped to 0) or the manual sync offset in ms, plus the TV offset
  /// in ms. Example: 10.0 s, 0.05 s elapsed, auto on with 0.02 s latency, TV offset 30 → 10.1 s.
  /// </summary>
  public float GetSongTimeClient()
  {
    return m_song_time + (Stopwatch.GetTimestamp() - m_markers_packet_recv_ticks) / (float)Stopwatch.Frequency + (GetAutoSyncOffset() ? Mathf.Max(m_network_latency, 0.0f) : GetSyncOffset() * 1e-3f) + GetTvOffset() * 1e-3f;
  }

  /// <summary>
  /// -1 tells UdpKeepAliveMessageHandler that the next measured delay replaces the estimate, so
  /// stale samples are not averaged into it.
  /// </summary>
  public void ResetNetworkLatency()
  {
    m_network_latency = -1.0f;
  }

  public int GetSaveWavProgress()
  {
    return m_save_wav_progress;
  }

  public int GetVoiceLoadingProgress()
  {
    return m_voice_loading_progress;
  }

  /// <summary>
  /// 0 to 100; it stays at 99 until the last chunk is written, then becomes 100.
  /// </summary>
  public int GetTransferFileFromServerProgress()
  {
    return m_file_s2c_progress;
  }

  public int GetTransferFileToServerProgress()
  {
    return m_file_c2s_progress;
  }

  public bool TransferFileAlreadyExists()
  {
    return m_transfer_file_already_exists;
  }

  public void ClearTransferFileAlreadyExists()
  {
    m_transfer_file_already_exists = false;
  }

  /// <summary>
  /// The queue is cleared each Update, so it holds only hits that arrived since the start of the
  /// current frame, at most 8 of them.
  /// </summary>
  public Queue<Hit> GetHitQueue()
  {
    return m_hit_queue;
  }

  public Vector3 GetLeftStickPos()
  {
    return m_ls_pos;
  }

  public Vector3 GetLeftStickDir()
  {
    return m_ls_dir;
  }

  public Vector3 GetLeftHandDir()
  {
    return m_lh_dir;
  }

  public Vector3 GetRightStickPos()
  {
    return m_rs_pos;
  }

  public Vector3 GetRightStickDir()
  {
    return m_rs_dir;
  }

  public Vector3 GetRightHandDir()
  {
    return m_rh_dir;
  }

  public Vector2 GetScreenOffset()
  {
    return m_screen_offset;
  }

  public Vector2 GetScreenScale()
  {
    return m_screen_scale;
  }

  /// <summary>
  /// Indexes the dictionary directly, so an id with no piece throws KeyNotFoundException;
  /// GetTrackIndex behaves the same.
  /// </summary>
  public PieceData GetPieceData(int id)
  {
    return m_id_to_piece_data[id];
  }

  public int GetTrackIndex(int id)
  {
    return m_id_to_piece_data[id].track_idx;
  }

  public bool IsMuted()
  {
    return m_muted;
  }

  public string GetActiveSsid()
  {
    return m_active_ssid;
  }

  public string[] GetSsids()
  {
    return m_ssid;
  }

  public bool IsPairing()
  {
    return m_pairing_mode;
  }

  /// <summary>
  /// Reports NONE whenever gestures are disabled in settings, even if the unit has sent one this
  /// frame.
  /// </summary>
  public Gesture GetGesture()
  {
    return GetGestures() ? m_active_gesture : Gesture.NONE;
  }

  /// <summary>
  /// Doubles the one-way latency to a round trip and converts it to ms. Example: 0.015 s gives 30;
  /// after ResetNetworkLatency, -1 gives -2000 until a keep-alive reply arrives.
  /// </summary>
  public int GetPingMs()
  {
    return Mathf.RoundToInt(m_network_latency * 2.0f * 1e3f);
  }

  public LeaderboardClient GetLeaderboard()
  {
    return m_leaderboard;
  }

  /// <summary>
  /// The settings getters read the copy from the last sync, plus any local setter changes since;
  /// byte flags count as true when nonzero.
  /// </summary>
  public string GetDrumkitName()
  {
    return m_settings.drumkit_name;
  }

  public string GetMidiMapName()
  {
    return m_settings.midi_map_name;
  }

  public float GetMetronomeTempo()
  {
    return m_settings.tempo;
  }

  public int GetMetronomeBeatsPerBar()
  {
    return m_settings.beats_per_bar;
  }

  public int GetMetronomeSubdivsPerBeat()
  {
    return m_settings.subdivs_per_beat;
  }

  public float GetMetronomeSwing()
  {
    return m_settings.swing;
  }

  public bool GetMetronomeHumanClick()
  {
    return m_settings.human_click != 0;
  }

  public bool GetMetronomeGapBarsEnabled()
  {
    return m_settings.gap_bars_enabled != 0;
  }

  public int GetMetronomeGapBars()
  {
    return m_settings.num_gap_bars;
  }

  public bool GetMetronomeBeatDropoutEnabled()
  {
    return m_settings.beat_dropout_enabled != 0;
  }

  public float GetMetronomeBeatDropout()
  {
    return m_settings.beat_dropout_prob;
  }

  public bool GetMetronomeGradualDropout()
  {
    return m_settings.gradual_dropout != 0;
  }

  public float GetMetronomeBeatDropoutStep()
  {
    return m_settings.dropout_prob_step;
  }

  public bool GetMetronomeTempoChangerEnabled()
  {
    return m_settings.tempo_changer_enabled != 0;
  }

  public float GetMetronomeTempoChangerMinTempo()
  {
    return m_settings.min_tempo;
  }

  public float GetMetronomeTempoChangerMaxTempo()
  {
    return m_settings.max_tempo;
  }

  public float GetMetronomeTempoChangerStep()
  {
    return m_settings.tempo_step;
  }

  public int GetMetronomeTempoChangerRepetitions()
  {
    return m_settings.num_repetitions;
  }

  public int GetMasterVolume()
  {
    return m_settings.master_volume;
  }

  public int GetDrumsVolume()
  {
    return m_settings.drums_volume;
  }

  public int GetSongVolume()
  {
    return m_settings.song_volume;
  }

  public int GetMetronomeVolume()
  {
    return m_settings.metronome_volume;
  }

  public int GetBluetoothVolume()
  {
    return m_settings.bluetooth_volume;
  }

  public int GetUiVolume()
  {
    return m_settings.ui_volume;
  }

  public float GetReverb()
  {
    return m_settings.reverb;
  }

  public bool GetLasers()
  {
    return m_settings.lasers != 0;
  }

  public bool GetLefty()
  {
    return m_settings.lefty != 0;
  }

  public bool GetForceApcon()
  {
    return m_settings.force_apcon != 0;
  }

  public bool GetAutoSyncOffset()
  {
    return m_settings.auto_sync_offset != 0;
  }

  public int GetSyncOffset()
  {
    return m_settings.sync_offset;
  }

  public string GetA2rPrefix()
  {
    return m_settings.a2r_prefix;
  }

  public string GetNickname()
  {
    return m_settings.nickname;
  }

  public float GetSnareHeight()
  {
    return m_settings.snare_height;
  }

  public float GetMinHandSpeedPx()
  {
    return m_settings.min_hand_speed_px;
  }

  public float GetMinFootSpeedPx()
  {
    return m_settings.min_foot_speed_px;
  }

  public float GetHandSpeedScale()
  {
    return m_settings.hand_speed_scale;
  }

  public float GetDominantFootSpeedScale()
  {
    return m_settings.dominant_foot_speed_scale;
  }

  public float GetOtherFootSpeedScale()
  {
    return m_settings.other_foot_speed_scale;
  }

  public bool GetOverrideRimshotThreshold()
  {
    return m_settings.override_rimshot_threshold != 0;
  }

  public float GetRimshotSpeedThreshold()
  {
    return m_settings.rimshot_speed_threshold;
  }

  public float GetMaxHitDistance()
  {
    return m_settings.max_hit_distance;
  }

  public float GetClutchOpenness()
  {
    return m_settings.clutch_openness;
  }

  public float GetMinTimeBetweenHits()
  {
    return m_settings.min_time_between_hits;
  }

  public float GetOverhitSpeedFrac()
  {
    return m_settings.overhit_speed_frac;
  }

  public bool GetShowHotspots()
  {
    return m_settings.show_hotspots != 0;
  }

  public float GetFootSpacing()
  {
    return m_settings.foot_spacing;
  }

  public float GetRoomSize()
  {
    return m_settings.room_size;
  }

  public float GetReverberance()
  {
    return m_settings.reverberance;
  }

  public int GetDspEffect()
  {
    return m_settings.dsp_effect;
  }

  public float GetTimeScaleMean()
  {
    return m_settings.time_scale_mean;
  }

  public float GetTimeScaleVariance()
  {
    return m_settings.time_scale_variance;
  }

  public int GetMultiTriggerEffect()
  {
    return m_settings.multi_trigger_effect;
  }

  public bool GetGestures()
  {
    return m_settings.gestures != 0;
  }

  public bool GetChoking()
  {
    return m_settings.choking != 0;
  }

  public bool GetMp460Fps()
  {
    return m_settings.mp4_60fps != 0;
  }

  public int GetMp4MblurSamples()
  {
    return m_settings.mp4_mblur_samples;
  }

  public bool GetThreeFootMarkers()
  {
    return m_settings.three_foot_markers != 0;
  }

  public bool GetBluetoothAutoconnect()
  {
    return m_settings.bluetooth_autoconnect != 0;
  }

  public string GetCountryCode()
  {
    return m_settings.country_code;
  }

  public int GetTvOffset()
  {
    return m_settings.tv_offset;
  }

  public string GetPlayerId()
  {
    return m_settings.player_id;
  }

  /// <summary>
  /// Unknown minigame ids report 0.
  /// </summary>
  public uint GetMinigameScore(string minigame_id)
  {
    Score score;
    return m_scores.TryGetValue(minigame_id, out score) ? score.highscore : 0;
  }

  /// <summary>
  /// The metronome setters change only the local copy; StartMetronome is what sends these values to
  /// the unit.
  /// </summary>
  public void SetMetronomeTempo(float tempo)
  {
    m_settings.tempo = tempo;
  }

  public void SetMetronomeBeatsPerBar(int bpb)
  {
    m_settings.beats_per_bar = bpb;
  }

  public void SetMetronomeSubdivsPerBeat(int spb)
  {
    m_settings.subdivs_per_beat = spb;
  }

  public void SetMetronomeSwing(float swing)
  {
    m_settings.swing = swing;
  }

  public void SetMetronomeHumanClick(bool human_click)
  {
    m_settings.human_click = human_click ? (byte)1 : (byte)0;
  }

  public void SetMetronomeGapBarsEnabled(bool enable)
  {
    m_settings.gap_bars_enabled = enable ? (byte)1 : (byte)0;
  }

  public void SetMetronomeGapBars(int num_gap_bars)
  {
    m_settings.num_gap_bars = num_gap_bars;
  }

  public void SetMetronomeBeatDropoutEnabled(bool enable)
  {
    m_settings.beat_dropout_enabled = enable ? (byte)1 : (byte)0;
  }

  public void SetMetronomeBeatDropout(float probability)
  {
    m_settings.beat_dropout_prob = probability;
  }

  public void SetMetronomeGradualDropout(bool gradual)
  {
    m_settings.gradual_dropout = gradual ? (byte)1 : (byte)0;
  }

  public void SetMetronomeBeatDropoutStep(float step)
  {
    m_settings.dropout_prob_step = step;
  }

  public void SetMetronomeTempoChangerEnabled(bool enable)
  {
    m_settings.tempo_changer_enabled = enable ? (byte)1 : (byte)0;
  }

  public void SetMetronomeTempoChangerMinTempo(float bpm)
  {
    m_settings.min_tempo = bpm;
  }

  public void SetMetronomeTempoChangerMaxTempo(float bpm)
  {
    m_settings.max_tempo = bpm;
  }

  public void SetMetronomeTempoChangerStep(float delta_bpm)
  {
    m_settings.tempo_step = delta_bpm;
  }

  public void SetMetronomeTempoChangerRepetitions(int num_reps)
  {
    m_settings.num_repetitions = num_reps;
  }

  /// <summary>
  /// Resolves a relative path under Unity's persistent data folder; the cache check and downloads
  /// rely on it for local files.
  /// </summary>
  public string GetPath(string rel_path)
  {
    return Path.Combine(Application.persistentDataPath, rel_path);
  }

  /// <summary>
  /// SYNCING lasts until the unit answers with CLIENT_SYNC_SETTINGS, which sets SYNCED.
  /// </summary>
  public void RequestSync()
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_REQUEST_SYNC);
    m_sync_state = SyncState.SYNCING;
  }

  /// <summary>
  /// The loading flag set here is cleared by CLIENT_END_DRUMKIT. The name is recorded locally at
  /// once, before the unit confirms anything.
  /// </summary>
  public void LoadDrumkit(string name)
  {
    if (!IsConnected())
      return;

    LoadDrumkitData data;
    // Keeps at most 63 characters plus a terminator, so the name fits the 64-character marshalled
    // field; a null name throws here.
    data.name = name.Substring(0, Mathf.Min(name.Length, 63)) + '\0';
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_LOAD_DRUMKIT, buf);
    m_drumkit_loading = true;
    m_settings.drumkit_name = name;
  }

  /// <summary>
  /// Duration goes back to -1 until CLIENT_SONG_STARTED reports the new song's length.
  /// </summary>
  public void PlaySong(string name, float time_scale = 1.0f)
  {
    if (!IsConnected())
      return;

    SongPlayData data;
    data.name = name.Substring(0, Mathf.Min(name.Length, 63)) + '\0';
    data.time_scale = time_scale;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SONG_PLAY, buf);
    m_song_duration = -1.0f;
  }

  public void StopSong()
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_SONG_STOP);
    m_song_duration = -1.0f;
  }

  /// <summary>
  /// The callback stays registered and receives the song list each time CLIENT_END_SONG_INFOS
  /// arrives, until another request replaces it.
  /// </summary>
  public void LoadPlaylist(int idx, LoadPlaylistCallback callback)
  {
    if (!IsConnected())
      return;

    LoadPlaylistData data;
    data.idx = idx;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_LOAD_PLAYLIST, buf);
    m_load_playlist_callback = callback;
  }

  public void ResendPlaylist(LoadPlaylistCallback callback)
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_RESEND_PLAYLIST);
    m_load_playlist_callback = callback;
  }

  public void DeleteFile(string file_name)
  {
    if (!IsConnected())
      return;

    DeleteFileData data;
    data.file_name = file_name.Substring(0, Mathf.Min(file_name.Length, 63)) + '\0';
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_DELETE_FILE, buf);
  }

  public void DeleteDrumkit(string name)
  {
    if (!IsConnected())
      return;

    DeleteDrumkitData data;
    data.name = name.Substring(0, Mathf.Min(name.Length, 63)) + '\0';
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_DELETE_DRUMKIT, buf);
  }

  /// <summary>
  /// force_delete is sent as a 0/1 byte; the callback is one-shot and is cleared after
  /// CLIENT_DELETE_PIECE_RESULT delivers the outcome.
  /// </summary>
  public void DeletePiece(string name, bool force_delete, DeletePieceResultCallback callback)
  {
    if (!IsConnected())
      return;

    DeletePieceData data;
    data.name = name.Substring(0, Mathf.Min(name.Length, 63)) + '\0';
    data.force_delete = force_delete ? (byte)1 : (byte)0;
    data.pad0 = data.pad1 = data.pad2 = 0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_DELETE_PIECE, buf);
    m_delete_piece_result_callback = callback;
  }

  public void UpdatePlaylists()
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_UPDATE_PLAYLISTS);
  }

  /// <summary>
  /// Queues a clear, then one add per song in list order, then a save for the slot idx; an empty
  /// list queues only the clear and the save.
  /// </summary>
  public void SavePlaylist(int idx, List<SongInfo> infos)
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_CLEAR_PLAYLIST);

    foreach (var info in infos)
    {
      AddSongData add_data;
      add_data.name = info.name.Substring(0, Mathf.Min(info.name.Length, 63)) + '\0';
      // Each song's enabled flag goes out as a 0/1 byte with zeroed padding.
      add_data.enabled = info.enabled ? (byte)1 : (byte)0;
      add_data.pad0 = add_data.pad1 = add_data.pad2 = 0;
      var add_data_buf = Sockets.StructToBytes(add_data);
      m_sockets.QueueMessage((byte)MessageType.SERVER_ADD_SONG, add_data_buf);
    }

    SavePlaylistData save_data;
    save_data.idx = idx;
    var save_data_buf = Sockets.StructToBytes(save_data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SAVE_PLAYLIST, save_data_buf);
  }

  /// <summary>
  /// The playlist callback fires as soon as the message is queued, not when the unit confirms that
  /// playback started.
  /// </summary>
  public void StartPlaylist(string starting_song_name)
  {
    if (!IsConnected())
      return;

    StartPlaylistData data;
    data.name = starting_song_name;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_START_PLAYLIST, buf);
    m_song_duration = -1.0f;
    if (m_start_stop_playlist_callback != null)
      m_start_stop_playlist_callback(true);
  }

  public void StopPlaylist()
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_STOP_PLAYLIST);
    m_song_duration = -1.0f;
    if (m_start_stop_playlist_callback != null)
      m_start_stop_playlist_callback(false);
  }

  public void PausePlaylist()
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_PAUSE_PLAYLIST);
  }

  public void ResumePlaylist()
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_RESUME_PLAYLIST);
  }

  /// <summary>
  /// Like the other skip commands, this marks the duration unknown until the next
  /// CLIENT_SONG_STARTED.
  /// </summary>
  public void SkipToSong(string song_name)
  {
    if (!IsConnected())
      return;

    SkipToSongData data;
    data.name = song_name;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SKIP_TO_SONG, buf);
    m_song_duration = -1.0f;
  }

  public void SkipToPrevSong()
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_SKIP_TO_PREV_SONG);
    m_song_duration = -1.0f;
  }

  public void SkipToNextSong()
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_SKIP_TO_NEXT_SONG);
    m_song_duration = -1.0f;
  }

  public void SetSongTimeScale(float time_scale)
  {
    if (!IsConnected())
      return;

    SetSongTimeScaleData data;
    data.time_scale = time_scale;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_SONG_TIME_SCALE, buf);
  }

  /// <summary>
  /// Both flags are sent as 0/1 bytes beside the two float fractions; no range check is made on the
  /// fractions here.
  /// </summary>
  public void SetSongLooping(bool loop, float start_frac, float end_frac, bool restart)
  {
    if (!IsConnected())
      return;

    SetSongLoopingData data;
    data.loop = loop ? (byte)1 : (byte)0;
    data.restart = restart ? (byte)1 : (byte)0;
    data.start_frac = start_frac;
    data.end_frac = end_frac;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_SONG_LOOPING, buf);
  }

  /// <summary>
  /// Copies the local metronome settings field by field into the start message, so the unit
  /// receives whatever the Set... metronome calls left in m_settings.
  /// </summary>
  public void StartMetronome()
  {
    if (!IsConnected())
      return;

    MetronomeStartData data;
    data.tempo = m_settings.tempo;
    data.beats_per_bar = m_settings.beats_per_bar;
    data.subdivs_per_beat = m_settings.subdivs_per_beat;
    data.swing = m_settings.swing;
    data.human_click = m_settings.human_click;
    data.gap_bars_enabled = m_settings.gap_bars_enabled;
    data.beat_dropout_enabled = m_settings.beat_dropout_enabled;
    data.gradual_dropout = m_settings.gradual_dropout;
    data.tempo_changer_enabled = m_settings.tempo_changer_enabled;
    data.num_gap_bars = m_settings.num_gap_bars;
    data.beat_dropout_prob = m_settings.beat_dropout_prob;
    data.dropout_prob_step = m_settings.dropout_prob_step;
    data.min_tempo = m_settings.min_tempo;
    data.max_tempo = m_settings.max_tempo;
    data.tempo_step = m_settings.tempo_step;
    data.num_repetitions = m_settings.num_repetitions;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_METRONOME_START, buf);
    // The callback receives the tempo that was sent, taken from the message struct.
    if (m_start_stop_metronome_callback != null)
      m_start_stop_metronome_callback(true, data.tempo);
  }

  /// <summary>
  /// Sends only tempo and two flags; m_settings and the metronome callback are left untouched.
  /// </summary>
  public void StartMetronomeNoSave(float tempo, bool human_click, bool minigame_countdown)
  {
    if (!IsConnected())
      return;

    MetronomeStartNoSaveData data;
    data.tempo = tempo;
    data.human_click = human_click ? (byte)1 : (byte)0;
    data.minigame_countdown = minigame_countdown ? (byte)1 : (byte)0;
    data.pad0 = data.pad1 = 0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_METRONOME_START_NO_SAVE, buf);
  }

  public void StopMetronome()
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_METRONOME_STOP);
    if (m_start_stop_metronome_callback != null)
      m_start_stop_metronome_callback(false);
  }

  public void StartRecording(string name)
  {
    if (!IsConnected())
      return;

    RecordingStartData data;
    data.name = name.Substring(0, Mathf.Min(name.Length, 63)) + '\0';
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_RECORDING_START, buf);
    // The callback receives the untruncated name even though at most 63 characters were sent.
    if (m_start_stop_recording_callback != null)
      m_start_stop_recording_callback(true, name);
  }

  public void StopRecording()
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_RECORDING_STOP);
    if (m_start_stop_recording_callback != null)
      m_start_stop_recording_callback(false);
  }

  public void StartPlayback(string name)
  {
    if (!IsConnected())
      return;

    PlaybackStartData data;
    data.name = name.Substring(0, Mathf.Min(name.Length, 63)) + '\0';
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_PLAYBACK_START, buf);
  }

  public void StopPlayback()
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_PLAYBACK_STOP);
  }

  public void StartLesson(string song_name, float song_offset, float bpm, int num_beats_per_bar, int num_metronome_bars, float time_scale, bool count_in)
  {
    if (!IsConnected())
      return;

    LessonStartData data;
    data.song_name = song_name.Substring(0, Mathf.Min(song_name.Length, 63)) + '\0';
    data.song_offset = song_offset;
    data.bpm = bpm;
    data.num_beats_per_bar = num_beats_per_bar;
    data.num_metronome_bars = num_metronome_bars;
    data.time_scale = time_scale;
    data.count_in = count_in ? (byte)1 : (byte)0;
    data.pad0 = data.pad1 = data.pad2 = 0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_LESSON_START, buf);
  }

  public void StopLesson()
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_LESSON_STOP);
  }

  /// <summary>
  /// The callback fires once, when the resulting CLIENT_UPDATE_MIDI_MAP arrives, and is then
  /// cleared.
  /// </summary>
  public void LoadMidiMap(string name, LoadMidiMapCallback callback)
  {
    if (!IsConnected())
      return;

    LoadMidiMapData data;
    data.name = name.Substring(0, Mathf.Min(name.Length, 63)) + '\0';
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_LOAD_MIDI_MAP, buf);
    m_load_midi_map_callback = callback;
    m_settings.midi_map_name = name;
  }

  public void SaveMidiMap(string name)
  {
    if (!IsConnected())
      return;

    SaveMidiMapData data;
    data.name = name.Substring(0, Mathf.Min(name.Length, 63)) + '\0';
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SAVE_MIDI_MAP, buf);
    m_settings.midi_map_name = name;
  }

  /// <summary>
  /// Sends the whole m_midi_map struct, typically after callers edited it through GetMidiMap.
  /// </summary>
  public void UpdateMidiMap()
  {
    if (!IsConnected())
      return;

    var buf = Sockets.StructToBytes(m_midi_map);
    m_sockets.QueueMessage((byte)MessageType.SERVER_UPDATE_MIDI_MAP, buf);
  }

  public void PlayUiSoundEffect(UiSoundEffect sfx)
  {
    if (!IsConnected())
      return;

    PlayUiSfxData data;
    data.sfx = sfx;
    data.pad = 0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_PLAY_UI_SFX, buf);
  }

  /// <summary>
  /// Progress starts at 0 and is then updated by CLIENT_SAVE_WAV_PROGRESS messages.
  /// </summary>
  public void SaveWav(string name)
  {
    if (!IsConnected())
      return;

    SaveWavData data;
    data.name = name.Substring(0, Mathf.Min(name.Length, 63)) + '\0';
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SAVE_WAV, buf);
    m_save_wav_progress = 0;
  }

  public void CancelSaveWav()
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_CANCEL_SAVE_WAV);
    m_save_wav_progress = 0;
  }

  public void SetVolume(VolumeType type, byte vol)
  {
    if (!IsConnected())
      return;

    SetVolumeData data;
    data.type = type;
    data.vol = vol;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_VOLUME, buf);

    // Mirrors the sent value into the matching settings field; a type outside the six listed is
    // still sent but is not stored.
    switch (type)
    {
      case VolumeType.MASTER_VOLUME:
        m_settings.master_volume = vol;
        break;
      case VolumeType.DRUMS_VOLUME:
        m_settings.drums_volume = vol;
        break;
      case VolumeType.SONG_VOLUME:
        m_settings.song_volume = vol;
        break;
      case VolumeType.METRONOME_VOLUME:
        m_settings.metronome_volume = vol;
        break;
      case VolumeType.BLUETOOTH_VOLUME:
        m_settings.bluetooth_volume = vol;
        break;
      case VolumeType.UI_VOLUME:
        m_settings.ui_volume = vol;
        break;
    }
  }

  /// <summary>
  /// All seven DSP values go out in one message and are then copied into the local settings.
  /// </summary>
  public void SetDsp(float reverb, float room_size, float reverberance, int dsp_effect, float time_scale_mean, float time_scale_variance, int multi_trigger_effect)
  {
    if (!IsConnected())
      return;

    SetDspData data;
    data.reverb = reverb;
    data.room_size = room_size;
    data.reverberance = reverberance;
    data.dsp_effect = dsp_effect;
    data.time_scale_mean = time_scale_mean;
    data.time_scale_variance = time_scale_variance;
    data.multi_trigger_effect = multi_trigger_effect;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_DSP, buf);

    m_settings.reverb = reverb;
    m_settings.room_size = room_size;
    m_settings.reverberance = reverberance;
    m_settings.dsp_effect = dsp_effect;
    m_settings.time_scale_mean = time_scale_mean;
    m_settings.time_scale_variance = time_scale_variance;
    m_settings.multi_trigger_effect = multi_trigger_effect;
  }

  /// <summary>
  /// Lasers share the LED message, marked with the laser LED type.
  /// </summary>
  public void SetLaser(bool on)
  {
    if (!IsConnected())
      return;

    SetLedData data;
    data.type = LedType.LASER_LED;
    data.on = on ? (byte)1 : (byte)0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_LED, buf);
    m_settings.lasers = data.on;
  }

  /// <summary>
  /// The stored flag controls the x mirroring that TcpMessageHandler applies to incoming kit data
  /// and that EditKit applies to outgoing edits.
  /// </summary>
  public void SetLefty(bool on)
  {
    if (!IsConnected())
      return;

    SetLeftyData data;
    data.on = on ? (byte)1 : (byte)0;
    data.pad = 0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_LEFTY, buf);
    m_settings.lefty = data.on;
  }

  public void SetForceApcon(bool on)
  {
    if (!IsConnected())
      return;

    WiFiSetForceApconData data;
    data.on = on ? (byte)1 : (byte)0;
    data.pad = 0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_WIFI_SET_FORCE_APCON, buf);
    m_settings.force_apcon = data.on;
  }

  /// <summary>
  /// Switches GetSongTimeClient between the measured latency and the manual sync offset.
  /// </summary>
  public void SetAutoSyncOffset(bool on)
  {
    if (!IsConnected())
      return;

    SetAutoSyncOffsetData data;
    data.on = on ? (byte)1 : (byte)0;
    data.pad = 0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_AUTO_SYNC_OFFSET, buf);
    m_settings.auto_sync_offset = data.on;
  }

  public void SetSyncOffset(int sync_offset)
  {
    if (!IsConnected())
      return;

    SetSyncOffsetData data;
    data.sync_offset = sync_offset;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_SYNC_OFFSET, buf);
    m_settings.sync_offset = data.sync_offset;
  }

  /// <summary>
  /// Stores the truncated prefix without its terminator, so the local value matches what was sent.
  /// </summary>
  public void SetA2rPrefix(string prefix)
  {
    if (!IsConnected())
      return;

    SetA2rPrefixData data;
    data.prefix = prefix.Substring(0, Mathf.Min(prefix.Length, 63)) + '\0';
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_A2R_PREFIX, buf);
    m_settings.a2r_prefix = data.prefix.Trim('\0');
  }

  /// <summary>
  /// The nickname field holds 32 characters, so at most 31 are kept before the terminator.
  /// </summary>
  public void SetNickname(string nickname)
  {
    if (!IsConnected())
      return;

    SetNicknameData data;
    data.nickname = nickname.Substring(0, Mathf.Min(nickname.Length, 31)) + '\0';
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_NICKNAME, buf);
    m_settings.nickname = data.nickname.Trim('\0');
  }

  /// <summary>
  /// In XR this value replaces the unit's drumkit height when CLIENT_BEGIN_DRUMKIT places the kit.
  /// </summary>
  public void SetSnareHeight(float height)
  {
    if (!IsConnected())
      return;

    SetSnareHeightData data;
    data.snare_height = height;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_SNARE_HEIGHT, buf);
    m_settings.snare_height = data.snare_height;
  }

  /// <summary>
  /// The tracking parameter setters below share one pattern: send one float or flag, then store the
  /// same value in m_settings.
  /// </summary>
  public void SetMinHandSpeedPx(float speed)
  {
    if (!IsConnected())
      return;

    SetMinHandSpeedPxData data;
    data.min_hand_speed_px = speed;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_MIN_HAND_SPEED_PX, buf);
    m_settings.min_hand_speed_px = data.min_hand_speed_px;
  }

  public void SetMinFootSpeedPx(float speed)
  {
    if (!IsConnected())
      return;

    SetMinFootSpeedPxData data;
    data.min_foot_speed_px = speed;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_MIN_FOOT_SPEED_PX, buf);
    m_settings.min_foot_speed_px = data.min_foot_speed_px;
  }

  public void SetHandSpeedScale(float scale)
  {
    if (!IsConnected())
      return;

    SetHandSpeedScaleData data;
    data.hand_speed_scale = scale;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_HAND_SPEED_SCALE, buf);
    m_settings.hand_speed_scale = data.hand_speed_scale;
  }

  public void SetDominantFootSpeedScale(float scale)
  {
    if (!IsConnected())
      return;

    SetDominantFootSpeedScaleData data;
    data.dominant_foot_speed_scale = scale;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_DOMINANT_FOOT_SPEED_SCALE, buf);
    m_settings.dominant_foot_speed_scale = data.dominant_foot_speed_scale;
  }

  public void SetOtherFootSpeedScale(float scale)
  {
    if (!IsConnected())
      return;

    SetOtherFootSpeedScaleData data;
    data.other_foot_speed_scale = scale;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_OTHER_FOOT_SPEED_SCALE, buf);
    m_settings.other_foot_speed_scale = data.other_foot_speed_scale;
  }

  public void SetOverrideRimshotThreshold(bool override_thres)
  {
    if (!IsConnected())
      return;

    SetOverrideRimshotThresholdData data;
    data.override_rimshot_threshold = override_thres ? (byte)1 : (byte)0;
    data.pad = 0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_OVERRIDE_RIMSHOT_THRESHOLD, buf);
    m_settings.override_rimshot_threshold = data.override_rimshot_threshold;
  }

  public void SetRimshotSpeedThreshold(float threshold)
  {
    if (!IsConnected())
      return;

    SetRimshotSpeedThresholdData data;
    data.rimshot_speed_threshold = threshold;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_RIMSHOT_SPEED_THRESHOLD, buf);
    m_settings.rimshot_speed_threshold = data.rimshot_speed_threshold;
  }

  public void SetMaxHitDistance(float dist)
  {
    if (!IsConnected())
      return;

    SetMaxHitDistanceData data;
    data.max_hit_distance = dist;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_MAX_HIT_DISTANCE, buf);
    m_settings.max_hit_distance = data.max_hit_distance;
  }

  public void SetClutchOpenness(float openness)
  {
    if (!IsConnected())
      return;

    SetClutchOpennessData data;
    data.clutch_openness = openness;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_CLUTCH_OPENNESS, buf);
    m_settings.clutch_openness = data.clutch_openness;
  }

  public void SetMinTimeBetweenHits(float time)
  {
    if (!IsConnected())
      return;

    SetMinTimeBetweenHitsData data;
    data.min_time_between_hits = time;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_MIN_TIME_BETWEEN_HITS, buf);
    m_settings.min_time_between_hits = data.min_time_between_hits;
  }

  public void SetOverhitSpeedFrac(float frac)
  {
    if (!IsConnected())
      return;

    SetOverhitSpeedFracData data;
    data.overhit_speed_frac = frac;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_OVERHIT_SPEED_FRAC, buf);
    m_settings.overhit_speed_frac = data.overhit_speed_frac;
  }

  public void SetShowHotspots(bool show)
  {
    if (!IsConnected())
      return;

    SetShowHotspotsData data;
    data.show_hotspots = show ? (byte)1 : (byte)0;
    data.pad = 0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_SHOW_HOTSPOTS, buf);
    m_settings.show_hotspots = data.show_hotspots;
  }

  /// <summary>
  /// The mute state is kept only in m_muted, not in m_settings, so a sync does not restore it.
  /// </summary>
  public void SetMute(bool on)
  {
    if (!IsConnected())
      return;

    SetMuteData data;
    data.on = on ? (byte)1 : (byte)0;
    data.pad = 0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_MUTE, buf);
    m_muted = on;
  }

  private void KeepAlive()
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_KEEP_ALIVE);
  }

  /// <summary>
  /// Only the request and destination are recorded here; the buffer is allocated when
  /// CLIENT_RECEIVE_FILE_FROM_SERVER reports the size.
  /// </summary>
  public void TransferFileFromServer(string src_file_name, string dst_file_name)
  {
    if (!IsConnected())
      return;

    SendFileToClientData data;
    data.file_name = src_file_name;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SEND_FILE_TO_CLIENT, buf);
    m_file_s2c_path = dst_file_name;
    m_file_s2c_progress = 0;
  }

  /// <summary>
  /// Dropping the buffer makes any chunks still in flight fall through the null check in the chunk
  /// handler.
  /// </summary>
  public void CancelTransferFileFromServer()
  {
    if (!IsConnected())
      return;

    m_file_s2c_data = null;
    m_file_s2c_size = 0;
    m_file_s2c_pos = 0;
    m_file_s2c_progress = 0;
    m_sockets.QueueMessage((byte)MessageType.SERVER_CANCEL_SEND_TO_CLIENT);
  }

  /// <summary>
  /// The header with the total size is queued here, before any chunk, because chunks are queued
  /// only from Update through TransferFile once m_transferring_file_to_server is set.
  /// </summary>
  public void TransferFileToServer(byte[] src_data, string dst_file_name, bool force_overwrite)
  {
    if (!IsConnected())
      return;

    m_file_c2s_data = src_data;
    m_file_c2s_pos = 0;
    m_file_c2s_progress = 0;
    m_transferring_file_to_server = true;

    ReceiveFileFromClientData data;
    data.file_name = dst_file_name;
    data.file_size = m_file_c2s_data.Length;
    data.force_overwrite = force_overwrite ? (byte)1 : (byte)0;
    data.pad0 = data.pad1 = data.pad2 = 0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_RECEIVE_FILE_FROM_CLIENT, buf);
  }

  /// <summary>
  /// Reads the whole file into memory first; a missing file makes File.ReadAllBytes throw.
  /// </summary>
  public void TransferFileToServer(string src_file_name, string dst_file_name, bool force_overwrite)
  {
    if (!IsConnected())
      return;

    var file_data = File.ReadAllBytes(src_file_name);
    TransferFileToServer(file_data, dst_file_name, force_overwrite);
  }

  /// <summary>
  /// Does nothing unless an upload is in progress, so it is safe to call after a transfer has
  /// finished.
  /// </summary>
  public void CancelTransferFileToServer()
  {
    if (!IsConnected() || !m_transferring_file_to_server)
      return;

    m_transferring_file_to_server = false;
    m_file_c2s_data = null;
    m_file_c2s_pos = 0;
    m_file_c2s_progress = 0;
    m_sockets.QueueMessage((byte)MessageType.SERVER_CANCEL_RECEIVE_FROM_CLIENT);
  }

  /// <summary>
  /// SSID and password are each cut to 63 characters to fit their 64-character fields.
  /// </summary>
  public void AddAndJoinWiFi(string ssid, string password)
  {
    if (!IsConnected())
      return;

    WiFiAddAndJoinData data;
    data.ssid = ssid.Substring(0, Mathf.Min(ssid.Length, 63)) + '\0';
    data.password = password.Substring(0, Mathf.Min(password.Length, 63)) + '\0';
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_WIFI_ADD_AND_JOIN, buf);
  }

  public void JoinWiFi(string ssid)
  {
    if (!IsConnected())
      return;

    WiFiJoinData data;
    data.ssid = ssid.Substring(0, Mathf.Min(ssid.Length, 63)) + '\0';
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_WIFI_JOIN, buf);
  }

  /// <summary>
  /// The callback stays set and runs on every CLIENT_WIFI_SSIDS until replaced or cleared on
  /// disconnect.
  /// </summary>
  public void ForgetWiFi(string ssid, ForgetWiFiCallback callback)
  {
    if (!IsConnected())
      return;

    WiFiForgetData data;
    data.ssid = ssid.Substring(0, Mathf.Min(ssid.Length, 63)) + '\0';
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_WIFI_FORGET, buf);
    m_forget_wifi_callback = callback;
  }

  public void StartPairing()
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_START_PAIRING);
    // Pairing mode also keeps UpdateKeepAlive from timing out the unit; CLIENT_PAIRING_COMPLETED
    // turns it off again.
    m_pairing_mode = true;
  }

  public void StopPairing()
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_STOP_PAIRING);
    m_pairing_mode = false;
  }

  /// <summary>
  /// Incoming RLE chunks and screen-space markers are passed to these callbacks until
  /// StopRleStreaming or a disconnect clears them.
  /// </summary>
  public void StartRleStreaming(ProcessRleCallback callback, UpdateScreenspaceMarkersCallback markers_callback)
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_START_RLE_STREAMING);
    m_process_rle_callback = callback;
    m_update_screenspace_markers_callback = markers_callback;
  }

  public void StopRleStreaming()
  {
    if (!IsConnected())
      return;

    m_sockets.QueueMessage((byte)MessageType.SERVER_STOP_RLE_STREAMING);
    m_process_rle_callback = null;
    m_update_screenspace_markers_callback = null;
  }

  /// <summary>
  /// Sent only; nothing local records this setting.
  /// </summary>
  public void SetCheckHandDistance(bool on)
  {
    if (!IsConnected())
      return;

    SetCheckHandDistanceData data;
    data.on = on ? (byte)1 : (byte)0;
    data.pad = 0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_CHECK_HAND_DISTANCE, buf);
  }

  public void SetFootSpacing(float spacing)
  {
    if (!IsConnected())
      return;

    SetFootSpacingData data;
    data.foot_spacing = spacing;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_FOOT_SPACING, buf);
    m_settings.foot_spacing = data.foot_spacing;
  }

  public void SetGestures(bool on)
  {
    if (!IsConnected())
      return;

    SetGesturesData data;
    data.on = on ? (byte)1 : (byte)0;
    data.pad = 0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_GESTURES, buf);
    m_settings.gestures = data.on;
  }

  public void SetChoking(bool on)
  {
    if (!IsConnected())
      return;

    SetChokingData data;
    data.on = on ? (byte)1 : (byte)0;
    data.pad = 0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_CHOKING, buf);
    m_settings.choking = data.on;
  }

  public void SetMp460Fps(bool on)
  {
    if (!IsConnected())
      return;

    SetMp460FpsData data;
    data.on = on ? (byte)1 : (byte)0;
    data.pad = 0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_MP4_60FPS, buf);
    m_settings.mp4_60fps = data.on;
  }

  /// <summary>
  /// The cast keeps only the low byte in C#'s default unchecked context, so 300 is sent and stored
  /// as 44.
  /// </summary>
  public void SetMp4MblurSamples(int num_samples)
  {
    if (!IsConnected())
      return;

    SetMp4MblurSamplesData data;
    data.num_samples = (byte)num_samples;
    data.pad = 0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_MP4_MBLUR_SAMPLES, buf);
    m_settings.mp4_mblur_samples = data.num_samples;
  }

  public void SetThreeFootMarkers(bool on)
  {
    if (!IsConnected())
      return;

    SetThreeFootMarkersData data;
    data.on = on ? (byte)1 : (byte)0;
    data.pad = 0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_THREE_FOOT_MARKERS, buf);
    m_settings.three_foot_markers = data.on;
  }

  public void SetBluetoothAutoconnect(bool on)
  {
    if (!IsConnected())
      return;

    SetBluetoothAutoconnectData data;
    data.on = on ? (byte)1 : (byte)0;
    data.pad = 0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_BLUETOOTH_AUTOCONNECT, buf);
    m_settings.bluetooth_autoconnect = data.on;
  }

  /// <summary>
  /// The country field holds 4 characters, so at most 3 are kept before the terminator.
  /// </summary>
  public void SetCountryCode(string code)
  {
    if (!IsConnected())
      return;

    SetCountryCodeData data;
    data.code = code.Substring(0, Mathf.Min(code.Length, 3)) + '\0';
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_COUNTRY_CODE, buf);
    m_settings.country_code = data.code.Trim('\0');
  }

  /// <summary>
  /// Offset in ms that GetSongTimeClient adds to the song time.
  /// </summary>
  public void SetTvOffset(int tv_offset)
  {
    if (!IsConnected())
      return;

    SetTvOffsetData data;
    data.tv_offset = tv_offset;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_SET_TV_OFFSET, buf);
    m_settings.tv_offset = data.tv_offset;
  }

  public void LoadSfx(string file_name)
  {
    if (!IsConnected())
      return;

    LoadSfxData data;
    data.file_name = file_name.Substring(0, Mathf.Min(file_name.Length, 63)) + '\0';
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_LOAD_SFX, buf);
  }

  public void PlaySfx(string file_name, float vol)
  {
    if (!IsConnected())
      return;

    PlaySfxData data;
    data.file_name = file_name.Substring(0, Mathf.Min(file_name.Length, 63)) + '\0';
    data.vol = vol;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_PLAY_SFX, buf);
  }

  public void UnloadSfx(string file_name)
  {
    if (!IsConnected())
      return;

    UnloadSfxData data;
    data.file_name = file_name.Substring(0, Mathf.Min(file_name.Length, 63)) + '\0';
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_UNLOAD_SFX, buf);
  }

  /// <summary>
  /// Stores a minigame high score, optionally submits it to the leaderboard service, and tells the
  /// unit. When syncing is true the score came from the unit, so it is sent back only if submission
  /// changed its webserver flag.
  /// </summary>
  public async System.Threading.Tasks.Task RegisterMinigameScore(string minigame_id, uint highscore, bool webserver_updated = false, bool syncing = false)
  {
    if (!IsConnected())
      return;

    Score score;
    if (m_scores.TryGetValue(minigame_id, out score))
    {
      // Equal or lower scores return before anything is sent or stored.
      if (score.highscore >= highscore)
        return;
    }
    else
      score = new Score();

    score.highscore = highscore;
    score.webserver_updated = webserver_updated;

    // The await suspends here, so m_scores receives the new value only after submission returns,
    // and a second call in the meantime still compares against the old score.
    if (!webserver_updated)
    {
      var submitted = await m_leaderboard.SubmitScore(GetPlayerId(), minigame_id, score.highscore);
      score.webserver_updated = submitted;
    }

    // Example: during sync the unit reports 500 not yet on the leaderboard; a successful submit
    // flips the flag, so the unit is told; a failed one leaves it equal and nothing is sent.
    if (!syncing || webserver_updated != score.webserver_updated)
    {
      SaveMinigameScoreData data;
      data.minigame_id = minigame_id.Substring(0, Mathf.Min(minigame_id.Length, 31)) + '\0';
      data.highscore = score.highscore;
      data.webserver_updated = score.webserver_updated ? (byte)1 : (byte)0;
      data.pad0 = data.pad1 = data.pad2 = 0;
      var buf = Sockets.StructToBytes(data);
      m_sockets.QueueMessage((byte)MessageType.SERVER_SAVE_MINIGAME_SCORE, buf);
    }

    m_scores[minigame_id] = score;
  }

  /// <summary>
  /// These wrappers fill only the command, index or type, and the parameter or file name; positions
  /// default to zero.
  /// </summary>
  public int EditKit_SetHandVolume(int idx_or_type, float vol)
  {
    return EditKit(EditKitCommand.COMMAND_SET_HAND_VOLUME, idx_or_type, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, vol);
  }

  public int EditKit_SetFootVolume(int idx_or_type, float vol)
  {
    return EditKit(EditKitCommand.COMMAND_SET_FOOT_VOLUME, idx_or_type, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, vol);
  }

  public int EditKit_SetHandPan(int idx_or_type, float pan)
  {
    return EditKit(EditKitCommand.COMMAND_SET_HAND_PAN, idx_or_type, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, pan);
  }

  public int EditKit_SetFootPan(int idx_or_type, float pan)
  {
    return EditKit(EditKitCommand.COMMAND_SET_FOOT_PAN, idx_or_type, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, pan);
  }

  public int EditKit_SetHandTimeScale(int idx_or_type, float time_scale)
  {
    return EditKit(EditKitCommand.COMMAND_SET_HAND_TIME_SCALE, idx_or_type, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, time_scale);
  }

  public int EditKit_SetFootTimeScale(int idx_or_type, float time_scale)
  {
    return EditKit(EditKitCommand.COMMAND_SET_FOOT_TIME_SCALE, idx_or_type, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, time_scale);
  }

  public int EditKit_SetA2p(int idx_or_type, string file_name)
  {
    return EditKit(EditKitCommand.COMMAND_SET_A2P, idx_or_type, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, 0.0f, file_name);
  }

  /// <summary>
  /// Passes -1 as the index because saving a kit refers to no single piece.
  /// </summary>
  public int EditKit_SaveA2k(string file_name, string a2s_name)
  {
    return EditKit(EditKitCommand.COMMAND_SAVE_A2K, -1, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, 0.0f, file_name, a2s_name);
  }

  /// <summary>
  /// Applies a kit edit to the local drumkit and piece table, then sends it to the unit. Callers
  /// must supply a BaseDrumkit that is a Drumkit for add, remove and move commands, since a failed
  /// cast gives null. Returns 0 when disconnected or on save, -1 for a preset name, otherwise
  /// m_num_kit_pieces - 1.
  /// </summary>
  public int EditKit(EditKitCommand cmd, int idx_or_type, Vector3 hand_pos = new Vector3(), Vector3 hand_rot = new Vector3(), Vector3 foot_pos = new Vector3(), Vector3 foot_rot = new Vector3(), Vector3 hotspot = new Vector3(), float param = 0.0f, string file_name = null, string a2s_name = null)
  {
    if (!IsConnected())
      return 0;

    EditKitData data;

    if (cmd == EditKitCommand.COMMAND_ADD)
    {
      var drumkit = m_drumkit as Drumkit;
      var type = (DrumType)(short)idx_or_type;
      // The new piece takes the current count as its id, so after the increment below the method
      // returns that same id.
      var id = m_num_kit_pieces;

      // Hi-hats and custom hand-and-foot pieces get both a drum and a pedal; type value 0, KICK2
      // and custom foot get a pedal only; everything else is a hand drum.
      if (type == DrumType.HIHATS || type == DrumType.CUSTOM_HAND_AND_FOOT)
      {
        drumkit.AddHandAndFootDrum(id, type, hand_pos, Quaternion.Euler(hand_rot), foot_pos, Quaternion.Euler(foot_rot));
        // Only the first hi-hat added while none is registered becomes the one whose openness
        // markers drive.
        if (m_hihat_id == -1 && type == DrumType.HIHATS)
          m_hihat_id = id;
      }
      else if ((short)type == 0 || type == DrumType.KICK2 || type == DrumType.CUSTOM_FOOT)
        drumkit.AddFootDrum(id, type, foot_pos, Quaternion.Euler(foot_rot));
      else
        drumkit.AddHandDrum(id, type, hand_pos, Quaternion.Euler(hand_rot));

      // Local additions start with volumes of 0.5, centred pan and unit time scale; later EditKit
      // calls change these one by one.
      PieceData piece_data;
      piece_data.hotspot = hotspot;
      piece_data.hand_volume = 0.5f;
      piece_data.foot_volume = 0.5f;
      piece_data.hand_pan = 0.0f;
      piece_data.foot_pan = 0.0f;
      piece_data.hand_time_scale = 1.0f;
      piece_data.foot_time_scale = 1.0f;
      piece_data.a2p_name = file_name;
      // The drum type indexes the track table directly, so a type outside its 26 entries throws
      // here.
      piece_data.track_idx = m_track_from_type[(short)type];
      m_id_to_piece_data[id] = piece_data;
      m_num_kit_pieces++;
    }
    else if (cmd == EditKitCommand.COMMAND_REMOVE)
    {
      // Removing the registered hi-hat unregisters it, so marker packets stop setting its
      // openness.
      var drumkit = m_drumkit as Drumkit;
      if (m_hihat_id == idx_or_type)
        m_hihat_id = -1;
      drumkit.RemoveDrum(idx_or_type);
      m_id_to_piece_data.Remove(idx_or_type);
    }
    else if (cmd == EditKitCommand.COMMAND_MOVE_HAND)
    {
      (m_drumkit as Drumkit).MoveDrum(idx_or_type, hand_pos, Quaternion.Euler(hand_rot));
      // PieceData is a struct, so it is copied out, changed and written back; changing only the
      // copy would leave the dictionary unchanged.
      var piece_data = m_id_to_piece_data[idx_or_type];
      piece_data.hotspot = hotspot;
      m_id_to_piece_data[idx_or_type] = piece_data;
    }
    else if (cmd == EditKitCommand.COMMAND_MOVE_FOOT)
    {
      (m_drumkit as Drumkit).MovePedal(idx_or_type, foot_pos, Quaternion.Euler(foot_rot));
    }
    else if (cmd == EditKitCommand.COMMAND_MOVE_HAND_AND_FOOT)
    {
      // Moves both the pedal and the drum of the same piece, then stores the new hotspot.
      var drumkit = m_drumkit as Drumkit;
      drumkit.MovePedal(idx_or_type, foot_pos, Quaternion.Euler(foot_rot));
      drumkit.MoveDrum(idx_or_type, hand_pos, Quaternion.Euler(hand_rot));
      var piece_data = m_id_to_piece_data[idx_or_type];
      piece_data.hotspot = hotspot;
      m_id_to_piece_data[idx_or_type] = piece_data;
    }
    else if (cmd == EditKitCommand.COMMAND_SET_HAND_VOLUME)
    {
      var piece_data = m_id_to_piece_data[idx_or_type];
      piece_data.hand_volume = param;
      m_id_to_piece_data[idx_or_type] = piece_data;
    }
    else if (cmd == EditKitCommand.COMMAND_SET_FOOT_VOLUME)
    {
      var piece_data = m_id_to_piece_data[idx_or_type];
      piece_data.foot_volume = param;
      m_id_to_piece_data[idx_or_type] = piece_data;
    }
    else if (cmd == EditKitCommand.COMMAND_SET_HAND_PAN)
    {
      var piece_data = m_id_to_piece_data[idx_or_type];
      piece_data.hand_pan = param;
      m_id_to_piece_data[idx_or_type] = piece_data;
    }
    else if (cmd == EditKitCommand.COMMAND_SET_FOOT_PAN)
    {
      var piece_data = m_id_to_piece_data[idx_or_type];
      piece_data.foot_pan = param;
      m_id_to_piece_data[idx_or_type] = piece_data;
    }
    else if (cmd == EditKitCommand.COMMAND_SET_HAND_TIME_SCALE)
    {
      var piece_data = m_id_to_piece_data[idx_or_type];
      piece_data.hand_time_scale = param;
      m_id_to_piece_data[idx_or_type] = piece_data;
    }
    else if (cmd == EditKitCommand.COMMAND_SET_FOOT_TIME_SCALE)
    {
      var piece_data = m_id_to_piece_data[idx_or_type];
      piece_data.foot_time_scale = param;
      m_id_to_piece_data[idx_or_type] = piece_data;
    }
    else if (cmd == EditKitCommand.COMMAND_SET_A2P)
    {
      var piece_data = m_id_to_piece_data[idx_or_type];
      piece_data.a2p_name = file_name;
      m_id_to_piece_data[idx_or_type] = piece_data;
    }
    else if (cmd == EditKitCommand.COMMAND_SAVE_A2K)
    {
      // Updates the local kit list to match the save, without waiting for the unit to resend its
      // list.
      bool found_existing_a2k = false;

      for (int idx = 0; idx < m_drumkit_infos.Count; ++idx)
      {
        var info = m_drumkit_infos[idx];
        if (info.name == file_name)
        {
          // Preset kits cannot be overwritten: -1 is returned before anything is sent.
          if (info.is_preset)
            return -1;

          info.a2s_name = a2s_name;
          // The file size is unknown until the unit resends the list, so -1 is stored.
          info.file_size = -1;
          m_drumkit_infos[idx] = info;

          found_existing_a2k = true;

          break;
        }
      }

      if (!found_existing_a2k)
      {
        DrumkitInfo new_info;
        new_info.name = file_name;
        new_info.a2s_name = a2s_name;
        new_info.file_size = -1;
        new_info.is_preset = false;
        m_drumkit_infos.Add(new_info);
      }
    }

    // In lefty mode the values sent to the unit are mirrored across x; the local drumkit was
    // already updated with the unmirrored ones.
    if (GetLefty())
    {
      hand_pos.x = -hand_pos.x;
      foot_pos.x = -foot_pos.x;
      hotspot.x = -hotspot.x;
      Quaternion hand_rot_quat = Quaternion.Euler(hand_rot.x, hand_rot.y, hand_rot.z);
      // Negating a quaternion's x and w mirrors the rotation across the x axis; the result goes
      // back to Euler angles for the message.
      hand_rot_quat = new Quaternion(-hand_rot_quat.x, hand_rot_quat.y, hand_rot_quat.z, -hand_rot_quat.w);
      hand_rot = hand_rot_quat.eulerAngles;
      Quaternion foot_rot_quat = Quaternion.Euler(foot_rot.x, foot_rot.y, foot_rot.z);
      foot_rot_quat = new Quaternion(-foot_rot_quat.x, foot_rot_quat.y, foot_rot_quat.z, -foot_rot_quat.w);
      foot_rot = foot_rot_quat.eulerAngles;
    }

    data.cmd = cmd;
    data.idx_or_type = idx_or_type;
    data.hand_pos_x = hand_pos.x;
    data.hand_pos_y = hand_pos.y;
    data.hand_pos_z = hand_pos.z;
    data.hand_rot_x = hand_rot.x;
    data.hand_rot_y = hand_rot.y;
    data.hand_rot_z = hand_rot.z;
    data.foot_pos_x = foot_pos.x;
    data.foot_pos_y = foot_pos.y;
    data.foot_pos_z = foot_pos.z;
    data.foot_rot_x = foot_rot.x;
    data.foot_rot_y = foot_rot.y;
    data.foot_rot_z = foot_rot.z;
    data.hotspot_x = hotspot.x;
    data.hotspot_y = hotspot.y;
    data.hotspot_z = hotspot.z;
    data.param = param;
    // A null file name is sent as an empty string; otherwise it is cut to 63 characters plus a
    // terminator.
    data.file_name = (file_name == null ? string.Empty : file_name.Substring(0, Mathf.Min(file_name.Length, 63))) + '\0';
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_EDIT_KIT, buf);
    // Any edit other than a save marks the kit as unsaved, so GetDrumkitName shows this
    // placeholder until the next save or sync.
    m_settings.drumkit_name = (cmd == EditKitCommand.COMMAND_SAVE_A2K ? file_name : "<unsaved>");
    return cmd == EditKitCommand.COMMAND_SAVE_A2K ? 0 : m_num_kit_pieces - 1;
  }

  /// <summary>
  /// The callback fires once, when the unit's next CLIENT_MEMORY_SIZES message reports which
  /// categories it refreshed.
  /// </summary>
  public void InstallationComplete(InstallationCompleteCallback callback, bool drumkits_touched, bool pieces_touched, bool songs_touched, bool midi_maps_touched, bool update_firmware)
  {
    if (!IsConnected())
      return;

    InstallationCompleteData data;
    data.drumkits_touched = drumkits_touched ? (byte)1 : (byte)0;
    data.pieces_touched = pieces_touched ? (byte)1 : (byte)0;
    data.songs_touched = songs_touched ? (byte)1 : (byte)0;
    data.midi_maps_touched = midi_maps_touched ? (byte)1 : (byte)0;
    data.update_firmware = update_firmware ? (byte)1 : (byte)0;
    data.pad = 0;
    var buf = Sockets.StructToBytes(data);
    m_sockets.QueueMessage((byte)MessageType.SERVER_INSTALLATION_COMPLETE, buf);
    m_installation_complete_callback = callback;
  }

  /// <summary>
  /// Creates a MovieRecorder on first use. Live UDP traffic is routed only to the keep-alive
  /// handler, and the full UDP handler is handed to the recorder; resetting the indices first stops
  /// packets it passes in with low indices being dropped as stale.
  /// </summary>
  public void SaveFrames(string a2r_path, string mp4_path)
  {
    var movie_recorder = GetComponent<MovieRecorder>();
    if (movie_recorder == null)
      movie_recorder = gameObject.AddComponent<MovieRecorder>();

    m_last_recv_hit_drum_packet_idx = 0;
    m_last_recv_markers_packet_idx = 0;

    m_sockets.SetUdpMessageHandler(UdpKeepAliveMessageHandler);
    movie_recorder.RenderMovie(a2r_path, mp4_path, m_drumkit, UdpMessageHandler);
  }

  /// <summary>
  /// Assumes SaveFrames has already added a MovieRecorder; otherwise GetComponent returns null and
  /// this throws, as does CancelSaveFrames.
  /// </summary>
  public int GetSaveFramesProgress()
  {
    var movie_recorder = GetComponent<MovieRecorder>();
    return movie_recorder.GetProgress();
  }

  public void CancelSaveFrames()
  {
    var movie_recorder = GetComponent<MovieRecorder>();
    movie_recorder.Cancel();
  }

  /// <summary>
  /// After a reset, any UDP hit or marker packet with an index of 1 or more is accepted again.
  /// </summary>
  public void ResetPacketIndices()
  {
    m_last_recv_hit_drum_packet_idx = 0;
    m_last_recv_markers_packet_idx = 0;
  }

  /// <summary>
  /// Linear scan of all piece hotspots. Distances are squared, so the start value of 1e6 means only
  /// hotspots within 1000 units count; with none in range, or no pieces, the zero vector is
  /// returned.
  /// </summary>
  public Vector3 GetClosestHotspot(Vector3 pos)
  {
    var closest_sqr_dist = 1e+6f;
    var closest_hotspot = new Vector3();

    foreach (var data in m_id_to_piece_data.Values)
    {
      var hotspot = data.hotspot;
      var sqr_dist = (hotspot - pos).sqrMagnitude;
      if (sqr_dist < closest_sqr_dist)
      {
        closest_sqr_dist = sqr_dist;
        closest_hotspot = data.hotspot;
      }
    }

    return closest_hotspot;
  }

  /// <summary>
  /// Fits the largest 16:9 rectangle inside the screen and centres it. Example: 2000x1000 gives
  /// scale 1777.8x1000 and offset 111.1,0; 1000x1000 gives 1000x562.5 and offset 0,218.75.
  /// </summary>
  public void UpdateScreenOffsetAndScale(float width, float height)
  {
    float aspect_ratio = width / height;
    float target_aspect_ratio = 16.0f / 9.0f;

    if (aspect_ratio < target_aspect_ratio)
      m_screen_scale = new Vector2(width, width / target_aspect_ratio);
    else
      m_screen_scale = new Vector2(height * target_aspect_ratio, height);

    m_screen_offset = new Vector2(width - m_screen_scale.x, height - m_screen_scale.y) * 0.5f;
  }

  public void UpdateScreenOffsetAndScale()
  {
    UpdateScreenOffsetAndScale(Screen.width, Screen.height);
  }

  /// <summary>
  /// Shifts the perspective projection off-axis by writing its m02 and m12 terms; orthographic
  /// cameras are left alone.
  /// </summary>
  public void ApplyCameraOffset(Vector2 offset, float width, float height)
  {
    if (Camera.main.orthographic)
      return;

    var camera = Camera.main;
    var projection = camera.projectionMatrix;
    // The offset is in 1920x1080 reference pixels, scaled to the letterboxed area. Example: an x
    // offset of 96 with a scale and width of 1920 gives m02 = -0.1.
    projection.m02 = -offset.x * 2.0f / 1920.0f * m_screen_scale.x / width;
    projection.m12 = -offset.y * 2.0f / 1080.0f * m_screen_scale.y / height;
    camera.projectionMatrix = projection;
  }

  public void ApplyCameraOffset(Vector2 offset)
  {
    ApplyCameraOffset(offset, Screen.width, Screen.height);
  }

  /// <summary>
  /// Reads the leaderboard's stored nickname and country for this player and writes them back only
  /// if they differ from the synced settings; any exception is swallowed.
  /// </summary>
  private async System.Threading.Tasks.Task SyncPlayerInfoWithLeaderboardWebserverAsync()
  {
    try
    {
      var player_id = GetPlayerId();
      var webserver_info = await m_leaderboard.GetPlayerInfo(player_id); 
      var nickname = GetNickname();
      var country_code = GetCountryCode();
      if (webserver_info.nickname != nickname || webserver_info.countryCode != country_code)
        await m_leaderboard.SetPlayerInfo(player_id, nickname, country_code);
    }
    catch
    {
      // Fail silently, hopefully we'll sync later.
    }
  }

  /// <summary>
  /// Starts the async sync without awaiting it, so the caller returns at once; because exceptions
  /// are caught inside, none escape.
  /// </summary>
  private void SyncPlayerInfoWithLeaderboardWebserver()
  {
    SyncPlayerInfoWithLeaderboardWebserverAsync();
  }

  /// <summary>
  /// Called by Sockets on connect and disconnect. On connect it picks a sync state and resets
  /// packet and keep-alive bookkeeping. On disconnect it drops every synced list, piece and score
  /// so nothing from the old unit remains.
  /// </summary>
  private void ConnectionHandler(bool connected)
  {
    if (connected)
    {
      bool fw_compat = m_sockets.GetFirmwareVersion() >= Constants.MIN_REQUIRED_FIRMWARE_VERSION;
      // In XR the VR app version is compared with the unit's VR minimum; otherwise the regular
      // ones are compared.
      bool app_compat = UnityEngine.XR.XRSettings.enabled ? Constants.APP_VERSION_VR >= m_sockets.GetMinRequiredAppVersionVR() : Constants.APP_VERSION >= m_sockets.GetMinRequiredAppVersion();

      // Only a compatible unit is asked to sync; a firmware mismatch is reported before an app
      // mismatch when both fail.
      if (fw_compat && app_compat)
        RequestSync();
      else if (!fw_compat)
        m_sync_state = SyncState.FIRMWARE_INCOMPATIBLE;
      else
        m_sync_state = SyncState.APP_INCOMPATIBLE;

      // The unit's packet counters may restart, so received indices go back to 0. Both keep-alive
      // times are set to now, so the dead-server timeout counts from the connection.
      m_last_recv_hit_drum_packet_idx = 0;
      m_last_recv_markers_packet_idx = 0;
      m_last_recv_keep_alive_packet_idx = 0;
      m_last_sent_keep_alive_packet_idx = 1;
      m_last_recv_keep_alive_time = Time.unscaledTime;
      m_last_sent_keep_alive_time = Time.unscaledTime;
      ResetNetworkLatency();

      // Keeps the device awake while connected; the disconnect branch restores the system setting.
      Screen.sleepTimeout = SleepTimeout.NeverSleep;

      Debug.Log("Connected to " + m_sockets.GetServerIp());
    }
    else
    {
      // m_settings is not cleared, so its getters keep returning the last synced values until the
      // next sync.
      m_sync_state = SyncState.NOT_SYNCING;
      m_cache_file_infos.Clear();
      m_drumkit_infos.Clear();
      m_piece_infos.Clear();
      m_song_infos.Clear();
      m_recording_infos.Clear();
      m_midi_map_infos.Clear();
      m_id_to_piece_data.Clear();
      m_scores.Clear();
      m_hihat_id = -1;
      m_forget_wifi_callback = null;
      m_process_rle_callback = null;
      m_update_screenspace_markers_callback = null;
      m_transferring_file_to_server = false;

      Screen.sleepTimeout = SleepTimeout.SystemSetting;

      Debug.Log("Disconnected, waiting...");
    }
  }

  private void CheckStructSizes()
  {
  }

  /// <summary>
  /// Tells Sockets how many payload bytes follow each TCP message type, using the marshalled struct
  /// size. Message types with no payload, and any type not listed, return 0.
  /// </summary>
  private int TcpMessageSizeHandler(byte type)
  {
    switch ((MessageType)type)
    {
      case MessageType.CLIENT_TRANSFER_FILE_ALREADY_EXISTS:
        {
          return 0;
        }

      case MessageType.CLIENT_RECEIVE_FILE_FROM_SERVER:
        {
          return Marshal.SizeOf(typeof(ReceiveFileFromServerData));
        }

      case MessageType.CLIENT_RECEIVE_FILE_CHUNK_FROM_SERVER:
        {
          return Marshal.SizeOf(typeof(ReceiveFileChunkData));
        }

      case MessageType.CLIENT_BEGIN_DRUMKIT:
        {
          return Marshal.SizeOf(typeof(BeginDrumkitData));
        }

      case MessageType.CLIENT_ADD_HAND_DRUM:
        {
          return Marshal.SizeOf(typeof(AddHandDrumData));
        }

      case MessageType.CLIENT_ADD_FOOT_DRUM:
        {
          return Marshal.SizeOf(typeof(AddFootDrumData));
        }

      case MessageType.CLIENT_ADD_HAND_AND_FOOT_DRUM:
        {
          return Marshal.SizeOf(typeof(AddHandAndFootDrumData));
        }

      case MessageType.CLIENT_END_DRUMKIT:
        {
          return 0;
        }

      case MessageType.CLIENT_BEGIN_CACHE_FILE_INFOS:
        {
          return 0;
        }

      case MessageType.CLIENT_ADD_CACHE_FILE_INFO:
        {
          return Marshal.SizeOf(typeof(AddCacheFileInfoData));
        }

      case MessageType.CLIENT_END_CACHE_FILE_INFOS:
        {
          return 0;
        }

      case MessageType.CLIENT_BEGIN_DRUMKIT_INFOS:
        {
          return 0;
        }

      case MessageType.CLIENT_ADD_DRUMKIT_INFO:
        {
          return Marshal.SizeOf(typeof(AddDrumkitInfoData));
        }

      case MessageType.CLIENT_END_DRUMKIT_INFOS:
        {
          return 0;
        }

      case MessageType.CLIENT_BEGIN_PIECE_INFOS:
        {
          return 0;
        }

      case MessageType.CLIENT_ADD_PIECE_INFO:
        {
          return Marshal.SizeOf(typeof(AddPieceInfoData));
        }

      case MessageType.CLIENT_END_PIECE_INFOS:
        {
          return 0;
        }

      case MessageType.CLIENT_BEGIN_SONG_INFOS:
        {
          return 0;
        }

      case MessageType.CLIENT_ADD_SONG_INFO:
        {
          return Marshal.SizeOf(typeof(AddSongInfoData));
        }

      case MessageType.CLIENT_END_SONG_INFOS:
        {
          return 0;
        }

      case MessageType.CLIENT_SONG_STARTED:
        {
          return Marshal.SizeOf(typeof(SongStartedData));
        }

      case MessageType.CLIENT_BEGIN_RECORDING_INFOS:
        {
          return 0;
        }

      case MessageType.CLIENT_ADD_RECORDING_INFO:
        {
          return Marshal.SizeOf(typeof(AddRecordingInfoData));
        }

      case MessageType.CLIENT_END_RECORDING_INFOS:
        {
          return 0;
        }

      case MessageType.CLIENT_SAVE_WAV_PROGRESS:
        {
          return Marshal.SizeOf(typeof(SaveWavProgressData));
        }

      case MessageType.CLIENT_VOICE_LOADING_PROGRESS:
        {
          return Marshal.SizeOf(typeof(VoiceLoadingProgressData));
        }

      case MessageType.CLIENT_BEGIN_MIDI_MAP_INFOS:
        {
          return 0;
        }

      case MessageType.CLIENT_ADD_MIDI_MAP_INFO:
        {
          return Marshal.SizeOf(typeof(AddMidiMapInfoData));
        }

      case MessageType.CLIENT_END_MIDI_MAP_INFOS:
        {
          return 0;
        }

      case MessageType.CLIENT_UPDATE_MIDI_MAP:
        {
          return Marshal.SizeOf(typeof(UpdateMidiMapData));
        }

      case MessageType.CLIENT_SYNC_SETTINGS:
        {
          return Marshal.SizeOf(typeof(SyncSettingsData));
        }

      case MessageType.CLIENT_WIFI_SSIDS:
        {
          return Marshal.SizeOf(typeof(WiFiSsidsData));
        }

      case MessageType.CLIENT_PAIRING_COMPLETED:
        {
          return 0;
        }

      case MessageType.CLIENT_GESTURE_TRIGGERED:
        {
          return Marshal.SizeOf(typeof(GestureTriggeredData));
        }

      case MessageType.CLIENT_DELETE_PIECE_RESULT:
        {
          return Marshal.SizeOf(typeof(DeletePieceResultData));
        }

      case MessageType.CLIENT_MEMORY_SIZES:
        {
          return Marshal.SizeOf(typeof(MemorySizesData));
        }

      case MessageType.CLIENT_STATS:
        {
          return Marshal.SizeOf(typeof(StatsData));
        }

      case MessageType.CLIENT_RECEIVE_RLE_CHUNK_FROM_SERVER:
        {
          return Marshal.SizeOf(typeof(ReceiveRleChunkData));
        }

      case MessageType.CLIENT_SCREENSPACE_MARKERS:
        {
          return Marshal.SizeOf(typeof(ScreenspaceMarkersData));
        }

      case MessageType.SERVER_EDIT_KIT:
        {
          return Marshal.SizeOf(typeof(EditKitData));
        }

      case MessageType.CLIENT_BLUETOOTH_TRACK_CHANGED:
        {
          return Marshal.SizeOf(typeof(BluetoothTrackChangedData));
        }

      case MessageType.CLIENT_TRANSFER_FILE_PROGRESS:
        {
          return Marshal.SizeOf(typeof(TransferFileProgressData));
        }

      case MessageType.CLIENT_ADD_MINIGAME_SCORE:
        {
          return Marshal.SizeOf(typeof(AddMinigameScoreData));
        }
    }

    return 0;
  }

  /// <summary>
  /// Handles one decoded TCP message. Kit-building messages are handled first, and only when a
  /// drumkit is set. Every type then goes through the second switch, which updates lists,
  /// transfers, settings and callbacks.
  /// </summary>
  private void TcpMessageHandler(byte type, byte[] buf)
  {
    if (m_drumkit != null)
    {
      // Multiplies incoming x coordinates, and the x and w of quaternions, by -1 in lefty mode,
      // mirroring the unit's layout.
      var f = GetLefty() ? -1f : 1f;

      switch ((MessageType)type)
      {
        // Sets up the camera and kit transform from the unit, then resets the piece table and
        // counter, so the ADD messages that follow rebuild the kit from scratch.
        case MessageType.CLIENT_BEGIN_DRUMKIT:
          {
            var data = Sockets.BytesToStruct<BeginDrumkitData>(buf);

            Camera.main.orthographic = false;
            Camera.main.usePhysicalProperties = true;
            Camera.main.focalLength = data.cfl;
            Camera.main.transform.position = new Vector3(data.cpx * f, data.cpy, data.cpz);
            var crot = Quaternion.Euler(data.crx, data.cry, data.crz);
            // Mirroring a rotation flips the sign of its x and w parts, matching the flipped x
            // position.
            Camera.main.transform.rotation = new Quaternion(crot.x * f, crot.y, crot.z, crot.w * f);

            if (m_begin_drumkit_callback != null)
              m_begin_drumkit_callback(data.a2s_name);

            // In XR the kit height comes from the user's snare height setting, not from the unit.
            float drumkit_y = UnityEngine.XR.XRSettings.enabled ? GetSnareHeight() : data.dpy;
            m_drumkit.transform.position = new Vector3(data.dpx * f, drumkit_y, data.dpz);
            var rot = Quaternion.Euler(data.drx, data.dry, data.drz);
            m_drumkit.transform.rotation = new Quaternion(rot.x * f, rot.y, rot.z, rot.w * f);

            m_hihat_id = data.hihat_id;
            m_drumkit.BeginDrumkit(data.a2s_name);
            m_id_to_piece_data.Clear();
            m_num_kit_pieces = 0;

            // The SimpleCameraController component, if present, has OnEnable run again after the
            // camera transform was set above.
            var scc = Camera.main.GetComponent<UnityTemplateProjects.SimpleCameraController>();
            if (scc != null)
              scc.OnEnable();
          }
          break;

        // Each ADD message creates the visual piece and its PieceData entry under the unit's id
        // and bumps the count, so ids from the unit key the table.
        case MessageType.CLIENT_ADD_HAND_DRUM:
          {
            var data = Sockets.BytesToStruct<AddHandDrumData>(buf);
            var pos = new Vector3(data.hpx * f, data.hpy, data.hpz);
            var rot = Quaternion.Euler(data.hrx, data.hry, data.hrz);
            rot = new Quaternion(rot.x * f, rot.y, rot.z, rot.w * f);
            m_drumkit.AddHandDrum(data.id, (DrumType)(short)data.visual_drum_type, pos, rot);
            var piece_data = new PieceData();
            piece_data.hotspot = new Vector3(data.hsx * f, data.hsy, data.hsz);
            piece_data.hand_volume = data.hvol;
            piece_data.hand_pan = data.hpan;
            piece_data.hand_time_scale = data.hts;
            piece_data.a2p_name = data.a2p_name;
            // The unit's visual drum type indexes the track table without a range check.
            piece_data.track_idx = m_track_from_type[data.visual_drum_type];
            m_id_to_piece_data[data.id] = piece_data;
            m_num_kit_pieces++;
          }
          break;

        case MessageType.CLIENT_ADD_FOOT_DRUM:
          {
            var data = Sockets.BytesToStruct<AddFootDrumData>(buf);
            // In XR the pedal height is the negative of the kit's height, minus 0.001, instead of
            // the unit's value.
            float foot_y = UnityEngine.XR.XRSettings.enabled ? -m_drumkit.transform.position.y - 0.001f : data.fpy;
            var pos = new Vector3(data.fpx * f, foot_y, data.fpz);
            var rot = Quaternion.Euler(data.frx, data.fry, data.frz);
            rot = new Quaternion(rot.x * f, rot.y, rot.z, rot.w * f);
            m_drumkit.AddFootDrum(data.id, (DrumType)(short)data.visual_drum_type, pos, rot);
            var piece_data = new PieceData();
            piece_data.foot_volume = data.fvol;
            piece_data.foot_pan = data.fpan;
            piece_data.foot_time_scale = data.fts;
            piece_data.a2p_name = data.a2p_name;
            piece_data.track_idx = m_track_from_type[data.visual_drum_type];
            m_id_to_piece_data[data.id] = piece_data;
            m_num_kit_pieces++;
          }
          break;

        case MessageType.CLIENT_ADD_HAND_AND_FOOT_DRUM:
          {
            var data = Sockets.BytesToStruct<AddHandAndFootDrumData>(buf);

            var hpos = new Vector3(data.hpx * f, data.hpy, data.hpz);
            var hrot = Quaternion.Euler(data.hrx, data.hry, data.hrz);
            hrot = new Quaternion(hrot.x * f, hrot.y, hrot.z, hrot.w * f);

            float foot_y = UnityEngine.XR.XRSettings.enabled ? -m_drumkit.transform.position.y - 0.001f : data.fpy;
            var fpos = new Vector3(data.fpx * f, foot_y, data.fpz);
            var frot = Quaternion.Euler(data.frx, data.fry, data.frz);
            frot = new Quaternion(frot.x * f, frot.y, frot.z, frot.w * f);

            m_drumkit.AddHandAndFootDrum(data.id, (DrumType)(short)data.visual_drum_type, hpos, hrot, fpos, frot);

            var piece_data = new PieceData();
            piece_data.hotspot = new Vector3(data.hsx * f, data.hsy, data.hsz);
            piece_data.hand_volume = data.hvol;
            piece_data.foot_volume = data.fvol;
            piece_data.hand_pan = data.hpan;
            piece_data.foot_pan = data.fpan;
            piece_data.hand_time_scale = data.hts;
            piece_data.foot_time_scale = data.fts;
            piece_data.a2p_name = data.a2p_name;
            piece_data.track_idx = m_track_from_type[data.visual_drum_type];
            m_id_to_piece_data[data.id] = piece_data;
            m_num_kit_pieces++;
          }
          break;

        // Ends the load started by LoadDrumkit or a sync, clearing the loading flag.
        case MessageType.CLIENT_END_DRUMKIT:
          {
            m_drumkit.EndDrumkit();
            m_drumkit_loading = false;
          }
          break;
      }
    }
    else if (type == (byte)MessageType.CLIENT_END_DRUMKIT)
      m_drumkit_loading = false;

    // Runs for every message type, whether or not a drumkit is set.
    switch ((MessageType)type)
    {
      // The unit refused the upload because the file exists, so the upload stops and a flag is
      // raised for the UI, which clears it with ClearTransferFileAlreadyExists.
      case MessageType.CLIENT_TRANSFER_FILE_ALREADY_EXISTS:
        {
          m_transferring_file_to_server = false;
          m_file_c2s_data = null;
          m_file_c2s_pos = 0;
          m_file_c2s_progress = 0;
          m_transfer_file_already_exists = true;
        }
        break;

      // A size of -1 means the unit has no such file and nothing was started; any other negative
      // size cancels the request.
      case MessageType.CLIENT_RECEIVE_FILE_FROM_SERVER:
        {
          var data = Sockets.BytesToStruct<ReceiveFileFromServerData>(buf);
          if (data.file_size == -1)
          {
            Debug.Log("Could not receive file (file not found)");
            break;
          }

          if (data.file_size < 0)
          {
            Debug.Log("Could not receive file (invalid file size)");
            CancelTransferFileFromServer();
            break;
          }

          m_file_s2c_data = new byte[data.file_size];
          m_file_s2c_size = data.file_size;
          m_file_s2c_pos = 0;
          m_file_s2c_progress = 0;
        }
        break;

      // Chunks that arrive when no download buffer exists, before the header or after a cancel,
      // are ignored.
      case MessageType.CLIENT_RECEIVE_FILE_CHUNK_FROM_SERVER:
        {
          if (m_file_s2c_data == null)
            break;

          var data = Sockets.BytesToStruct<ReceiveFileChunkData>(buf);
          // Rejects a chunk that claims more bytes than it carries or than remain in the file, so
          // the copy below cannot overrun either buffer.
          if (data.data == null || data.num_bytes < 0 || data.num_bytes > data.data.Length || data.num_bytes > m_file_s2c_size - m_file_s2c_pos)
          {
            Debug.Log("Could not receive file (invalid chunk size)");
            CancelTransferFileFromServer();
            break;
          }

          Buffer.BlockCopy(data.data, 0, m_file_s2c_data, m_file_s2c_pos, data.num_bytes);
          m_file_s2c_pos += data.num_bytes;

          // The file is written only once every byte has arrived; missing folders are created
          // first.
          if (m_file_s2c_pos == m_file_s2c_size)
          {
            var file = new FileInfo(m_file_s2c_path);
            file.Directory.Create();
            File.WriteAllBytes(file.FullName, m_file_s2c_data);

            m_file_s2c_data = null;
            m_file_s2c_size = 0;
            m_file_s2c_pos = 0;
            m_file_s2c_progress = 100;
          }
          else
          {
            // Capped at 99 so that 100 means written. Example: 5000 of 12000 bytes rounds 41.7 up
            // to 42.
            m_file_s2c_progress = Mathf.Min(99, Mathf.RoundToInt(m_file_s2c_pos / (float)m_file_s2c_size * 100.0f));
          }
        }
        break;

      // A cache list starts empty and grows with each ADD until END.
      case MessageType.CLIENT_BEGIN_CACHE_FILE_INFOS:
        {
          m_cache_file_infos.Clear();
        }
        break;

      case MessageType.CLIENT_ADD_CACHE_FILE_INFO:
        {
          var data = Sockets.BytesToStruct<AddCacheFileInfoData>(buf);
          CacheFileInfo info;
          info.name = data.name;
          info.file_size = data.file_size;
          m_cache_file_infos.Add(info);
        }
        break;

      // Trims the list to cache files still needed. Entries whose local copy under spritekit_cache
      // has the same name and size are dropped. Local .a2s files the unit did not list are
      // deleted. Entries shipped as bundled resources are dropped too. XR skips the whole pass.
      case MessageType.CLIENT_END_CACHE_FILE_INFOS:
        {
          if (UnityEngine.XR.XRSettings.enabled)
            break;

          var infos_dir = GetPath("spritekit_cache");
          if (Directory.Exists(infos_dir))
          {
            var di = new DirectoryInfo(infos_dir);
            var local_infos = new List<FileInfo>();
            local_infos.AddRange(di.GetFiles("*.a2s"));
            // Iterates backwards so that RemoveAt does not shift entries not yet visited.
            for (int client_idx = m_cache_file_infos.Count - 1; client_idx >= 0; client_idx--)
            {
              for (int local_idx = 0; local_idx < local_infos.Count; local_idx++)
              {
                if (local_infos[local_idx].Name == m_cache_file_infos[client_idx].name)
                {
                  // A size mismatch keeps the entry in the list and also keeps the local file,
                  // because the local info is removed from the deletion list either way.
                  if (m_cache_file_infos[client_idx].file_size == local_infos[local_idx].Length)
                    m_cache_file_infos.RemoveAt(client_idx);
                  local_infos.RemoveAt(local_idx);
                  break;
                }
              }
            }

            // Whatever local files are left matched no entry from the unit and are deleted.
            for (int idx = 0; idx < local_infos.Count; idx++)
              File.Delete(GetPath("spritekit_cache/" + local_infos[idx].Name));
          }

          for (int idx = m_cache_file_infos.Count - 1; idx >= 0; idx--)
          {
            // Resources.Load takes the path without extension, so the extension is stripped; a hit
            // as a TextAsset means the file ships with the app.
            if (Resources.Load("spritekit_cache/" + Path.GetFileNameWithoutExtension(m_cache_file_infos[idx].name)) as TextAsset != null)
              m_cache_file_infos.RemoveAt(idx);
          }

          // Frees the assets that the Resources.Load checks above brought into memory.
          Resources.UnloadUnusedAssets();
        }
        break;

      case MessageType.CLIENT_BEGIN_DRUMKIT_INFOS:
        {
          m_drumkit_infos.Clear();
        }
        break;

      case MessageType.CLIENT_ADD_DRUMKIT_INFO:
        {
          var data = Sockets.BytesToStruct<AddDrumkitInfoData>(buf);
          DrumkitInfo info;
          info.name = data.name;
          info.a2s_name = data.a2s_name;
          info.file_size = data.file_size;
          // Only a byte value of exactly 1 counts as preset; the other info handlers use the same
          // test.
          info.is_preset = (data.is_preset == 1);
          m_drumkit_infos.Add(info);
        }
        break;

      case MessageType.CLIENT_BEGIN_PIECE_INFOS:
        {
          m_piece_infos.Clear();
        }
        break;

      case MessageType.CLIENT_ADD_PIECE_INFO:
        {
          var data = Sockets.BytesToStruct<AddPieceInfoData>(buf);
          PieceInfo info;
          info.name = data.name;
          info.file_size = data.file_size;
          info.is_preset = (data.is_preset == 1);
          m_piece_infos.Add(info);
        }
        break;

      case MessageType.CLIENT_BEGIN_SONG_INFOS:
        {
          m_song_infos.Clear();
        }
        break;

      case MessageType.CLIENT_ADD_SONG_INFO:
        {
          var data = Sockets.BytesToStruct<AddSongInfoData>(buf);
          SongInfo info;
          info.name = data.name;
          info.file_size = data.file_size;
          info.duration = data.duration;
          info.enabled = (data.enabled == 1);
          m_song_infos.Add(info);
        }
        break;

      // The callback receives the list and the list is then cleared, so a callback that keeps the
      // songs must copy them.
      case MessageType.CLIENT_END_SONG_INFOS:
        {
          if (m_load_playlist_callback != null)
            m_load_playlist_callback(m_song_infos);
          m_song_infos.Clear();
        }
        break;

      // Records the new song's name and duration, which also ends the -1 unknown state set by the
      // song commands.
      case MessageType.CLIENT_SONG_STARTED:
        {
          var data = Sockets.BytesToStruct<SongStartedData>(buf);
          m_song_name = data.name;
          m_song_duration = data.duration;
          if (m_song_started_callback != null)
            m_song_started_callback(m_song_name, m_song_duration);
        }
        break;

      case MessageType.CLIENT_BEGIN_RECORDING_INFOS:
        {
          m_recording_infos.Clear();
        }
        break;

      case MessageType.CLIENT_ADD_RECORDING_INFO:
        {
          var data = Sockets.BytesToStruct<AddRecordingInfoData>(buf);
          RecordingInfo info;
          info.name = data.name;
          info.file_size = data.file_size;
          m_recording_infos.Add(info);
        }
        break;

      case MessageType.CLIENT_SAVE_WAV_PROGRESS:
        {
          var data = Sockets.BytesToStruct<SaveWavProgressData>(buf);
          m_save_wav_progress = data.perc;
        }
        break;

      case MessageType.CLIENT_VOICE_LOADING_PROGRESS:
        {
          var data = Sockets.BytesToStruct<VoiceLoadingProgressData>(buf);
          m_voice_loading_progress = data.perc;
        }
        break;

      case MessageType.CLIENT_BEGIN_MIDI_MAP_INFOS:
        {
          m_midi_map_infos.Clear();
        }
        break;

      case MessageType.CLIENT_ADD_MIDI_MAP_INFO:
        {
          var data = Sockets.BytesToStruct<AddMidiMapInfoData>(buf);
          MidiMapInfo info;
          info.name = data.name;
          info.is_preset = (data.is_preset == 1);
          m_midi_map_infos.Add(info);
        }
        break;

      // The received map replaces the local one in full; a pending LoadMidiMap callback runs once.
      case MessageType.CLIENT_UPDATE_MIDI_MAP:
        {
          m_midi_map = Sockets.BytesToStruct<UpdateMidiMapData>(buf);
          if (m_load_midi_map_callback != null)
          {
            m_load_midi_map_callback();
            m_load_midi_map_callback = null;
          }
        }
        break;

      // Replaces every setting at once, so local changes from setters made before this arrives are
      // lost.
      case MessageType.CLIENT_SYNC_SETTINGS:
        {
          var data = Sockets.BytesToStruct<SyncSettingsData>(buf);
          m_settings = data;
          m_sync_state = SyncState.SYNCED;

          // A "-" country code means none is set. The device region's two-letter code is used when
          // it is valid and not "IV", the invariant region; if looking it up throws, an empty code
          // is sent.
          if (m_settings.country_code == "-")
          {
            try
            {
              var twoLetterISORegionName = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName; 
              if (twoLetterISORegionName != null && twoLetterISORegionName.Length == 2 && twoLetterISORegionName != "IV")
                SetCountryCode(twoLetterISORegionName.ToUpperInvariant());
            }
            catch (Exception e)
            {
              Debug.Log("Couldn't determine default country: " + e.Message);
              SetCountryCode("");
            }
          }

          // Each sync also pushes the synced nickname and country to the leaderboard service in
          // the background.
          SyncPlayerInfoWithLeaderboardWebserver();
        }
        break;

      // The forget callback is not cleared here, so it runs on every SSID update while set.
      case MessageType.CLIENT_WIFI_SSIDS:
        {
          var data = Sockets.BytesToStruct<WiFiSsidsData>(buf);
          m_active_ssid = data.active;
          m_ssid[0] = data.ssid0;
          m_ssid[1] = data.ssid1;
          m_ssid[2] = data.ssid2;
          if (m_forget_wifi_callback != null)
            m_forget_wifi_callback();
        }
        break;

      case MessageType.CLIENT_PAIRING_COMPLETED:
        {
          m_pairing_mode = false;
        }
        break;

      case MessageType.CLIENT_BLUETOOTH_TRACK_CHANGED:
        {
          var data = Sockets.BytesToStruct<BluetoothTrackChangedData>(buf);
          m_bluetooth_track_name = data.name;
          m_bluetooth_track_duration = data.duration;
          if (m_bluetooth_track_changed_callback != null)
            m_bluetooth_track_changed_callback(m_bluetooth_track_name, m_bluetooth_track_duration);
        }
        break;

      // The gesture lasts only until the next Update resets it to NONE.
      case MessageType.CLIENT_GESTURE_TRIGGERED:
        {
          var data = Sockets.BytesToStruct<GestureTriggeredData>(buf);
          m_active_gesture = (Gesture)data.type;
        }
        break;

      case MessageType.CLIENT_DELETE_PIECE_RESULT:
        {
          var data = Sockets.BytesToStruct<DeletePieceResultData>(buf);
          if (m_delete_piece_result_callback != null)
          {
            m_delete_piece_result_callback(data.success == 1, data.num_kits_using_piece, data.kit_using_piece);
            m_delete_piece_result_callback = null;
          }
        }
        break;

      // A negative size means that category was not reported, so its stored value is kept; the
      // installation callback gets one flag per category that was reported.
      case MessageType.CLIENT_MEMORY_SIZES:
        {
          var data = Sockets.BytesToStruct<MemorySizesData>(buf);
          if (data.drumkits_size >= 0)
            m_memory_sizes.drumkits_size = data.drumkits_size;
          if (data.pieces_size >= 0)
            m_memory_sizes.pieces_size = data.pieces_size;
          if (data.recordings_size >= 0)
            m_memory_sizes.recordings_size = data.recordings_size;
          if (data.songs_size >= 0)
            m_memory_sizes.songs_size = data.songs_size;
          if (data.free_space >= 0)
            m_memory_sizes.free_space = data.free_space;
          if (m_installation_complete_callback != null)
          {
            m_installation_complete_callback(data.drumkits_size >= 0, data.pieces_size >= 0, data.songs_size >= 0);
            m_installation_complete_callback = null;
          }
        }
        break;

      // Stats arrival restarts the "since connecting" clock and limb counters.
      case MessageType.CLIENT_STATS:
        {
          var data = Sockets.BytesToStruct<StatsData>(buf);
          m_stats = data;
          m_connection_time = Time.unscaledTime;
          m_num_lh_since_connecting = 0;
          m_num_rh_since_connecting = 0;
          m_num_lf_since_connecting = 0;
          m_num_rf_since_connecting = 0;
        }
        break;

      case MessageType.CLIENT_RECEIVE_RLE_CHUNK_FROM_SERVER:
        {
          var data = Sockets.BytesToStruct<ReceiveRleChunkData>(buf);
          if (m_process_rle_callback != null)
            m_process_rle_callback(data.data);
        }
        break;

      // The foot markers are built as Vector3 and narrowed to Vector2, which drops the unused z.
      case MessageType.CLIENT_SCREENSPACE_MARKERS:
        {
          var data = Sockets.BytesToStruct<ScreenspaceMarkersData>(buf);
          if (m_update_screenspace_markers_callback != null)
          {
            var lh = new Vector3(data.lh_x, data.lh_y, data.lh_z);
            var rh = new Vector3(data.rh_x, data.rh_y, data.rh_z);
            Vector2 lf = new Vector3(data.lf_x, data.lf_y);
            Vector2 mf = new Vector3(data.mf_x, data.mf_y);
            Vector2 rf = new Vector3(data.rf_x, data.rf_y);
            m_update_screenspace_markers_callback(lh, rh, lf, mf, rf);
          }
        }
        break;

      // From here on the unit's progress replaces the local estimate in TransferFile.
      case MessageType.CLIENT_TRANSFER_FILE_PROGRESS:
        {
          var data = Sockets.BytesToStruct<TransferFileProgressData>(buf);
          m_file_c2s_progress = data.progress;
          m_file_c2s_have_progress_from_server = true;
        }
        break;

      // The returned task is not awaited, so this handler returns before any leaderboard
      // submission finishes.
      case MessageType.CLIENT_ADD_MINIGAME_SCORE:
        {
          var data = Sockets.BytesToStruct<AddMinigameScoreData>(buf);
          var webserver_updated = data.webserver_updated != 0;
          RegisterMinigameScore(data.minigame_id, data.highscore, webserver_updated, true);
        }
        break;
    }
  }

  /// <summary>
  /// Dispatches UDP packets on byte 3 after checking the three-byte tag: 0 is a hit, 1 is markers,
  /// 50 is keep-alive, and anything else is logged. The buffer must hold at least four bytes.
  /// </summary>
  private void UdpMessageHandler(byte[] buf)
  {
    if (buf[0] != 'A' || buf[1] != 'E' || buf[2] != 'R')
    {
      Debug.Log("Received BAD packet.");
      return;
    }

    if (buf[3] == 0)
    {
      var data = Sockets.BytesToStruct<HitDrumPacket>(buf);
      // Index comparison drops duplicates and packets that arrive out of order.
      if (data.packet_idx <= m_last_recv_hit_drum_packet_idx)
        return;
      m_last_recv_hit_drum_packet_idx = data.packet_idx;

      if (m_drumkit != null)
      {
        // A negative index carries a choke for the cymbal at the positive id; chokes are not
        // queued or counted.
        if (data.idx < 0)
        {
          m_drumkit.ChokeCymbal(-data.idx);
        }
        else
        {
          // Speed is divided by the per-limb maximum and clamped to 0..1. Example: half the
          // maximum hand speed gives 0.5, and anything above the maximum gives 1.
          if (data.limb == Limb.LEFT_HAND || data.limb == Limb.RIGHT_HAND)
            m_drumkit.HitHandDrum(data.idx, Mathf.Clamp01(data.speed / Constants.MAX_HAND_SPEED), data.limb == Limb.LEFT_HAND);
          else
            m_drumkit.HitFootDrum(data.idx, Mathf.Clamp01(data.speed / Constants.MAX_FOOT_SPEED), data.openness != 0);
        }
      }

      if (data.idx >= 0)
      {
        // When the queue already holds 8 hits, the oldest is dropped before the new one is added.
        if (m_hit_queue.Count == 8)
          m_hit_queue.Dequeue();

        Hit hit;
        hit.idx = data.idx;
        hit.timestamp = data.timestamp;
        hit.speed = data.speed;
        hit.limb = data.limb;
        hit.openness = data.openness;
        m_hit_queue.Enqueue(hit);

        // Only hits at or above the stats speed thresholds count toward the per-limb totals; AUTO
        // limb hits are queued but never counted.
        switch (data.limb)
        {
          case Limb.LEFT_HAND:
            if (data.speed >= Constants.MIN_HAND_SPEED_FOR_STATS)
              ++m_num_lh_since_connecting;
            break;

          case Limb.RIGHT_HAND:
            if (data.speed >= Constants.MIN_HAND_SPEED_FOR_STATS)
              ++m_num_rh_since_connecting;
            break;

          case Limb.LEFT_FOOT:
            if (data.speed >= Constants.MIN_FOOT_SPEED_FOR_STATS)
              ++m_num_lf_since_connecting;
            break;

          case Limb.RIGHT_FOOT:
            if (data.speed >= Constants.MIN_FOOT_SPEED_FOR_STATS)
              ++m_num_rf_since_connecting;
            break;
        }
      }
    }
    else if (buf[3] == 1)
    {
      // Marker packets update the stick and hand poses, the feet, the hi-hat openness and the song
      // time clock.
      var data = Sockets.BytesToStruct<MarkersPacket>(buf);
      if (data.packet_idx <= m_last_recv_markers_packet_idx)
        return;
      m_last_recv_markers_packet_idx = data.packet_idx;

      // Only x and y of each unit direction are sent; z is rebuilt as the negative root of 1 - x²
      // - y², so x² + y² must stay at or below 1 or the result is NaN.
      var lsdz = -Mathf.Sqrt(1 - data.ls_dx * data.ls_dx - data.ls_dy * data.ls_dy);
      var lhdz = -Mathf.Sqrt(1 - data.lh_dx * data.lh_dx - data.lh_dy * data.lh_dy);
      var rsdz = -Mathf.Sqrt(1 - data.rs_dx * data.rs_dx - data.rs_dy * data.rs_dy);
      var rhdz = -Mathf.Sqrt(1 - data.rh_dx * data.rh_dx - data.rh_dy * data.rh_dy);

      m_ls_pos = new Vector3(data.ls_x, data.ls_y, data.ls_z);
      m_ls_dir = new Vector3(data.ls_dx, data.ls_dy, lsdz);
      m_lh_dir = new Vector3(data.lh_dx, data.lh_dy, lhdz);
      m_rs_pos = new Vector3(data.rs_x, data.rs_y, data.rs_z);
      m_rs_dir = new Vector3(data.rs_dx, data.rs_dy, rsdz);
      m_rh_dir = new Vector3(data.rh_dx, data.rh_dy, rhdz);

      if (m_drumkit != null)
      {
        // Sticks and feet are moved only when a drumkit is set, but the stored poses and song time
        // update either way.
        m_drumkit.MoveSticks(m_ls_pos, m_ls_dir, m_lh_dir, m_rs_pos, m_rs_dir, m_rh_dir);
        m_drumkit.MoveFeet(data.lf_idx0, data.lf_idx1, data.lf_frac, data.lf_y, data.rf_idx0, data.rf_idx1, data.rf_frac, data.rf_y);

        if (m_hihat_id != -1)
          m_drumkit.SetHihatOpenness(m_hihat_id, data.openness);
      }

      // The tick stamp pairs with m_song_time so GetSongTimeClient can extrapolate between
      // packets.
      m_song_time = data.song_time;
      m_markers_packet_recv_ticks = Stopwatch.GetTimestamp();
    }
    else if (buf[3] == 50)
    {
      // Keep-alives that arrive on the main UDP handler take the same path as those routed
      // straight to the keep-alive handler.
      UdpKeepAliveMessageHandler(buf);
    }
    else
    {
      Debug.Log("Received UNKNOWN packet.");
    }
  }

  /// <summary>
  /// Used directly while SaveFrames has live UDP routed here, so it repeats the tag check itself
  /// and ignores anything else.
  /// </summary>
  private void UdpKeepAliveMessageHandler(byte[] buf)
  {
    if (buf[0] != 'A' || buf[1] != 'E' || buf[2] != 'R' || buf[3] != 50)
      return;

    var data = Sockets.BytesToStruct<KeepAlivePacket>(buf);
    if (data.packet_idx <= m_last_recv_keep_alive_packet_idx)
      return;
    m_last_recv_keep_alive_packet_idx = data.packet_idx;

    m_last_recv_keep_alive_time = Time.unscaledTime;
    // The delay is half the time since the most recent keep-alive was sent, taken as the one-way
    // delay.
    var crt_delay = (m_last_recv_keep_alive_time - m_last_sent_keep_alive_time) * 0.5f;
    // Blends the new sample with the previous estimate using the smoothing constant; the line
    // after this uses the raw sample instead while the estimate is still -1.
    var ema_delay = Constants.NETWORK_LATENCY_SMOOTHING * m_network_latency + 0.19999999f * crt_delay;
    m_network_latency = m_network_latency < 0.0f ? crt_delay : ema_delay;
  }

  /// <summary>
  /// Called each Update. It sends a UDP keep-alive once the send interval has passed and reconnects
  /// when no reply has come within the dead-server timeout.
  /// </summary>
  private void UpdateKeepAlive()
  {
    if (!IsConnected())
      return;

    if (Time.unscaledTime - m_last_sent_keep_alive_time > Constants.KEEP_ALIVE_SEND_INTERVAL)
    {
      KeepAlivePacket packet;
      packet.packet_type_a = (byte)'A';
      packet.packet_type_b = (byte)'E';
      packet.packet_type_c = (byte)'R';
      // The character '2' is byte 50, the value UdpMessageHandler routes to the keep-alive
      // handler.
      packet.packet_type_d = (byte)'2';
      packet.packet_idx = m_last_sent_keep_alive_packet_idx++;
      var buf = Sockets.StructToBytes(packet);
      m_sockets.SendPacket(buf);
      m_last_sent_keep_alive_time = Time.unscaledTime;
    }

    // During pairing the receive time is refreshed every frame, so no reply is needed to avoid a
    // reconnect.
    if (IsPairing())
      m_last_recv_keep_alive_time = Time.unscaledTime;
    if (Time.unscaledTime - m_last_recv_keep_alive_time > Constants.DEAD_SERVER_TIMEOUT)
      m_sockets.Reconnect();
  }

  /// <summary>
  /// Called each Update; it queues at most one chunk per frame while an upload is active. Example:
  /// 10000 bytes go out as 4092, 4092 and 1816 over three frames.
  /// </summary>
  private void TransferFile()
  {
    if (!IsConnected() || !m_transferring_file_to_server)
      return;

    for (int i = 0; i < 1; ++i)
    {
      ReceiveFileChunkData data;
      // The chunk field holds 4092 bytes, so a chunk carries at most that many; num_bytes says how
      // many are valid.
      data.num_bytes = Mathf.Min(m_file_c2s_data.Length - m_file_c2s_pos, 4092);
      // A fresh full-size array is allocated each time because the marshalled field has a fixed
      // length; on the last chunk the unused tail stays zero.
      data.data = new byte[4092];
      Buffer.BlockCopy(m_file_c2s_data, m_file_c2s_pos, data.data, 0, data.num_bytes);
      m_file_c2s_pos += data.num_bytes;
      var buf = Sockets.StructToBytes(data);
      m_sockets.QueueMessage((byte)MessageType.SERVER_RECEIVE_FILE_CHUNK_FROM_CLIENT, buf);

      // After the final chunk the upload state is cleared, so the next Update returns early.
      if (m_file_c2s_pos == m_file_c2s_data.Length)
      {
        m_transferring_file_to_server = false;
        m_file_c2s_data = null;
        m_file_c2s_pos = 0;
        break;
      }
    }

    // Until the unit reports progress, a local estimate is shown, capped at 99 while sending.
    // Example: after 4092 of 10000 bytes it shows 41, and 100 once all bytes are queued.
    if (!m_file_c2s_have_progress_from_server)
      m_file_c2s_progress = m_transferring_file_to_server ? Mathf.Min(99, Mathf.RoundToInt(m_file_c2s_pos / (float)m_file_c2s_data.Length * 100.0f)) : 100;
  }

  /// <summary>
  /// After a focus change, the next keep-alive sample replaces the latency estimate instead of
  /// being blended with older timing.
  /// </summary>
  private void OnApplicationFocus(bool has_focus)
  {
    ResetNetworkLatency();
  }

  /// <summary>
  /// A second instance, for example from reloading a scene that contains one, destroys itself at
  /// once so only the first keeps the socket handlers.
  /// </summary>
  private void Awake()
  {
    if (s_instance != null)
    {
      DestroyImmediate(gameObject);
      return;
    }
    s_instance = this;
    DontDestroyOnLoad(gameObject);
    m_sockets = GetComponent<Sockets>();
    // These four callbacks are the only way data from Sockets reaches this class, and they must be
    // set before any connection is handled.
    m_sockets.SetConnectionHandler(ConnectionHandler);
    m_sockets.SetTcpMessageSizeHandler(TcpMessageSizeHandler);
    m_sockets.SetTcpMessageHandler(TcpMessageHandler);
    m_sockets.SetUdpMessageHandler(UdpMessageHandler);
    UpdateScreenOffsetAndScale();
  }

  /// <summary>
  /// Per-frame state is cleared first, then the keep-alive check runs, then at most one file chunk
  /// is queued.
  /// </summary>
  private void Update()
  {
    m_hit_queue.Clear();
    m_active_gesture = Gesture.NONE;
    UpdateKeepAlive();
    TransferFile();
  }

  /// <summary>
  /// Callback signatures for the Set... and request methods; the optional parameters let stop
  /// notifications omit the tempo or name.
  /// </summary>
  public delegate void BeginDrumkitCallback(string a2s_name);
  public delegate void StartStopPlaylistCallback(bool start);
  public delegate void StartStopMetronomeCallback(bool start, float tempo = 0.0f);
  public delegate void StartStopRecordingCallback(bool start, string name = "");
  public delegate void SongStartedCallback(string name, float duration);
  public delegate void BluetoothTrackChangedCallback(string name, float duration);
  public delegate void LoadPlaylistCallback(List<SongInfo> infos);
  public delegate void LoadMidiMapCallback();
  public delegate void ForgetWiFiCallback();
  public delegate void DeletePieceResultCallback(bool success, int num_kits_using_piece, string kit_using_piece);
  public delegate void InstallationCompleteCallback(bool update_drumkits, bool update_pieces, bool update_songs);
  public delegate void ProcessRleCallback(ushort[] data);
  public delegate void UpdateScreenspaceMarkersCallback(Vector3 lh, Vector3 rh, Vector2 lf, Vector2 mf, Vector2 rf);

  /// <summary>
  /// Values ConnectionHandler and the sync messages move through: NOT_SYNCING while disconnected,
  /// an incompatibility state, or SYNCING and then SYNCED.
  /// </summary>
  public enum SyncState : int
  {
    NOT_SYNCING = 0,
    FIRMWARE_INCOMPATIBLE = 1,
    APP_INCOMPATIBLE = 2,
    SYNCING = 3,
    SYNCED = 4,
  }

  /// <summary>
  /// Cast from the byte the unit sends in CLIENT_GESTURE_TRIGGERED.
  /// </summary>
  public enum Gesture : int
  {
    NONE = 0,
    BOTH_ABOVE_LEFT_SHOULDER = 1,
    BOTH_ABOVE_LEFT_SHOULDER_LONG = 2,
    BOTH_ABOVE_RIGHT_SHOULDER = 3,
    BOTH_ABOVE_RIGHT_SHOULDER_LONG = 4,
  }

  /// <summary>
  /// Byte-sized to match the hit packet layout; AUTO hits fall to the foot branch in
  /// UdpMessageHandler and are not counted.
  /// </summary>
  public enum Limb : byte
  {
    LEFT_HAND = 0,
    RIGHT_HAND = 1,
    LEFT_FOOT = 2,
    RIGHT_FOOT = 3,
    AUTO = 4,
  }

  /// <summary>
  /// Sent as the first byte of EditKitData; the numbers must match what the unit expects.
  /// </summary>
  public enum EditKitCommand : byte
  {
    COMMAND_ADD = 0,
    COMMAND_REMOVE = 1,
    COMMAND_MOVE_HAND = 2,
    COMMAND_MOVE_FOOT = 3,
    COMMAND_MOVE_HAND_AND_FOOT = 4,
    COMMAND_SET_HAND_VOLUME = 5,
    COMMAND_SET_FOOT_VOLUME = 6,
    COMMAND_SET_HAND_PAN = 7,
    COMMAND_SET_FOOT_PAN = 8,
    COMMAND_SET_HAND_TIME_SCALE = 9,
    COMMAND_SET_FOOT_TIME_SCALE = 10,
    COMMAND_SET_A2P = 11,
    COMMAND_SAVE_A2K = 12,
  }

  public enum UiSoundEffect : byte
  {
    BUTTON_PRESS = 0,
  }

  /// <summary>
  /// Byte-sized to fit SetVolumeData; SetVolume stores only these six values locally.
  /// </summary>
  public enum VolumeType : byte
  {
    MASTER_VOLUME = 0,
    DRUMS_VOLUME = 1,
    SONG_VOLUME = 2,
    METRONOME_VOLUME = 3,
    BLUETOOTH_VOLUME = 4,
    UI_VOLUME = 5,
  }

  private enum LedType : byte
  {
    GREEN_LED = 0,
    RED_LED = 1,
    LASER_LED = 2,
  }

  /// <summary>
  /// One byte per TCP message type; SERVER_ types are the ones this class queues and CLIENT_ types
  /// the ones it handles, so the numbers must match the unit's.
  /// </summary>
  private enum MessageType : byte
  {
    SERVER_RECEIVE_FILE_FROM_CLIENT = 0,
    SERVER_RECEIVE_FILE_CHUNK_FROM_CLIENT = 1,
    SERVER_CANCEL_RECEIVE_FROM_CLIENT = 2,
    CLIENT_TRANSFER_FILE_ALREADY_EXISTS = 3,
    SERVER_INSTALLATION_COMPLETE = 4,
    SERVER_SEND_FILE_TO_CLIENT = 5,
    CLIENT_RECEIVE_FILE_FROM_SERVER = 6,
    CLIENT_RECEIVE_FILE_CHUNK_FROM_SERVER = 7,
    SERVER_CANCEL_SEND_TO_CLIENT = 8,
    SERVER_REQUEST_SYNC = 9,
    CLIENT_BEGIN_DRUMKIT = 10,
    CLIENT_ADD_HAND_DRUM = 11,
    CLIENT_ADD_FOOT_DRUM = 12,
    CLIENT_ADD_HAND_AND_FOOT_DRUM = 13,
    CLIENT_END_DRUMKIT = 14,
    CLIENT_BEGIN_CACHE_FILE_INFOS = 15,
    CLIENT_ADD_CACHE_FILE_INFO = 16,
    CLIENT_END_CACHE_FILE_INFOS = 17,
    CLIENT_BEGIN_DRUMKIT_INFOS = 18,
    CLIENT_ADD_DRUMKIT_INFO = 19,
    CLIENT_END_DRUMKIT_INFOS = 20,
    CLIENT_BEGIN_PIECE_INFOS = 21,
    CLIENT_ADD_PIECE_INFO = 22,
    CLIENT_END_PIECE_INFOS = 23,
    CLIENT_BEGIN_SONG_INFOS = 24,
    CLIENT_ADD_SONG_INFO = 25,
    CLIENT_END_SONG_INFOS = 26,
    CLIENT_SONG_STARTED = 27,
    CLIENT_BEGIN_RECORDING_INFOS = 28,
    CLIENT_ADD_RECORDING_INFO = 29,
    CLIENT_END_RECORDING_INFOS = 30,
    CLIENT_SAVE_WAV_PROGRESS = 31,
    CLIENT_VOICE_LOADING_PROGRESS = 32,
    CLIENT_BEGIN_MIDI_MAP_INFOS = 33,
    CLIENT_ADD_MIDI_MAP_INFO = 34,
    CLIENT_END_MIDI_MAP_INFOS = 35,
    CLIENT_UPDATE_MIDI_MAP = 36,
    CLIENT_SYNC_SETTINGS = 37,
    CLIENT_WIFI_SSIDS = 38,
    CLIENT_PAIRING_COMPLETED = 39,
    CLIENT_GESTURE_TRIGGERED = 40,
    CLIENT_DELETE_PIECE_RESULT = 41,
    CLIENT_MEMORY_SIZES = 42,
    CLIENT_STATS = 43,
    SERVER_LOAD_DRUMKIT = 44,
    SERVER_SONG_PLAY = 45,
    SERVER_SONG_STOP = 46,
    SERVER_LOAD_PLAYLIST = 47,
    SERVER_RESEND_PLAYLIST = 48,
    SERVER_CLEAR_PLAYLIST = 49,
    SERVER_ADD_SONG = 50,
    SERVER_DELETE_FILE = 51,
    SERVER_DELETE_DRUMKIT = 52,
    SERVER_DELETE_PIECE = 53,
    SERVER_UPDATE_PLAYLISTS = 54,
    SERVER_SAVE_PLAYLIST = 55,
    SERVER_START_PLAYLIST = 56,
    SERVER_STOP_PLAYLIST = 57,
    SERVER_PAUSE_PLAYLIST = 58,
    SERVER_RESUME_PLAYLIST = 59,
    SERVER_SKIP_TO_SONG = 60,
    SERVER_SKIP_TO_PREV_SONG = 61,
    SERVER_SKIP_TO_NEXT_SONG = 62,
    SERVER_SET_SONG_TIME_SCALE = 63,
    SERVER_SET_SONG_LOOPING = 64,
    SERVER_METRONOME_START = 65,
    SERVER_METRONOME_START_NO_SAVE = 66,
    SERVER_METRONOME_STOP = 67,
    SERVER_RECORDING_START = 68,
    SERVER_RECORDING_STOP = 69,
    SERVER_PLAYBACK_START = 70,
    SERVER_PLAYBACK_STOP = 71,
    SERVER_LESSON_START = 72,
    SERVER_LESSON_STOP = 73,
    SERVER_LOAD_MIDI_MAP = 74,
    SERVER_SAVE_MIDI_MAP = 75,
    SERVER_UPDATE_MIDI_MAP = 76,
    SERVER_PLAY_UI_SFX = 77,
    SERVER_SAVE_WAV = 78,
    SERVER_CANCEL_SAVE_WAV = 79,
    SERVER_SET_VOLUME = 80,
    SERVER_SET_DSP = 81,
    SERVER_SET_LED = 82,
    SERVER_SET_LEFTY = 83,
    SERVER_SET_AUTO_SYNC_OFFSET = 84,
    SERVER_SET_SYNC_OFFSET = 85,
    SERVER_SET_A2R_PREFIX = 86,
    SERVER_SET_NICKNAME = 87,
    SERVER_SET_SNARE_HEIGHT = 88,
    SERVER_SET_MIN_HAND_SPEED_PX = 89,
    SERVER_SET_MIN_FOOT_SPEED_PX = 90,
    SERVER_SET_HAND_SPEED_SCALE = 91,
    SERVER_SET_DOMINANT_FOOT_SPEED_SCALE = 92,
    SERVER_SET_OTHER_FOOT_SPEED_SCALE = 93,
    SERVER_SET_OVERRIDE_RIMSHOT_THRESHOLD = 94,
    SERVER_SET_RIMSHOT_SPEED_THRESHOLD = 95,
    SERVER_SET_MAX_HIT_DISTANCE = 96,
    SERVER_SET_CLUTCH_OPENNESS = 97,
    SERVER_SET_MIN_TIME_BETWEEN_HITS = 98,
    SERVER_SET_OVERHIT_SPEED_FRAC = 99,
    SERVER_SET_SHOW_HOTSPOTS = 100,
    SERVER_SET_MUTE = 101,
    SERVER_KEEP_ALIVE = 102,
    SERVER_WIFI_ADD_AND_JOIN = 103,
    SERVER_WIFI_JOIN = 104,
    SERVER_WIFI_FORGET = 105,
    SERVER_WIFI_SET_FORCE_APCON = 106,
    SERVER_START_PAIRING = 107,
    SERVER_STOP_PAIRING = 108,
    SERVER_START_RLE_STREAMING = 109,
    SERVER_STOP_RLE_STREAMING = 110,
    CLIENT_RECEIVE_RLE_CHUNK_FROM_SERVER = 111,
    CLIENT_SCREENSPACE_MARKERS = 112,
    SERVER_EDIT_KIT = 113,
    SERVER_SET_CHECK_HAND_DISTANCE = 114,
    SERVER_SET_FOOT_SPACING = 115,
    CLIENT_BLUETOOTH_TRACK_CHANGED = 116,
    SERVER_SET_GESTURES = 117,
    SERVER_SET_CHOKING = 118,
    SERVER_SET_MP4_60FPS = 119,
    SERVER_SET_MP4_MBLUR_SAMPLES = 120,
    SERVER_SET_THREE_FOOT_MARKERS = 121,
    SERVER_SET_BLUETOOTH_AUTOCONNECT = 122,
    CLIENT_TRANSFER_FILE_PROGRESS = 123,
    SERVER_SET_COUNTRY_CODE = 124,
    SERVER_SET_TV_OFFSET = 125,
    SERVER_LOAD_SFX = 126,
    SERVER_PLAY_SFX = 127,
    SERVER_UNLOAD_SFX = 128,
    CLIENT_ADD_MINIGAME_SCORE = 129,
    SERVER_SAVE_MINIGAME_SCORE = 130,
    NUM_TYPES = 131,
  }

  /// <summary>
  /// Local forms of the unit's file listings, built by the ADD handlers from their marshalled
  /// counterparts.
  /// </summary>
  public struct CacheFileInfo
  {
    public string                      name;
    public int                         file_size;
  }

  public struct DrumkitInfo
  {
    public string                      name;
    public string                      a2s_name;
    public int                         file_size;
    public bool                        is_preset;
  }

  public struct PieceInfo
  {
    public string                      name;
    public int                         file_size;
    public bool                        is_preset;
  }

  public struct SongInfo
  {
    public string                      name;
    public int                         file_size;
    public float                       duration;
    public bool                        enabled;
  }

  public struct RecordingInfo
  {
    public string                      name;
    public int                         file_size;
  }

  public struct MidiMapInfo
  {
    public string                      name;
    public bool                        is_preset;
  }

  /// <summary>
  /// Per-piece data. Foot-only pieces from the unit leave the hotspot at zero, and
  /// GetClosestHotspot still includes them.
  /// </summary>
  public struct PieceData
  {
    public Vector3                     hotspot;
    public float                       hand_volume;
    public float                       foot_volume;
    public float                       hand_pan;
    public float                       foot_pan;
    public float                       hand_time_scale;
    public float                       foot_time_scale;
    public string                      a2p_name;
    public int                         track_idx;
  }

  /// <summary>
  /// Copy of one hit packet's payload, as exposed through GetHitQueue.
  /// </summary>
  public struct Hit
  {
    public int                         idx;
    public float                       timestamp;
    public float                       speed;
    public Limb                        limb;
    public byte                        openness;
  }

  /// <summary>
  /// Also read directly from CLIENT_MEMORY_SIZES, where a negative value marks a field the unit did
  /// not report.
  /// </summary>
  public struct MemorySizesData
  {
    public long                        drumkits_size;
    public long                        pieces_size;
    public long                        recordings_size;
    public long                        songs_size;
    public long                        free_space;
  }

  /// <summary>
  /// Read directly from CLIENT_STATS and exposed by reference through GetStats.
  /// </summary>
  public struct StatsData
  {
    public uint                        num_sessions;
    public float                       total_time;
    public float                       last_session_duration;
    public float                       longest_session_duration;
    public uint                        num_lh;
    public uint                        num_rh;
    public uint                        num_lf;
    public uint                        num_rf;
    public float                       curr_session_duration;
    public uint                        curr_num_lh;
    public uint                        curr_num_rh;
    public uint                        curr_num_lf;
    public uint                        curr_num_rf;
  }

  /// <summary>
  /// Marshalled with fixed inline arrays of 29 notes, 29 notes, 29 thresholds and 4 choke notes, so
  /// the wire size is constant.
  /// </summary>
  public struct UpdateMidiMapData
  {
    public float                       min_speed;
    public float                       max_speed;
    public byte                        send_hihat_cc4;
    public byte                        send_snare_cc16;
    public byte                        send_ride_cc17;
    public byte                        send_hihat_pedal_close;
    public byte                        send_hihat_pedal_splash;
    public byte                        reverse_hihat_cc;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 29)]
    public byte[]                      normal_note;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 29)]
    public byte[]                      accent_note;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 29, ArraySubType = UnmanagedType.R4)]
    public float[]                     speed_threshold;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[]                      choke_note;
    public byte                        channel;
    public byte                        pad0;
    public byte                        pad1;
    public byte                        pad2;
  }

  /// <summary>
  /// webserver_updated records whether the leaderboard service already holds this high score.
  /// </summary>
  private struct Score
  {
    public uint                        highscore;
    public bool                        webserver_updated;
  }

  /// <summary>
  /// Layout of the unit's full settings record; fixed-length strings and byte flags must match the
  /// unit's field order exactly, since the whole struct is replaced on each sync.
  /// </summary>
  private struct SyncSettingsData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
      public string drumkit_name;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
      public string midi_map_name;
    public float                       tempo;
    public int                         beats_per_bar;
    public int                         subdivs_per_beat;
    public float                       swing;
    public byte                        gap_bars_enabled;
    public byte                        beat_dropout_enabled;
    public byte                        gradual_dropout;
    public byte                        tempo_changer_enabled;
    public int                         num_gap_bars;
    public float                       beat_dropout_prob;
    public float                       dropout_prob_step;
    public float                       min_tempo;
    public float                       max_tempo;
    public float                       tempo_step;
    public int                         num_repetitions;
    public int                         master_volume;
    public int                         drums_volume;
    public int                         song_volume;
    public int                         metronome_volume;
    public int                         bluetooth_volume;
    public int                         ui_volume;
    public float                       reverb;
    public byte                        lasers;
    public byte                        human_click;
    public byte                        lefty;
    public byte                        force_apcon;
    public int                         sync_offset;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      a2r_prefix;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string                      nickname;
    public float                       snare_height;
    public float                       min_hand_speed_px;
    public float                       min_foot_speed_px;
    public float                       hand_speed_scale;
    public float                       dominant_foot_speed_scale;
    public float                       other_foot_speed_scale;
    public float                       rimshot_speed_threshold;
    public float                       max_hit_distance;
    public float                       clutch_openness;
    public float                       min_time_between_hits;
    public float                       overhit_speed_frac;
    public float                       foot_spacing;
    public float                       room_size;
    public float                       reverberance;
    public int                         dsp_effect;
    public float                       time_scale_mean;
    public float                       time_scale_variance;
    public int                         multi_trigger_effect;
    public int                         tv_offset;
    public byte                        auto_sync_offset;
    public byte                        override_rimshot_threshold;
    public byte                        show_hotspots;
    public byte                        gestures;
    public byte                        choking;
    public byte                        mp4_60fps;
    public byte                        mp4_mblur_samples;
    public byte                        three_foot_markers;
    public byte                        bluetooth_autoconnect;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
      public string                      country_code;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
      public string                      player_id;
    public byte                        pad0;
    public byte                        pad1;
    public byte                        pad2;
  }

  /// <summary>
  /// UDP marker layout: four tag bytes, a packet index, stick positions and two-component
  /// directions, foot data, hi-hat openness and song time.
  /// </summary>
  private struct MarkersPacket
  {
    public byte                        packet_type_a;
    public byte                        packet_type_b;
    public byte                        packet_type_c;
    public byte                        packet_type_d;
    public uint                        packet_idx;
    public float                       ls_x;
    public float                       ls_y;
    public float                       ls_z;
    public float                       ls_dx;
    public float                       ls_dy;
    public float                       lh_dx;
    public float                       lh_dy;
    public float                       rs_x;
    public float                       rs_y;
    public float                       rs_z;
    public float                       rs_dx;
    public float                       rs_dy;
    public float                       rh_dx;
    public float                       rh_dy;
    public byte                        lf_idx0;
    public byte                        lf_idx1;
    public byte                        rf_idx0;
    public byte                        rf_idx1;
    public float                       lf_frac;
    public float                       lf_y;
    public float                       rf_frac;
    public float                       rf_y;
    public float                       openness;
    public float                       song_time;
  }

  /// <summary>
  /// UDP hit layout: four tag bytes, the packet index, then the hit; a negative idx carries a
  /// choke.
  /// </summary>
  private struct HitDrumPacket
  {
    public byte                        packet_type_a;
    public byte                        packet_type_b;
    public byte                        packet_type_c;
    public byte                        packet_type_d;
    public uint                        packet_idx;
    public int                         idx;
    public float                       timestamp;
    public float                       speed;
    public Limb                        limb;
    public byte                        openness;
  }

  /// <summary>
  /// Sent and received with the same eight-byte layout: four tag bytes and an index.
  /// </summary>
  private struct KeepAlivePacket
  {
    public byte                        packet_type_a;
    public byte                        packet_type_b;
    public byte                        packet_type_c;
    public byte                        packet_type_d;
    public uint                        packet_idx;
  }

  private struct AddCacheFileInfoData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      name;
    public int                         file_size;
  }

  private struct AddDrumkitInfoData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      name;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      a2s_name;
    public int                         file_size;
    public byte                        is_preset;
    public byte                        pad0;
    public byte                        pad1;
    public byte                        pad2;
  }

  /// <summary>
  /// Foot-only pieces carry pedal pose and sound values but no hotspot.
  /// </summary>
  private struct AddFootDrumData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      a2p_name;
    public int                         id;
    public int                         visual_drum_type;
    public float                       fpx;
    public float                       fpy;
    public float                       fpz;
    public float                       frx;
    public float                       fry;
    public float                       frz;
    public float                       fvol;
    public float                       fpan;
    public float                       fts;
  }

  /// <summary>
  /// Carries both hand and pedal poses plus the hotspot and both sets of sound values.
  /// </summary>
  private struct AddHandAndFootDrumData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      a2p_name;
    public int                         id;
    public int                         visual_drum_type;
    public float                       hpx;
    public float                       hpy;
    public float                       hpz;
    public float                       hrx;
    public float                       hry;
    public float                       hrz;
    public float                       fpx;
    public float                       fpy;
    public float                       fpz;
    public float                       frx;
    public float                       fry;
    public float                       frz;
    public float                       hsx;
    public float                       hsy;
    public float                       hsz;
    public float                       hvol;
    public float                       hpan;
    public float                       hts;
    public float                       fvol;
    public float                       fpan;
    public float                       fts;
  }

  private struct AddHandDrumData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      a2p_name;
    public int                         id;
    public int                         visual_drum_type;
    public float                       hpx;
    public float                       hpy;
    public float                       hpz;
    public float                       hrx;
    public float                       hry;
    public float                       hrz;
    public float                       hsx;
    public float                       hsy;
    public float                       hsz;
    public float                       hvol;
    public float                       hpan;
    public float                       hts;
  }

  private struct AddMidiMapInfoData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      name;
    public byte                        is_preset;
    public byte                        pad0;
    public byte                        pad1;
    public byte                        pad2;
  }

  private struct AddMinigameScoreData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string                      minigame_id;
    public uint                        highscore;
    public byte                        webserver_updated;
    public byte                        pad0;
    public byte                        pad1;
    public byte                        pad2;
  }

  private struct AddPieceInfoData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      name;
    public int                         file_size;
    public byte                        is_preset;
    public byte                        pad0;
    public byte                        pad1;
    public byte                        pad2;
  }

  private struct AddRecordingInfoData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      name;
    public int                         file_size;
  }

  private struct AddSongData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      name;
    public byte                        enabled;
    public byte                        pad0;
    public byte                        pad1;
    public byte                        pad2;
  }

  private struct AddSongInfoData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      name;
    public int                         file_size;
    public float                       duration;
    public byte                        enabled;
    public byte                        pad0;
    public byte                        pad1;
    public byte                        pad2;
  }

  /// <summary>
  /// Camera focal length, position and rotation, then the kit position and rotation, and the id of
  /// the hi-hat whose openness markers drive.
  /// </summary>
  private struct BeginDrumkitData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      a2s_name;
    public float                       cfl;
    public float                       cpx;
    public float                       cpy;
    public float                       cpz;
    public float                       crx;
    public float                       cry;
    public float                       crz;
    public float                       dpx;
    public float                       dpy;
    public float                       dpz;
    public float                       drx;
    public float                       dry;
    public float                       drz;
    public int                         hihat_id;
  }

  private struct BluetoothTrackChangedData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string                      name;
    public float                       duration;
  }

  private struct DeleteDrumkitData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      name;
  }

  private struct DeleteFileData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      file_name;
  }

  private struct DeletePieceData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      name;
    public byte                        force_delete;
    public byte                        pad0;
    public byte                        pad1;
    public byte                        pad2;
  }

  private struct DeletePieceResultData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      kit_using_piece;
    public int                         num_kits_using_piece;
    public byte                        success;
    public byte                        pad0;
    public byte                        pad1;
    public byte                        pad2;
  }

  /// <summary>
  /// Carries every pose field for each command; unused ones are sent as zero, or mirrored zero in
  /// lefty mode.
  /// </summary>
  private struct EditKitData
  {
    public EditKitCommand              cmd;
    public int                         idx_or_type;
    public float                       hand_pos_x;
    public float                       hand_pos_y;
    public float                       hand_pos_z;
    public float                       hand_rot_x;
    public float                       hand_rot_y;
    public float                       hand_rot_z;
    public float                       foot_pos_x;
    public float                       foot_pos_y;
    public float                       foot_pos_z;
    public float                       foot_rot_x;
    public float                       foot_rot_y;
    public float                       foot_rot_z;
    public float                       hotspot_x;
    public float                       hotspot_y;
    public float                       hotspot_z;
    public float                       param;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      file_name;
  }

  private struct GestureTriggeredData
  {
    public byte                        type;
    public byte                        pad;
  }

  private struct InstallationCompleteData
  {
    public byte                        drumkits_touched;
    public byte                        pieces_touched;
    public byte                        songs_touched;
    public byte                        midi_maps_touched;
    public byte                        update_firmware;
    public byte                        pad;
  }

  private struct LessonStartData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      song_name;
    public float                       song_offset;
    public float                       bpm;
    public int                         num_beats_per_bar;
    public int                         num_metronome_bars;
    public float                       time_scale;
    public byte                        count_in;
    public byte                        pad0;
    public byte                        pad1;
    public byte                        pad2;
  }

  private struct LoadDrumkitData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      name;
  }

  private struct LoadMidiMapData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      name;
  }

  private struct LoadPlaylistData
  {
    public int                         idx;
  }

  private struct LoadSfxData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      file_name;
  }

  private struct MetronomeStartData
  {
    public float                       tempo;
    public int                         beats_per_bar;
    public int                         subdivs_per_beat;
    public float                       swing;
    public byte                        gap_bars_enabled;
    public byte                        beat_dropout_enabled;
    public byte                        gradual_dropout;
    public byte                        tempo_changer_enabled;
    public int                         num_gap_bars;
    public float                       beat_dropout_prob;
    public float                       dropout_prob_step;
    public float                       min_tempo;
    public float                       max_tempo;
    public float                       tempo_step;
    public int                         num_repetitions;
    public byte                        human_click;
  }

  private struct MetronomeStartNoSaveData
  {
    public float                       tempo;
    public byte                        human_click;
    public byte                        minigame_countdown;
    public byte                        pad0;
    public byte                        pad1;
  }

  private struct PlaySfxData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      file_name;
    public float                       vol;
  }

  private struct PlayUiSfxData
  {
    public UiSoundEffect               sfx;
    public byte                        pad;
  }

  private struct PlaybackStartData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      name;
  }

  /// <summary>
  /// 4092 data bytes plus a four-byte count make 4096 bytes per chunk, used for both upload and
  /// download.
  /// </summary>
  private struct ReceiveFileChunkData
  {
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4092)]
    public byte[]                      data;
    public int                         num_bytes;
  }

  private struct ReceiveFileFromClientData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      file_name;
    public int                         file_size;
    public byte                        force_overwrite;
    public byte                        pad0;
    public byte                        pad1;
    public byte                        pad2;
  }

  private struct ReceiveFileFromServerData
  {
    public int                         file_size;
  }

  /// <summary>
  /// Each RLE chunk carries 64 ushort values, passed as-is to the RLE callback.
  /// </summary>
  private struct ReceiveRleChunkData
  {
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public ushort[]                    data;
  }

  private struct RecordingStartData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      name;
  }

  private struct SaveMidiMapData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      name;
  }

  private struct SaveMinigameScoreData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string                      minigame_id;
    public uint                        highscore;
    public byte                        webserver_updated;
    public byte                        pad0;
    public byte                        pad1;
    public byte                        pad2;
  }

  private struct SavePlaylistData
  {
    public int                         idx;
  }

  private struct SaveWavData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      name;
  }

  private struct SaveWavProgressData
  {
    public int                         perc;
  }

  private struct ScreenspaceMarkersData
  {
    public float                       lh_x;
    public float                       lh_y;
    public float                       lh_z;
    public float                       rh_x;
    public float                       rh_y;
    public float                       rh_z;
    public float                       lf_x;
    public float                       lf_y;
    public float                       mf_x;
    public float                       mf_y;
    public float                       rf_x;
    public float                       rf_y;
  }

  private struct SendFileToClientData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      file_name;
  }

  private struct SetA2rPrefixData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      prefix;
  }

  private struct SetAutoSyncOffsetData
  {
    public byte                        on;
    public byte                        pad;
  }

  private struct SetBluetoothAutoconnectData
  {
    public byte                        on;
    public byte                        pad;
  }

  private struct SetCheckHandDistanceData
  {
    public byte                        on;
    public byte                        pad;
  }

  private struct SetChokingData
  {
    public byte                        on;
    public byte                        pad;
  }

  private struct SetClutchOpennessData
  {
    public float                       clutch_openness;
  }

  private struct SetCountryCodeData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
    public string                      code;
  }

  private struct SetDominantFootSpeedScaleData
  {
    public float                       dominant_foot_speed_scale;
  }

  private struct SetDspData
  {
    public float                       reverb;
    public float                       room_size;
    public float                       reverberance;
    public int                         dsp_effect;
    public float                       time_scale_mean;
    public float                       time_scale_variance;
    public int                         multi_trigger_effect;
  }

  private struct SetFootSpacingData
  {
    public float                       foot_spacing;
  }

  private struct SetGesturesData
  {
    public byte                        on;
    public byte                        pad;
  }

  private struct SetHandSpeedScaleData
  {
    public float                       hand_speed_scale;
  }

  private struct SetLedData
  {
    public LedType                     type;
    public byte                        on;
  }

  private struct SetLeftyData
  {
    public byte                        on;
    public byte                        pad;
  }

  private struct SetMaxHitDistanceData
  {
    public float                       max_hit_distance;
  }

  private struct SetMinFootSpeedPxData
  {
    public float                       min_foot_speed_px;
  }

  private struct SetMinHandSpeedPxData
  {
    public float                       min_hand_speed_px;
  }

  private struct SetMinTimeBetweenHitsData
  {
    public float                       min_time_between_hits;
  }

  private struct SetMp460FpsData
  {
    public byte                        on;
    public byte                        pad;
  }

  private struct SetMp4MblurSamplesData
  {
    public byte                        num_samples;
    public byte                        pad;
  }

  private struct SetMuteData
  {
    public byte                        on;
    public byte                        pad;
  }

  private struct SetNicknameData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string                      nickname;
  }

  private struct SetOtherFootSpeedScaleData
  {
    public float                       other_foot_speed_scale;
  }

  private struct SetOverhitSpeedFracData
  {
    public float                       overhit_speed_frac;
  }

  private struct SetOverrideRimshotThresholdData
  {
    public byte                        override_rimshot_threshold;
    public byte                        pad;
  }

  private struct SetRimshotSpeedThresholdData
  {
    public float                       rimshot_speed_threshold;
  }

  private struct SetShowHotspotsData
  {
    public byte                        show_hotspots;
    public byte                        pad;
  }

  private struct SetSnareHeightData
  {
    public float                       snare_height;
  }

  /// <summary>
  /// Two flag bytes followed by the two float fractions.
  /// </summary>
  private struct SetSongLoopingData
  {
    public byte                        loop;
    public byte                        restart;
    public float                       start_frac;
    public float                       end_frac;
  }

  private struct SetSongTimeScaleData
  {
    public float                       time_scale;
  }

  private struct SetSyncOffsetData
  {
    public int                         sync_offset;
  }

  private struct SetThreeFootMarkersData
  {
    public byte                        on;
    public byte                        pad;
  }

  private struct SetTvOffsetData
  {
    public int                         tv_offset;
  }

  private struct SetVolumeData
  {
    public VolumeType                  type;
    public byte                        vol;
  }

  private struct SkipToSongData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      name;
  }

  private struct SongPlayData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      name;
    public float                       time_scale;
  }

  private struct SongStartedData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      name;
    public float                       duration;
  }

  private struct StartPlaylistData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      name;
  }

  /// <summary>
  /// Progress arrives as a single byte, copied straight into the upload percentage.
  /// </summary>
  private struct TransferFileProgressData
  {
    public byte                        progress;
    public byte                        pad;
  }

  private struct UnloadSfxData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      file_name;
  }

  private struct VoiceLoadingProgressData
  {
    public int                         perc;
  }

  private struct WiFiAddAndJoinData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      ssid;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      password;
  }

  private struct WiFiForgetData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      ssid;
  }

  private struct WiFiJoinData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      ssid;
  }

  private struct WiFiSetForceApconData
  {
    public byte                        on;
    public byte                        pad;
  }

  /// <summary>
  /// The active network and three stored SSIDs, each a 64-character field, copied into
  /// m_active_ssid and m_ssid.
  /// </summary>
  private struct WiFiSsidsData
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      active;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      ssid0;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      ssid1;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string                      ssid2;
  }
}
