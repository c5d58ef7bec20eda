// Stand-in for the drum unit: speaks the unit's side of the protocol in src/Elronia2.cs,
// src/Sockets.cs and src/ServerDiscovery.cs on 127.0.0.1. A plain stand-in: it plays no sound and
// tracks nothing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

public class DrumUnit
{
  const int DISCOVERY_PORT = 35847;
  const int TCP_PORT = 5314;
  const int UDP_PORT = 5315;
  const int APP_UDP_PORT = 5316;

  static readonly string[] s_subfolders = { "drumkits", "pieces", "songs", "recordings", "midi_maps", "spritekit_cache", "temp" };
  static readonly JsonSerializerOptions s_json_options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

  enum MessageType : byte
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
  }

  // Payload bytes after the type byte of each app->unit message: the Marshal.SizeOf of the struct
  // Elronia2 sends with it, 0 for messages without one.
  static readonly Dictionary<MessageType, int> s_payload_sizes = new Dictionary<MessageType, int>
  {
    { MessageType.SERVER_RECEIVE_FILE_FROM_CLIENT, 72 },         // ReceiveFileFromClientData
    { MessageType.SERVER_RECEIVE_FILE_CHUNK_FROM_CLIENT, 4096 }, // ReceiveFileChunkData
    { MessageType.SERVER_CANCEL_RECEIVE_FROM_CLIENT, 0 },
    { MessageType.SERVER_INSTALLATION_COMPLETE, 6 },             // InstallationCompleteData
    { MessageType.SERVER_SEND_FILE_TO_CLIENT, 64 },              // SendFileToClientData
    { MessageType.SERVER_CANCEL_SEND_TO_CLIENT, 0 },
    { MessageType.SERVER_REQUEST_SYNC, 0 },
    { MessageType.SERVER_LOAD_DRUMKIT, 64 },                     // LoadDrumkitData
    { MessageType.SERVER_SONG_PLAY, 68 },                        // SongPlayData
    { MessageType.SERVER_SONG_STOP, 0 },
    { MessageType.SERVER_LOAD_PLAYLIST, 4 },                     // LoadPlaylistData
    { MessageType.SERVER_RESEND_PLAYLIST, 0 },
    { MessageType.SERVER_CLEAR_PLAYLIST, 0 },
    { MessageType.SERVER_ADD_SONG, 68 },                         // AddSongData
    { MessageType.SERVER_DELETE_FILE, 64 },                      // DeleteFileData
    { MessageType.SERVER_DELETE_DRUMKIT, 64 },                   // DeleteDrumkitData
    { MessageType.SERVER_DELETE_PIECE, 68 },                     // DeletePieceData
    { MessageType.SERVER_UPDATE_PLAYLISTS, 0 },
    { MessageType.SERVER_SAVE_PLAYLIST, 4 },                     // SavePlaylistData
    { MessageType.SERVER_START_PLAYLIST, 64 },                   // StartPlaylistData
    { MessageType.SERVER_STOP_PLAYLIST, 0 },
    { MessageType.SERVER_PAUSE_PLAYLIST, 0 },
    { MessageType.SERVER_RESUME_PLAYLIST, 0 },
    { MessageType.SERVER_SKIP_TO_SONG, 64 },                     // SkipToSongData
    { MessageType.SERVER_SKIP_TO_PREV_SONG, 0 },
    { MessageType.SERVER_SKIP_TO_NEXT_SONG, 0 },
    { MessageType.SERVER_SET_SONG_TIME_SCALE, 4 },               // SetSongTimeScaleData
    { MessageType.SERVER_SET_SONG_LOOPING, 12 },                 // SetSongLoopingData
    { MessageType.SERVER_METRONOME_START, 52 },                  // MetronomeStartData
    { MessageType.SERVER_METRONOME_START_NO_SAVE, 8 },           // MetronomeStartNoSaveData
    { MessageType.SERVER_METRONOME_STOP, 0 },
    { MessageType.SERVER_RECORDING_START, 64 },                  // RecordingStartData
    { MessageType.SERVER_RECORDING_STOP, 0 },
    { MessageType.SERVER_PLAYBACK_START, 64 },                   // PlaybackStartData
    { MessageType.SERVER_PLAYBACK_STOP, 0 },
    { MessageType.SERVER_LESSON_START, 88 },                     // LessonStartData
    { MessageType.SERVER_LESSON_STOP, 0 },
    { MessageType.SERVER_LOAD_MIDI_MAP, 64 },                    // LoadMidiMapData
    { MessageType.SERVER_SAVE_MIDI_MAP, 64 },                    // SaveMidiMapData
    { MessageType.SERVER_UPDATE_MIDI_MAP, 196 },                 // UpdateMidiMapData
    { MessageType.SERVER_PLAY_UI_SFX, 2 },                       // PlayUiSfxData
    { MessageType.SERVER_SAVE_WAV, 64 },                         // SaveWavData
    { MessageType.SERVER_CANCEL_SAVE_WAV, 0 },
    { MessageType.SERVER_SET_VOLUME, 2 },                        // SetVolumeData
    { MessageType.SERVER_SET_DSP, 28 },                          // SetDspData
    { MessageType.SERVER_SET_LED, 2 },                           // SetLedData
    { MessageType.SERVER_SET_LEFTY, 2 },                         // SetLeftyData
    { MessageType.SERVER_SET_AUTO_SYNC_OFFSET, 2 },              // SetAutoSyncOffsetData
    { MessageType.SERVER_SET_SYNC_OFFSET, 4 },                   // SetSyncOffsetData
    { MessageType.SERVER_SET_A2R_PREFIX, 64 },                   // SetA2rPrefixData
    { MessageType.SERVER_SET_NICKNAME, 32 },                     // SetNicknameData
    { MessageType.SERVER_SET_SNARE_HEIGHT, 4 },
    { MessageType.SERVER_SET_MIN_HAND_SPEED_PX, 4 },
    { MessageType.SERVER_SET_MIN_FOOT_SPEED_PX, 4 },
    { MessageType.SERVER_SET_HAND_SPEED_SCALE, 4 },
    { MessageType.SERVER_SET_DOMINANT_FOOT_SPEED_SCALE, 4 },
    { MessageType.SERVER_SET_OTHER_FOOT_SPEED_SCALE, 4 },
    { MessageType.SERVER_SET_OVERRIDE_RIMSHOT_THRESHOLD, 2 },
    { MessageType.SERVER_SET_RIMSHOT_SPEED_THRESHOLD, 4 },
    { MessageType.SERVER_SET_MAX_HIT_DISTANCE, 4 },
    { MessageType.SERVER_SET_CLUTCH_OPENNESS, 4 },
    { MessageType.SERVER_SET_MIN_TIME_BETWEEN_HITS, 4 },
    { MessageType.SERVER_SET_OVERHIT_SPEED_FRAC, 4 },
    { MessageType.SERVER_SET_SHOW_HOTSPOTS, 2 },
    { MessageType.SERVER_SET_MUTE, 2 },
    { MessageType.SERVER_KEEP_ALIVE, 0 },
    { MessageType.SERVER_WIFI_ADD_AND_JOIN, 128 },               // WiFiAddAndJoinData
    { MessageType.SERVER_WIFI_JOIN, 64 },                        // WiFiJoinData
    { MessageType.SERVER_WIFI_FORGET, 64 },                      // WiFiForgetData
    { MessageType.SERVER_WIFI_SET_FORCE_APCON, 2 },              // WiFiSetForceApconData
    { MessageType.SERVER_START_PAIRING, 0 },
    { MessageType.SERVER_STOP_PAIRING, 0 },
    { MessageType.SERVER_START_RLE_STREAMING, 0 },
    { MessageType.SERVER_STOP_RLE_STREAMING, 0 },
    { MessageType.SERVER_EDIT_KIT, 136 },                        // EditKitData
    { MessageType.SERVER_SET_CHECK_HAND_DISTANCE, 2 },
    { MessageType.SERVER_SET_FOOT_SPACING, 4 },
    { MessageType.SERVER_SET_GESTURES, 2 },
    { MessageType.SERVER_SET_CHOKING, 2 },
    { MessageType.SERVER_SET_MP4_60FPS, 2 },
    { MessageType.SERVER_SET_MP4_MBLUR_SAMPLES, 2 },
    { MessageType.SERVER_SET_THREE_FOOT_MARKERS, 2 },
    { MessageType.SERVER_SET_BLUETOOTH_AUTOCONNECT, 2 },
    { MessageType.SERVER_SET_COUNTRY_CODE, 4 },                  // SetCountryCodeData
    { MessageType.SERVER_SET_TV_OFFSET, 4 },
    { MessageType.SERVER_LOAD_SFX, 64 },                         // LoadSfxData
    { MessageType.SERVER_PLAY_SFX, 68 },                         // PlaySfxData
    { MessageType.SERVER_UNLOAD_SFX, 64 },                       // UnloadSfxData
    { MessageType.SERVER_SAVE_MINIGAME_SCORE, 40 },              // SaveMinigameScoreData
  };

  // What the unit keeps in settings.json: every field of SyncSettingsData plus the stats counters.
  public class Settings
  {
    public string drumkit_name = "Default.a2k";
    public string midi_map_name = "Default.a2m";
    public float tempo = 120.0f;
    public int beats_per_bar = 4;
    public int subdivs_per_beat = 1;
    public float swing = 0.0f;
    public byte gap_bars_enabled = 0;
    public byte beat_dropout_enabled = 0;
    public byte gradual_dropout = 0;
    public byte tempo_changer_enabled = 0;
    public int num_gap_bars = 1;
    public float beat_dropout_prob = 0.5f;
    public float dropout_prob_step = 0.1f;
    public float min_tempo = 60.0f;
    public float max_tempo = 180.0f;
    public float tempo_step = 5.0f;
    public int num_repetitions = 4;
    public int master_volume = 80;
    public int drums_volume = 80;
    public int song_volume = 80;
    public int metronome_volume = 80;
    public int bluetooth_volume = 80;
    public int ui_volume = 80;
    public float reverb = 0.3f;
    public byte lasers = 1;
    public byte human_click = 0;
    public byte lefty = 0;
    public byte force_apcon = 0;
    public int sync_offset = 0;
    public string a2r_prefix = "rec";
    public string nickname = "Player";
    public float snare_height = 0.65f;
    public float min_hand_speed_px = 1.0f;
    public float min_foot_speed_px = 1.0f;
    public float hand_speed_scale = 1.0f;
    public float dominant_foot_speed_scale = 1.0f;
    public float other_foot_speed_scale = 1.0f;
    public float rimshot_speed_threshold = 5.0f;
    public float max_hit_distance = 0.15f;
    public float clutch_openness = 0.5f;
    public float min_time_between_hits = 0.03f;
    public float overhit_speed_frac = 0.9f;
    public float foot_spacing = 0.3f;
    public float room_size = 0.5f;
    public float reverberance = 0.5f;
    public int dsp_effect = 0;
    public float time_scale_mean = 1.0f;
    public float time_scale_variance = 0.0f;
    public int multi_trigger_effect = 0;
    public int tv_offset = 0;
    public byte auto_sync_offset = 0;
    public byte override_rimshot_threshold = 0;
    public byte show_hotspots = 0;
    public byte gestures = 1;
    public byte choking = 1;
    public byte mp4_60fps = 0;
    public byte mp4_mblur_samples = 1;
    public byte three_foot_markers = 0;
    public byte bluetooth_autoconnect = 0;
    public string country_code = "";
    public string player_id = Random.Shared.Next(0x10000000).ToString("x7");

    public uint num_sessions = 0;
    public float total_time = 0.0f;
    public float last_session_duration = 0.0f;
    public float longest_session_duration = 0.0f;
    public uint num_lh = 0;
    public uint num_rh = 0;
    public uint num_lf = 0;
    public uint num_rf = 0;
  }

  string m_folder;
  int m_firmware_version;
  int m_min_app_version;
  int m_min_app_version_vr;

  readonly object m_lock = new object();
  List<(byte type, byte[] payload)> m_received = new List<(byte type, byte[] payload)>();
  Settings m_settings;
  Stopwatch m_clock = new Stopwatch();
  int m_hit_packet_idx;
  volatile IPEndPoint m_app_udp_ep;

  Socket m_discovery_socket;
  Socket m_udp_socket;
  TcpListener m_listener;
  Socket m_client;
  Thread m_discovery_thread;
  Thread m_udp_thread;
  Thread m_accept_thread;
  Thread m_client_thread;

  public DrumUnit(string folder, int firmware_version = 6, int min_app_version = 7, int min_app_version_vr = 5)
  {
    m_folder = folder;
    m_firmware_version = firmware_version;
    m_min_app_version = min_app_version;
    m_min_app_version_vr = min_app_version_vr;
  }

  public static DrumUnit FromEnvironment()
  {
    var folder = Environment.GetEnvironmentVariable("DRUMUNIT_DIR");
    if (string.IsNullOrEmpty(folder))
      folder = Path.Combine(Directory.GetCurrentDirectory(), "drumunit");
    return new DrumUnit(folder, EnvInt("DRUMUNIT_FIRMWARE", 6), EnvInt("DRUMUNIT_APP_MIN", 7), EnvInt("DRUMUNIT_APP_MIN_VR", 5));
  }

  static int EnvInt(string name, int default_value)
  {
    int value;
    return int.TryParse(Environment.GetEnvironmentVariable(name), out value) ? value : default_value;
  }

  public bool IsClientConnected
  {
    get { lock (m_lock) return m_client != null; }
  }

  public List<(byte type, byte[] payload)> GetReceived()
  {
    lock (m_lock) return new List<(byte type, byte[] payload)>(m_received);
  }

  public void Start()
  {
    foreach (var subfolder in s_subfolders)
      Directory.CreateDirectory(Path.Combine(m_folder, subfolder));
    LoadSettings();

    m_clock.Restart();
    m_hit_packet_idx = 0;
    m_app_udp_ep = new IPEndPoint(IPAddress.Loopback, APP_UDP_PORT);

    m_discovery_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    m_discovery_socket.Bind(new IPEndPoint(IPAddress.Loopback, DISCOVERY_PORT));
    m_udp_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    m_udp_socket.Bind(new IPEndPoint(IPAddress.Loopback, UDP_PORT));
    m_listener = new TcpListener(IPAddress.Loopback, TCP_PORT);
    m_listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
    m_listener.Start();

    m_discovery_thread = StartThread(DiscoveryLoop);
    m_udp_thread = StartThread(UdpLoop);
    m_accept_thread = StartThread(AcceptLoop);
    Log("drum unit started in " + Path.GetFullPath(m_folder) + " (firmware " + m_firmware_version + ")");
  }

  public void Stop()
  {
    if (m_listener == null)
      return;
    m_listener.Stop();
    m_listener = null;
    m_accept_thread.Join();
    m_discovery_socket.Close();
    m_discovery_thread.Join();
    m_udp_socket.Close();
    m_udp_thread.Join();
    CloseClient();
    Log("drum unit stopped");
  }

  public bool Command(string line)
  {
    var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0)
      return true;
    if (parts[0] == "quit")
      return false;

    int idx;
    byte limb;
    float speed;
    if (parts[0] == "hit" && parts.Length == 4 && int.TryParse(parts[1], out idx) && byte.TryParse(parts[2], out limb)
        && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out speed))
      Hit(idx, limb, speed);
    else
      Log("unknown command");
    return true;
  }

  // Sends a HitDrumPacket (24 bytes) to the app's UDP endpoint.
  public void Hit(int idx, byte limb, float speed)
  {
    var stream = new MemoryStream();
    var writer = new BinaryWriter(stream);
    writer.Write(new byte[] { (byte)'A', (byte)'E', (byte)'R', 0 });
    writer.Write((uint)Interlocked.Increment(ref m_hit_packet_idx));
    writer.Write(idx);
    writer.Write((float)m_clock.Elapsed.TotalSeconds);
    writer.Write(speed);
    writer.Write(limb);
    writer.Write((byte)0);
    writer.Write((ushort)0);
    m_udp_socket.SendTo(stream.ToArray(), m_app_udp_ep);
    Log("hit " + idx + " " + limb + " " + speed.ToString(CultureInfo.InvariantCulture) + " sent");
  }

  static Thread StartThread(ThreadStart loop)
  {
    var thread = new Thread(loop);
    thread.IsBackground = true;
    thread.Start();
    return thread;
  }

  static void Log(string line)
  {
    Console.WriteLine(line);
  }

  void DiscoveryLoop()
  {
    var buf = new byte[256];
    try
    {
      while (true)
      {
        EndPoint sender_ep = new IPEndPoint(IPAddress.Any, 0);
        int len = m_discovery_socket.ReceiveFrom(buf, ref sender_ep);
        if (len == 4 && Encoding.ASCII.GetString(buf, 0, 4) == "AERO")
        {
          m_discovery_socket.SendTo(new byte[] { (byte)'A', (byte)m_min_app_version_vr, (byte)m_firmware_version, (byte)m_min_app_version }, sender_ep);
          Log("discovery answered to " + sender_ep);
        }
      }
    }
    catch (SocketException) { }
    catch (ObjectDisposedException) { }
  }

  // Keep-alive packets ('A','E','R','2', packet_idx) are echoed back unchanged.
  void UdpLoop()
  {
    var buf = new byte[256];
    try
    {
      while (true)
      {
        EndPoint sender_ep = new IPEndPoint(IPAddress.Any, 0);
        int len = m_udp_socket.ReceiveFrom(buf, ref sender_ep);
        if (len >= 8 && buf[0] == 'A' && buf[1] == 'E' && buf[2] == 'R' && buf[3] == '2')
        {
          m_app_udp_ep = (IPEndPoint)sender_ep;
          m_udp_socket.SendTo(buf, len, SocketFlags.None, sender_ep);
        }
      }
    }
    catch (SocketException) { }
    catch (ObjectDisposedException) { }
  }

  void AcceptLoop()
  {
    while (true)
    {
      Socket client;
      try { client = m_listener.AcceptSocket(); }
      catch (SocketException) { return; }
      catch (ObjectDisposedException) { return; }
      catch (InvalidOperationException) { return; }

      CloseClient();
      client.NoDelay = true;
      lock (m_lock) m_client = client;
      Log("app connected from " + client.RemoteEndPoint);
      m_client_thread = StartThread(() => ClientLoop(client));
    }
  }

  void CloseClient()
  {
    Socket client;
    lock (m_lock)
    {
      client = m_client;
      m_client = null;
    }
    if (client != null)
    {
      try { client.Shutdown(SocketShutdown.Both); }
      catch (SocketException) { }
      client.Close();
    }
    if (m_client_thread != null)
      m_client_thread.Join();
    m_client_thread = null;
  }

  // Reads type byte + fixed-size payload messages; a payload may be split across reads and one
  // read may hold several messages.
  void ClientLoop(Socket client)
  {
    lock (m_lock)
    {
      m_settings.num_sessions++;
      SaveSettings();
    }

    var buf = new byte[8192];
    byte type = 0;
    byte[] msg = null;
    int msg_pos = 0;
    try
    {
      while (true)
      {
        int len = client.Receive(buf);
        if (len <= 0)
          break;
        int i = 0;
        while (i < len)
        {
          if (msg == null)
          {
            type = buf[i++];
            int size;
            msg = new byte[s_payload_sizes.TryGetValue((MessageType)type, out size) ? size : 0];
            msg_pos = 0;
          }
          int count = Math.Min(msg.Length - msg_pos, len - i);
          Buffer.BlockCopy(buf, i, msg, msg_pos, count);
          i += count;
          msg_pos += count;
          if (msg_pos == msg.Length)
          {
            HandleMessage(client, type, msg);
            msg = null;
          }
        }
      }
    }
    catch (SocketException) { }
    catch (ObjectDisposedException) { }

    lock (m_lock)
    {
      if (m_client == client)
        m_client = null;
    }
    client.Close();
    Log("app disconnected");
  }

  void HandleMessage(Socket client, byte type, byte[] payload)
  {
    lock (m_lock) m_received.Add((type, payload));
    var name = s_payload_sizes.ContainsKey((MessageType)type) ? ((MessageType)type).ToString().Substring("SERVER_".Length) : "UNKNOWN";
    Log("recv " + type + " " + name);

    if (type == (byte)MessageType.SERVER_REQUEST_SYNC)
      client.Send(BuildSync());
  }

  // Everything the app needs to be synced, with CLIENT_SYNC_SETTINGS last since it marks the app
  // as SYNCED.
  byte[] BuildSync()
  {
    var stream = new MemoryStream();
    var w = new BinaryWriter(stream);

    w.Write((byte)MessageType.CLIENT_BEGIN_CACHE_FILE_INFOS);
    foreach (var file in ListFiles("spritekit_cache", "*"))
    {
      w.Write((byte)MessageType.CLIENT_ADD_CACHE_FILE_INFO);
      WriteFixedString(w, file.Name, 64);
      w.Write((int)file.Length);
    }
    w.Write((byte)MessageType.CLIENT_END_CACHE_FILE_INFOS);

    w.Write((byte)MessageType.CLIENT_BEGIN_DRUMKIT_INFOS);
    foreach (var file in ListFiles("drumkits", "*.a2k"))
    {
      w.Write((byte)MessageType.CLIENT_ADD_DRUMKIT_INFO);
      WriteFixedString(w, file.Name, 64);
      WriteFixedString(w, ReadFirstLine(file), 64);
      w.Write((int)file.Length);
      w.Write(new byte[4]); // is_preset, pad0-2
    }
    w.Write((byte)MessageType.CLIENT_END_DRUMKIT_INFOS);

    w.Write((byte)MessageType.CLIENT_BEGIN_PIECE_INFOS);
    foreach (var file in ListFiles("pieces", "*.a2p"))
    {
      w.Write((byte)MessageType.CLIENT_ADD_PIECE_INFO);
      WriteFixedString(w, file.Name, 64);
      w.Write((int)file.Length);
      w.Write(new byte[4]); // is_preset, pad0-2
    }
    w.Write((byte)MessageType.CLIENT_END_PIECE_INFOS);

    w.Write((byte)MessageType.CLIENT_BEGIN_SONG_INFOS);
    foreach (var file in ListFiles("songs", "*"))
    {
      w.Write((byte)MessageType.CLIENT_ADD_SONG_INFO);
      WriteFixedString(w, file.Name, 64);
      w.Write((int)file.Length);
      w.Write(0.0f);
      w.Write(new byte[] { 1, 0, 0, 0 }); // enabled, pad0-2
    }
    w.Write((byte)MessageType.CLIENT_END_SONG_INFOS);

    w.Write((byte)MessageType.CLIENT_BEGIN_RECORDING_INFOS);
    foreach (var file in ListFiles("recordings", "*.a2r"))
    {
      w.Write((byte)MessageType.CLIENT_ADD_RECORDING_INFO);
      WriteFixedString(w, file.Name, 64);
      w.Write((int)file.Length);
    }
    w.Write((byte)MessageType.CLIENT_END_RECORDING_INFOS);

    w.Write((byte)MessageType.CLIENT_BEGIN_MIDI_MAP_INFOS);
    foreach (var file in ListFiles("midi_maps", "*"))
    {
      w.Write((byte)MessageType.CLIENT_ADD_MIDI_MAP_INFO);
      WriteFixedString(w, file.Name, 64);
      w.Write(new byte[4]); // is_preset, pad0-2
    }
    w.Write((byte)MessageType.CLIENT_END_MIDI_MAP_INFOS);

    lock (m_lock)
    {
      w.Write((byte)MessageType.CLIENT_STATS);
      WriteStats(w, m_settings);
    }

    w.Write((byte)MessageType.CLIENT_MEMORY_SIZES);
    w.Write(FolderSize("drumkits"));
    w.Write(FolderSize("pieces"));
    w.Write(FolderSize("recordings"));
    w.Write(FolderSize("songs"));
    w.Write(new DriveInfo(Path.GetFullPath(m_folder)).AvailableFreeSpace);

    lock (m_lock)
    {
      w.Write((byte)MessageType.CLIENT_SYNC_SETTINGS);
      WriteSyncSettings(w, m_settings);
    }

    Log("sync sent");
    return stream.ToArray();
  }

  FileInfo[] ListFiles(string subfolder, string pattern)
  {
    return new DirectoryInfo(Path.Combine(m_folder, subfolder)).GetFiles(pattern).OrderBy(f => f.Name, StringComparer.Ordinal).ToArray();
  }

  long FolderSize(string subfolder)
  {
    return new DirectoryInfo(Path.Combine(m_folder, subfolder)).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
  }

  static string ReadFirstLine(FileInfo file)
  {
    using (var reader = new StreamReader(file.FullName))
      return reader.ReadLine() ?? "";
  }

  // A ByValTStr field: at most size - 1 bytes of text, then NULs up to size.
  static void WriteFixedString(BinaryWriter w, string s, int size)
  {
    var bytes = Encoding.UTF8.GetBytes(s ?? "");
    int len = Math.Min(bytes.Length, size - 1);
    w.Write(bytes, 0, len);
    w.Write(new byte[size - len]);
  }

  // StatsData (52 bytes); the current session has just started, so its fields are 0.
  static void WriteStats(BinaryWriter w, Settings s)
  {
    w.Write(s.num_sessions);
    w.Write(s.total_time);
    w.Write(s.last_session_duration);
    w.Write(s.longest_session_duration);
    w.Write(s.num_lh);
    w.Write(s.num_rh);
    w.Write(s.num_lf);
    w.Write(s.num_rf);
    w.Write(0.0f);
    w.Write(new byte[16]);
  }

  // SyncSettingsData (408 bytes).
  static void WriteSyncSettings(BinaryWriter w, Settings s)
  {
    WriteFixedString(w, s.drumkit_name, 64);
    WriteFixedString(w, s.midi_map_name, 64);
    w.Write(s.tempo);
    w.Write(s.beats_per_bar);
    w.Write(s.subdivs_per_beat);
    w.Write(s.swing);
    w.Write(s.gap_bars_enabled);
    w.Write(s.beat_dropout_enabled);
    w.Write(s.gradual_dropout);
    w.Write(s.tempo_changer_enabled);
    w.Write(s.num_gap_bars);
    w.Write(s.beat_dropout_prob);
    w.Write(s.dropout_prob_step);
    w.Write(s.min_tempo);
    w.Write(s.max_tempo);
    w.Write(s.tempo_step);
    w.Write(s.num_repetitions);
    w.Write(s.master_volume);
    w.Write(s.drums_volume);
    w.Write(s.song_volume);
    w.Write(s.metronome_volume);
    w.Write(s.bluetooth_volume);
    w.Write(s.ui_volume);
    w.Write(s.reverb);
    w.Write(s.lasers);
    w.Write(s.human_click);
    w.Write(s.lefty);
    w.Write(s.force_apcon);
    w.Write(s.sync_offset);
    WriteFixedString(w, s.a2r_prefix, 64);
    WriteFixedString(w, s.nickname, 32);
    w.Write(s.snare_height);
    w.Write(s.min_hand_speed_px);
    w.Write(s.min_foot_speed_px);
    w.Write(s.hand_speed_scale);
    w.Write(s.dominant_foot_speed_scale);
    w.Write(s.other_foot_speed_scale);
    w.Write(s.rimshot_speed_threshold);
    w.Write(s.max_hit_distance);
    w.Write(s.clutch_openness);
    w.Write(s.min_time_between_hits);
    w.Write(s.overhit_speed_frac);
    w.Write(s.foot_spacing);
    w.Write(s.room_size);
    w.Write(s.reverberance);
    w.Write(s.dsp_effect);
    w.Write(s.time_scale_mean);
    w.Write(s.time_scale_variance);
    w.Write(s.multi_trigger_effect);
    w.Write(s.tv_offset);
    w.Write(s.auto_sync_offset);
    w.Write(s.override_rimshot_threshold);
    w.Write(s.show_hotspots);
    w.Write(s.gestures);
    w.Write(s.choking);
    w.Write(s.mp4_60fps);
    w.Write(s.mp4_mblur_samples);
    w.Write(s.three_foot_markers);
    w.Write(s.bluetooth_autoconnect);
    WriteFixedString(w, s.country_code, 4);
    WriteFixedString(w, s.player_id, 8);
    w.Write(new byte[3]); // pad0-2
  }

  string SettingsPath()
  {
    return Path.Combine(m_folder, "settings.json");
  }

  void LoadSettings()
  {
    lock (m_lock)
    {
      if (File.Exists(SettingsPath()))
        m_settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath()), s_json_options);
      else
      {
        m_settings = new Settings();
        SaveSettings();
      }
    }
  }

  void SaveSettings()
  {
    File.WriteAllText(SettingsPath(), JsonSerializer.Serialize(m_settings, s_json_options));
  }
}
