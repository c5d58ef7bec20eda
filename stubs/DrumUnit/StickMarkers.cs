// Stand-in for the drum unit's stick markers, as far as the snare-height auto-set needs them:
// `markers LSX LSY LSZ RSX RSY RSZ` typed at the unit sends one MarkersPacket (92 bytes) with the
// two stick tips' positions, sticks and hands pointing straight ahead, the feet at rest and the
// hi-hat closed.
using System.IO;
using System.Threading;

public partial class DrumUnit
{
  int m_markers_packet_idx;

  public void SendStickMarkers(float[] tips)
  {
    var stream = new MemoryStream();
    var w = new BinaryWriter(stream);
    w.Write(new byte[] { (byte)'A', (byte)'E', (byte)'R', 1 });
    w.Write((uint)Interlocked.Increment(ref m_markers_packet_idx));
    for (int stick = 0; stick < 2; stick++)
    {
      w.Write(tips[3 * stick]);
      w.Write(tips[3 * stick + 1]);
      w.Write(tips[3 * stick + 2]);
      w.Write(new byte[16]); // stick dx, dy and hand dx, dy
    }
    w.Write(new byte[4]);    // lf_idx0, lf_idx1, rf_idx0, rf_idx1
    w.Write(new byte[24]);   // lf_frac, lf_y, rf_frac, rf_y, openness, song_time
    m_udp_socket.SendTo(stream.ToArray(), m_app_udp_ep);
    Log("markers sent");
  }
}
