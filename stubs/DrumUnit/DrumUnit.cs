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

public partial class DrumUnit
{
  const int DISCOVERY_PORT = 35847;
  const int TCP_PORT = 5314;
  const int UDP_PORT = 5315;
  const int APP_UDP_PORT = 5316;

  static readonly string[] s_subfolders = { "drumkits", "pieces", "songs", "recordings", "midi_maps", "spritekits", "temp" };
  static readonly JsonSerializerOptions s_json_options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

  // The message types it reads and sends (Elronia2.MessageType).
  const byte SERVER_REQUEST_SYNC = 9;
  const byte CLIENT_BEGIN_CACHE_FILE_INFOS = 15;
  const byte CLIENT_BEGIN_DRUMKIT_INFOS = 18;
  const byte CLIENT_BEGIN_PIECE_INFOS = 21;
  const byte CLIENT_BEGIN_SONG_INFOS = 24;
  const byte CLIENT_BEGIN_RECORDING_INFOS = 28;
  const byte CLIENT_BEGIN_MIDI_MAP_INFOS = 33;
  const byte CLIENT_SYNC_SETTINGS = 37;
  const byte CLIENT_MEMORY_SIZES = 42;
  const byte CLIENT_STATS = 43;

  // The app->unit messages: name and payload bytes after the type byte (the Marshal.SizeOf of the
  // struct Elronia2 sends with it, 0 for messages without one).
  static readonly Dictionary<byte, (string name, int size)> s_server_messages = new Dictionary<byte, (string name, int size)>
  {
    { 0, ("RECEIVE_FILE_FROM_CLIENT", 72) },         // ReceiveFileFromClientData
    { 1, ("RECEIVE_FILE_CHUNK_FROM_CLIENT", 4096) }, // ReceiveFileChunkData
    { 2, ("CANCEL_RECEIVE_FROM_CLIENT", 0) },
    { 4, ("INSTALLATION_COMPLETE", 6) },             // InstallationCompleteData
    { 5, ("SEND_FILE_TO_CLIENT", 64) },              // SendFileToClientData
    { 8, ("CANCEL_SEND_TO_CLIENT", 0) },
    { 9, ("REQUEST_SYNC", 0) },
    { 44, ("LOAD_DRUMKIT", 64) },                     // LoadDrumkitData
    { 45, ("SONG_PLAY", 68) },                        // SongPlayData
    { 46, ("SONG_STOP", 0) },
    { 47, ("LOAD_PLAYLIST", 4) },                     // LoadPlaylistData
    { 48, ("RESEND_PLAYLIST", 0) },
    { 49, ("CLEAR_PLAYLIST", 0) },
    { 50, ("ADD_SONG", 68) },                         // AddSongData
    { 51, ("DELETE_FILE", 64) },                      // DeleteFileData
    { 52, ("DELETE_DRUMKIT", 64) },                   // DeleteDrumkitData
    { 53, ("DELETE_PIECE", 68) },                     // DeletePieceData
    { 54, ("UPDATE_PLAYLISTS", 0) },
    { 55, ("SAVE_PLAYLIST", 4) },                     // SavePlaylistData
    { 56, ("START_PLAYLIST", 64) },                   // StartPlaylistData
    { 57, ("STOP_PLAYLIST", 0) },
    { 58, ("PAUSE_PLAYLIST", 0) },
    { 59, ("RESUME_PLAYLIST", 0) },
    { 60, ("SKIP_TO_SONG", 64) },                     // SkipToSongData
    { 61, ("SKIP_TO_PREV_SONG", 0) },
    { 62, ("SKIP_TO_NEXT_SONG", 0) },
    { 63, ("SET_SONG_TIME_SCALE", 4) },               // SetSongTimeScaleData
    { 64, ("SET_SONG_LOOPING", 12) },                 // SetSongLoopingData
    { 65, ("METRONOME_START", 52) },                  // MetronomeStartData
    { 66, ("METRONOME_START_NO_SAVE", 8) },           // MetronomeStartNoSaveData
    { 67, ("METRONOME_STOP", 0) },
    { 68, ("RECORDING_START", 64) },                  // RecordingStartData
    { 69, ("RECORDING_STOP", 0) },
    { 70, ("PLAYBACK_START", 64) },                   // PlaybackStartData
    { 71, ("PLAYBACK_STOP", 0) },
    { 72, ("LESSON_START", 88) },                     // LessonStartData
    { 73, ("LESSON_STOP", 0) },
    { 74, ("LOAD_MIDI_MAP", 64) },                    // LoadMidiMapData
    { 75, ("SAVE_MIDI_MAP", 64) },                    // SaveMidiMapData
    { 76, ("UPDATE_MIDI_MAP", 196) },                 // UpdateMidiMapData
    { 77, ("PLAY_UI_SFX", 2) },                       // PlayUiSfxData
    { 78, ("SAVE_WAV", 64) },                         // SaveWavData
    { 79, ("CANCEL_SAVE_WAV", 0) },
    { 80, ("SET_VOLUME", 2) },                        // SetVolumeData
    { 81, ("SET_DSP", 28) },                          // SetDspData
    { 82, ("SET_LED", 2) },                           // SetLedData
    { 83, ("SET_LEFTY", 2) },                         // SetLeftyData
    { 84, ("SET_AUTO_SYNC_OFFSET", 2) },              // SetAutoSyncOffsetData
    { 85, ("SET_SYNC_OFFSET", 4) },                   // SetSyncOffsetData
    { 86, ("SET_A2R_PREFIX", 64) },                   // SetA2rPrefixData
    { 87, ("SET_NICKNAME", 32) },                     // SetNicknameData
    { 88, ("SET_SNARE_HEIGHT", 4) },
    { 89, ("SET_MIN_HAND_SPEED_PX", 4) },
    { 90, ("SET_MIN_FOOT_SPEED_PX", 4) },
    { 91, ("SET_HAND_SPEED_SCALE", 4) },
    { 92, ("SET_DOMINANT_FOOT_SPEED_SCALE", 4) },
    { 93, ("SET_OTHER_FOOT_SPEED_SCALE", 4) },
    { 94, ("SET_OVERRIDE_RIMSHOT_THRESHOLD", 2) },
    { 95, ("SET_RIMSHOT_SPEED_THRESHOLD", 4) },
    { 96, ("SET_MAX_HIT_DISTANCE", 4) },
    { 97, ("SET_CLUTCH_OPENNESS", 4) },
    { 98, ("SET_MIN_TIME_BETWEEN_HITS", 4) },
    { 99, ("SET_OVERHIT_SPEED_FRAC", 4) },
    { 100, ("SET_SHOW_HOTSPOTS", 2) },
    { 101, ("SET_MUTE", 2) },
    { 102, ("KEEP_ALIVE", 0) },
    { 103, ("WIFI_ADD_AND_JOIN", 128) },               // WiFiAddAndJoinData
    { 104, ("WIFI_JOIN", 64) },                        // WiFiJoinData
    { 105, ("WIFI_FORGET", 64) },                      // WiFiForgetData
    { 106, ("WIFI_SET_FORCE_APCON", 2) },              // WiFiSetForceApconData
    { 107, ("START_PAIRING", 0) },
    { 108, ("STOP_PAIRING", 0) },
    { 109, ("START_RLE_STREAMING", 0) },
    { 110, ("STOP_RLE_STREAMING", 0) },
    { 113, ("EDIT_KIT", 136) },                        // EditKitData
    { 114, ("SET_CHECK_HAND_DISTANCE", 2) },
    { 115, ("SET_FOOT_SPACING", 4) },
    { 117, ("SET_GESTURES", 2) },
    { 118, ("SET_CHOKING", 2) },
    { 119, ("SET_MP4_60FPS", 2) },
    { 120, ("SET_MP4_MBLUR_SAMPLES", 2) },
    { 121, ("SET_THREE_FOOT_MARKERS", 2) },
    { 122, ("SET_BLUETOOTH_AUTOCONNECT", 2) },
    { 124, ("SET_COUNTRY_CODE", 4) },                  // SetCountryCodeData
    { 125, ("SET_TV_OFFSET", 4) },
    { 126, ("LOAD_SFX", 64) },                         // LoadSfxData
    { 127, ("PLAY_SFX", 68) },                         // PlaySfxData
    { 128, ("UNLOAD_SFX", 64) },                       // UnloadSfxData
    { 130, ("SAVE_MINIGAME_SCORE", 40) },              // SaveMinigameScoreData
  };

