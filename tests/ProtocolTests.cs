using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

// The wire format that the unit speaks: Elronia2's structs through Sockets.StructToBytes and
// Sockets.BytesToStruct.
public class ProtocolTests
{
    /// <summary>
    /// Both flags are needed so non-public nested structs are found as well.
    /// </summary>
    static Type Nested(string name) => typeof(Elronia2).GetNestedType(name, BindingFlags.NonPublic | BindingFlags.Public);

    /// <summary>
    /// The struct type is known only at run time, so the generic method is closed through
    /// reflection.
    /// </summary>
    static byte[] ToBytes(object value) =>
        (byte[])typeof(Sockets).GetMethod("StructToBytes").MakeGenericMethod(value.GetType()).Invoke(null, new[] { value });

    static object FromBytes(Type type, byte[] bytes) =>
        typeof(Sockets).GetMethod("BytesToStruct").MakeGenericMethod(type).Invoke(null, new object[] { bytes });

    /// <summary>
    /// SetValue on the boxed struct changes the value inside the box. An unboxed copy would miss
    /// the change.
    /// </summary>
    static void Set(ref object boxed, string field, object value) => boxed.GetType().GetField(field).SetValue(boxed, value);
    static object Get(object boxed, string field) => boxed.GetType().GetField(field).GetValue(boxed);

    [Fact]
    public void SyncSettingsRoundTripKeepsFixedLengthStringsAndFieldOffsets()
    {
        var type = Nested("SyncSettingsData");
        object data = Activator.CreateInstance(type);
        Set(ref data, "drumkit_name", "Rock.a2k");
        Set(ref data, "nickname", new string('n', 40));
        Set(ref data, "tempo", 96.5f);
        Set(ref data, "country_code", "NZ");
        Set(ref data, "player_id", "abc1234");

        var bytes = ToBytes(data);
        Assert.Equal(Marshal.SizeOf(type), bytes.Length);
        // The kit name starts the struct as 64 NUL-padded bytes; the tempo follows the two names.
        Assert.Equal("Rock.a2k", Encoding.ASCII.GetString(bytes, 0, 8));
        Assert.Equal(0, bytes[8]);
        // Offset 128 is the two 64-byte name fields before the tempo: 64 + 64.
        Assert.Equal(96.5f, BitConverter.ToSingle(bytes, 128));

        var back = FromBytes(type, bytes);
        Assert.Equal("Rock.a2k", Get(back, "drumkit_name"));
        // A 32-byte field holds at most 31 characters and its terminator.
        Assert.Equal(new string('n', 31), Get(back, "nickname"));
        Assert.Equal("NZ", Get(back, "country_code"));
        Assert.Equal("abc1234", Get(back, "player_id"));
        Assert.Equal(96.5f, Get(back, "tempo"));
    }

    [Fact]
    public void HitPacketIsReadFromTheUnitsByteLayout()
    {
        // 'A','E','R',0, packet index, piece index, timestamp, speed, limb, openness.
        var bytes = new byte[24];
        // Only 3 bytes are written, so bytes[3] stays 0 and serves as the tag's terminator.
        Encoding.ASCII.GetBytes("AER").CopyTo(bytes, 0);
        // The literal 7u matches packet_idx as an unsigned value. A boxed int 7 would not equal
        // it.
        BitConverter.GetBytes(7u).CopyTo(bytes, 4);
        BitConverter.GetBytes(3).CopyTo(bytes, 8);
        BitConverter.GetBytes(1.25f).CopyTo(bytes, 12);
        BitConverter.GetBytes(5f).CopyTo(bytes, 16);
        // Bytes 21 to 23 stay zero.
        bytes[20] = (byte)Elronia2.Limb.RIGHT_FOOT;

        var type = Nested("HitDrumPacket");
        // 24 bytes means no fields or padding beyond offsets 0 to 20 plus three bytes.
        Assert.Equal(24, Marshal.SizeOf(type));
        var hit = FromBytes(type, bytes);
        Assert.Equal(7u, Get(hit, "packet_idx"));
        Assert.Equal(3, Get(hit, "idx"));
        Assert.Equal(5f, Get(hit, "speed"));
        Assert.Equal(Elronia2.Limb.RIGHT_FOOT, Get(hit, "limb"));
    }

    [Fact]
    public void MidiMapArraysRoundTrip()
    {
        var map = new Elronia2.UpdateMidiMapData
        {
            normal_note = new byte[29], accent_note = new byte[29], speed_threshold = new float[29], choke_note = new byte[4], channel = 9
        };
        map.normal_note[28] = 36;
        map.speed_threshold[0] = 0.75f;
        map.choke_note[3] = 49;

        // This struct is public, so the generic methods are called directly.
        var back = Sockets.BytesToStruct<Elronia2.UpdateMidiMapData>(Sockets.StructToBytes(map));
        Assert.Equal(36, back.normal_note[28]);
        Assert.Equal(0.75f, back.speed_threshold[0]);
        Assert.Equal(49, back.choke_note[3]);
        Assert.Equal(9, back.channel);
    }
}
