// The drum unit stand-in's part for the Config panel: its Wi-Fi networks, Bluetooth pairing, and the
// camera stream (a synthetic image of the limbs' lights, run-length encoded, with their markers).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

public partial class DrumUnit
{
  const byte CLIENT_WIFI_SSIDS = 38;
  const byte CLIENT_PAIRING_COMPLETED = 39;
  const byte CLIENT_RECEIVE_RLE_CHUNK_FROM_SERVER = 111;
  const byte CLIENT_SCREENSPACE_MARKERS = 112;
  const int CAMERA_WIDTH = 920;
  const int CAMERA_HEIGHT = 720;
  const string HOTSPOT = "ap-con";

  // How long a pairing waits for a device before it ends unpaired.
  public float m_pairing_seconds = 60;
  Timer m_pairing_timer;
  volatile bool m_streaming;

  bool HandleConfigMessage(Socket client, string name, byte[] payload)
  {
    var r = new BinaryReader(new MemoryStream(payload));
    switch (name)
    {
      case "WIFI_ADD_AND_JOIN":
      case "WIFI_JOIN":
        {
          var ssid = ReadFixedString(r, 64);
          lock (m_lock)
          {
            // A new network goes first in the saved list, pushing out the oldest.
            if (name == "WIFI_ADD_AND_JOIN" && !m_settings.wifi_saved.Contains(ssid))
              m_settings.wifi_saved = new[] { ssid }.Concat(m_settings.wifi_saved.Take(2)).ToArray();
            m_settings.wifi_active = ssid;
            SaveSettings();
          }
          SwitchNetwork(client);
          return true;
        }

      case "WIFI_FORGET":
        {
          var ssid = ReadFixedString(r, 64);
          bool was_active;
          lock (m_lock)
          {
            m_settings.wifi_saved = m_settings.wifi_saved.Where(s => s != ssid).Concat(new[] { "" }).Take(3).ToArray();
            was_active = m_settings.wifi_active == ssid;
            if (was_active)
              m_settings.wifi_active = HOTSPOT;
            SaveSettings();
          }
          if (was_active)
            SwitchNetwork(client);
          else
            SendSsids(client);
          return true;
        }

      case "START_PAIRING":
        m_pairing_timer?.Dispose();
        m_pairing_timer = new Timer(_ => EndPairing("timed out"), null, (int)(m_pairing_seconds * 1000), Timeout.Infinite);
        Log("pairing for " + m_pairing_seconds + " s (type `pair` to pair a device)");
        return true;

      case "STOP_PAIRING":
        m_pairing_timer?.Dispose();
        m_pairing_timer = null;
        Log("pairing stopped");
        return true;

      case "START_RLE_STREAMING":
        if (!m_streaming)
        {
          m_streaming = true;
          StartThread(() => StreamCamera(client));
        }
        return true;

      case "STOP_RLE_STREAMING":
        m_streaming = false;
        return true;
    }
    return false;
  }

  // Ends a pairing (a device paired, or the time ran out) with PAIRING_COMPLETED.
  void EndPairing(string how)
  {
    if (m_pairing_timer == null)
      return;
    m_pairing_timer.Dispose();
    m_pairing_timer = null;
    Socket client;
    lock (m_lock) client = m_client;
    if (client != null)
      Send(client, new[] { CLIENT_PAIRING_COMPLETED });
    Log("pairing " + how);
  }

  void SendSsids(Socket client)
  {
    var stream = new MemoryStream();
    var w = new BinaryWriter(stream);
    w.Write(CLIENT_WIFI_SSIDS);
    lock (m_lock) WriteSsids(w, m_settings);
    Send(client, stream.ToArray());
  }

  // WiFiSsidsData: the active network and the three saved ones.
  static void WriteSsids(BinaryWriter w, Settings s)
  {
    WriteFixedString(w, s.wifi_active, 64);
    foreach (var ssid in s.wifi_saved)
      WriteFixedString(w, ssid, 64);
  }

  // Joining another network drops the app's connection; the unit is found again on its new one.
  void SwitchNetwork(Socket client)
  {
    SendSsids(client);
    Log("switching to network " + m_settings.wifi_active);
    try { client.Shutdown(SocketShutdown.Both); }
    catch (SocketException) { }
  }

  // About five frames a second until STOP_RLE_STREAMING or the app goes: each frame the lights of the
  // hands and feet as white disks on black, then their SCREENSPACE_MARKERS.
  void StreamCamera(Socket client)
  {
    var clock = System.Diagnostics.Stopwatch.StartNew();
    try
    {
      while (m_streaming && IsClientConnected)
      {
        float t = (float)clock.Elapsed.TotalSeconds;
        var hands = new[] { (x: 320 + 40 * MathF.Sin(3 * t), y: 300 + 60 * MathF.Cos(3 * t)), (x: 600 - 40 * MathF.Sin(3 * t), y: 300 - 60 * MathF.Cos(3 * t)) };
        var feet = new[] { (x: 350f, y: 650f), (x: 460f, y: 650f), (x: 570f, y: 650f) };
        const float hand_radius = 12, foot_radius = 8;

        var white = new bool[CAMERA_WIDTH * CAMERA_HEIGHT];
        foreach (var (x, y, radius) in hands.Select(h => (h.x, h.y, hand_radius)).Concat(feet.Select(f => (f.x, f.y, foot_radius))))
          for (int py = (int)(y - radius); py <= y + radius; py++)
            for (int px = (int)(x - radius); px <= x + radius; px++)
              if ((px - x) * (px - x) + (py - y) * (py - y) <= radius * radius)
                white[py * CAMERA_WIDTH + px] = true;

        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        var runs = EncodeRuns(white);
        for (int i = 0; i < runs.Count; i += 64)
        {
          w.Write(CLIENT_RECEIVE_RLE_CHUNK_FROM_SERVER);
          foreach (var run in runs.GetRange(i, 64))
            w.Write(run);
        }
        w.Write(CLIENT_SCREENSPACE_MARKERS);
        foreach (var (x, y) in hands)
        {
          w.Write(x);
          w.Write(y);
          w.Write(2 * hand_radius);
        }
        foreach (var (x, y) in feet)
        {
          w.Write(x);
          w.Write(y);
        }
        Send(client, stream.ToArray());
        Thread.Sleep(200);
      }
    }
    catch (SocketException) { }
    catch (ObjectDisposedException) { }
    m_streaming = false;
    Log("camera stream stopped");
  }

  // Run lengths that alternate black and white, starting with black; a run too long for 16 bits is
  // split by an empty run of the other colour, and empty runs fill the last chunk of 64.
  static List<ushort> EncodeRuns(bool[] white)
  {
    var runs = new List<ushort>();
    bool color = false;
    int length = 0;
    foreach (var pixel in white)
    {
      if (pixel != color)
      {
        runs.Add((ushort)length);
        color = pixel;
        length = 0;
      }
      else if (length == ushort.MaxValue)
      {
        runs.Add(ushort.MaxValue);
        runs.Add(0);
        length = 0;
      }
      length++;
    }
    runs.Add((ushort)length);
    while (runs.Count % 64 != 0)
      runs.Add(0);
    return runs;
  }
}