  // What each SET_* message changes in the settings, read from its payload.
  static readonly Dictionary<byte, Action<BinaryReader, Settings>> s_setters = new Dictionary<byte, Action<BinaryReader, Settings>>
  {
    { 87, (r, s) => s.nickname = ReadFixedString(r, 32) },     // SET_NICKNAME
    { 124, (r, s) => s.country_code = ReadFixedString(r, 4) }, // SET_COUNTRY_CODE
    { 82, (r, s) => { if (r.ReadByte() == 2) s.lasers = r.ReadByte(); } }, // SET_LED: LASER_LED only
    { 83, (r, s) => s.lefty = r.ReadByte() },                  // SET_LEFTY
    { 84, (r, s) => s.auto_sync_offset = r.ReadByte() },       // SET_AUTO_SYNC_OFFSET
    { 85, (r, s) => s.sync_offset = r.ReadInt32() },           // SET_SYNC_OFFSET
    { 86, (r, s) => s.a2r_prefix = ReadFixedString(r, 64) },   // SET_A2R_PREFIX
    { 106, (r, s) => s.force_apcon = r.ReadByte() },           // WIFI_SET_FORCE_APCON
    { 117, (r, s) => s.gestures = r.ReadByte() },              // SET_GESTURES
    { 118, (r, s) => s.choking = r.ReadByte() },               // SET_CHOKING
    { 119, (r, s) => s.mp4_60fps = r.ReadByte() },             // SET_MP4_60FPS
    { 120, (r, s) => s.mp4_mblur_samples = r.ReadByte() },     // SET_MP4_MBLUR_SAMPLES
    { 122, (r, s) => s.bluetooth_autoconnect = r.ReadByte() }, // SET_BLUETOOTH_AUTOCONNECT
    { 125, (r, s) => s.tv_offset = r.ReadInt32() },            // SET_TV_OFFSET
    { 80, (r, s) =>                                            // SET_VOLUME: type, volume
      {
        int type = r.ReadByte(), vol = r.ReadByte();
        switch (type)
        {
          case 0: s.master_volume = vol; break;
          case 1: s.drums_volume = vol; break;
          case 2: s.song_volume = vol; break;
          case 3: s.metronome_volume = vol; break;
          case 4: s.bluetooth_volume = vol; break;
          case 5: s.ui_volume = vol; break;
        }
      } },
    { 81, (r, s) =>                                            // SET_DSP
      {
        s.reverb = r.ReadSingle();
        s.room_size = r.ReadSingle();
        s.reverberance = r.ReadSingle();
        s.dsp_effect = r.ReadInt32();
        s.time_scale_mean = r.ReadSingle();
        s.time_scale_variance = r.ReadSingle();
        s.multi_trigger_effect = r.ReadInt32();
      } },
    { 88, (r, s) => s.snare_height = r.ReadSingle() },                 // SET_SNARE_HEIGHT
    { 89, (r, s) => s.min_hand_speed_px = r.ReadSingle() },            // SET_MIN_HAND_SPEED_PX
    { 90, (r, s) => s.min_foot_speed_px = r.ReadSingle() },            // SET_MIN_FOOT_SPEED_PX
    { 91, (r, s) => s.hand_speed_scale = r.ReadSingle() },             // SET_HAND_SPEED_SCALE
    { 92, (r, s) => s.dominant_foot_speed_scale = r.ReadSingle() },    // SET_DOMINANT_FOOT_SPEED_SCALE
    { 93, (r, s) => s.other_foot_speed_scale = r.ReadSingle() },       // SET_OTHER_FOOT_SPEED_SCALE
    { 94, (r, s) => s.override_rimshot_threshold = r.ReadByte() },     // SET_OVERRIDE_RIMSHOT_THRESHOLD
    { 95, (r, s) => s.rimshot_speed_threshold = r.ReadSingle() },      // SET_RIMSHOT_SPEED_THRESHOLD
    { 96, (r, s) => s.max_hit_distance = r.ReadSingle() },             // SET_MAX_HIT_DISTANCE
    { 97, (r, s) => s.clutch_openness = r.ReadSingle() },              // SET_CLUTCH_OPENNESS
    { 98, (r, s) => s.min_time_between_hits = r.ReadSingle() },        // SET_MIN_TIME_BETWEEN_HITS
    { 99, (r, s) => s.overhit_speed_frac = r.ReadSingle() },           // SET_OVERHIT_SPEED_FRAC
    { 100, (r, s) => s.show_hotspots = r.ReadByte() },                 // SET_SHOW_HOTSPOTS
    { 114, (r, s) => s.check_hand_distance = r.ReadByte() },           // SET_CHECK_HAND_DISTANCE
    { 115, (r, s) => s.foot_spacing = r.ReadSingle() },                // SET_FOOT_SPACING
    { 121, (r, s) => s.three_foot_markers = r.ReadByte() },            // SET_THREE_FOOT_MARKERS
  };

  // What the unit keeps in settings.json: every field of SyncSettingsData plus the stats counters
  // and the hand-distance check.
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
    public string country_code = "-";
    public string player_id = Random.Shared.Next(0x10000000).ToString("x7");
    public string wifi_active = "HomeNetwork";
    public string[] wifi_saved = { "HomeNetwork", "", "" };
    public byte check_hand_distance = 1; // not in SyncSettingsData: the app turns it off only for a while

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
  readonly object m_send_lock = new object();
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
    SeedKits();
    SeedSongs();
    WritePresetMidiMap();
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
    var listener = m_listener;
    m_accept_thread = StartThread(() => AcceptLoop(listener));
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
    if (parts[0] == "pair")
      EndPairing("paired");
    else if (parts[0] == "hit" && parts.Length == 4 && int.TryParse(parts[1], out idx) && byte.TryParse(parts[2], out limb)
        && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out speed))
      Hit(idx, limb, speed);
    else if (!KitCommand(parts) && !PlayCommand(parts))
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
    writer.Write(HitTime());
    writer.Write(speed);
    writer.Write(limb);
    writer.Write((byte)0);
    writer.Write((ushort)0);
    m_udp_socket.SendTo(stream.ToArray(), m_app_udp_ep);
    Played(stream.ToArray());
    Log("hit " + idx + " " + limb + " " + speed.ToString(CultureInfo.InvariantCulture) + " sent");
  }

  // Messages go out whole, whichever thread sends them.
  void Send(Socket client, byte[] data)
  {
    lock (m_send_lock)
      client.Send(data);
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

  // Takes the listener it was started with: Stop drops m_listener while a connection may still be being taken.
  void AcceptLoop(TcpListener listener)
  {
    while (true)
    {
      Socket client;
      try { client = listener.AcceptSocket(); }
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
    var session = Stopwatch.StartNew();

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
            (string name, int size) message;
            msg = new byte[s_server_messages.TryGetValue(type, out message) ? message.size : 0];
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
    EndSession(session);
    Log("app disconnected");
  }

  void HandleMessage(Socket client, byte type, byte[] payload)
  {
    lock (m_lock) m_received.Add((type, payload));
    (string name, int size) message;
    var name = s_server_messages.TryGetValue(type, out message) ? message.name : "UNKNOWN";
    Log("recv " + type + " " + name);
    KitMessage(client, type, payload);
    ChallengeMessage(type, payload);
    LessonMessage(type, payload);
    SendFileMessage(client, type, payload);
    ExportMessage(client, type, payload);
    EditKitMessage(type, payload);
    SongTimeMessage(type, payload);

    HandleMidiMap(client, type, payload);
    Action<BinaryReader, Settings> setter;
    if (HandleFileMessage(client, type, payload)) { }
    else if (HandlePlayMessage(client, type, payload)) { }
    else if (type == SERVER_REQUEST_SYNC)
      Send(client, BuildSync());
    else if (HandleConfigMessage(client, name, payload))
      return;
    else if (s_setters.TryGetValue(type, out setter))
    {
      lock (m_lock)
      {
        setter(new BinaryReader(new MemoryStream(payload)), m_settings);
        SaveSettings();
      }
    }
  }

  // Everything the app needs to be synced, with CLIENT_SYNC_SETTINGS after the infos since it marks
  // the app as SYNCED, then the minigame scores (submitting one needs the player id it carries).
  byte[] BuildSync()
  {
    var stream = new MemoryStream();
    var w = new BinaryWriter(stream);

    WriteInfos(w, CLIENT_BEGIN_CACHE_FILE_INFOS, ListFiles("spritekits", "*"), file => w.Write((int)file.Length));
    WriteKindInfos(w, CLIENT_BEGIN_DRUMKIT_INFOS);
    WriteKindInfos(w, CLIENT_BEGIN_PIECE_INFOS);
    WriteInfos(w, CLIENT_BEGIN_RECORDING_INFOS, ListFiles("recordings", "*.a2r"), file => w.Write((int)file.Length));
    WriteKindInfos(w, CLIENT_BEGIN_MIDI_MAP_INFOS);

    lock (m_lock)
    {
      w.Write(CLIENT_STATS);
      WriteStats(w, m_settings);
    }

    WriteMemorySizes(w, true, true, true, true);

    WriteActiveMidiMap(w);
    lock (m_lock)
    {
      w.Write(CLIENT_WIFI_SSIDS);
      WriteSsids(w, m_settings);
      w.Write(CLIENT_SYNC_SETTINGS);
      WriteSyncSettings(w, m_settings);
    }
    WriteMinigameScores(w);

    Log("sync sent");
    return stream.ToArray();
  }

  // BEGIN_x_INFOS, one ADD_x_INFO per file (its name, then what write_info adds), END_x_INFOS: the
  // three types follow each other.
  static void WriteInfos(BinaryWriter w, byte begin, FileInfo[] files, Action<FileInfo> write_info)
  {
    w.Write(begin);
    foreach (var file in files)
    {
      w.Write((byte)(begin + 1));
      WriteFixedString(w, file.Name, 64);
      write_info(file);
    }
    w.Write((byte)(begin + 2));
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

  static string ReadFixedString(BinaryReader r, int size)
  {
    var bytes = r.ReadBytes(size);
    int len = Array.IndexOf(bytes, (byte)0);
    return Encoding.UTF8.GetString(bytes, 0, len < 0 ? size : len);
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
    // written whole beside it, then moved over it: a unit stopped while writing keeps its last settings
    File.WriteAllText(SettingsPath() + ".new", JsonSerializer.Serialize(m_settings, s_json_options));
    File.Move(SettingsPath() + ".new", SettingsPath(), true);
  }
}
