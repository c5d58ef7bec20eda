// Stand-in for the drum unit, its firmware update and the files it sends: SEND_FILE_TO_CLIENT
// answers RECEIVE_FILE_FROM_SERVER (the size, -1 for a file it lacks) and the file in chunks; the
// update that INSTALLATION_COMPLETE with update_firmware installs is update.tar and update.sig in
// its folder (as a firmware package sends them): the tar holds a file "version" with the new
// firmware version, the sig is the tar's SHA-256 in hex. Installing it "reboots" the unit: it
// drops the app's connection and answers discovery with the new version.
using System;
using System.Formats.Tar;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;

public partial class DrumUnit
{
  const byte SERVER_SEND_FILE_TO_CLIENT = 5;
  const byte CLIENT_RECEIVE_FILE_FROM_SERVER = 6;
  const byte CLIENT_RECEIVE_FILE_CHUNK_FROM_SERVER = 7;

  void SendFileMessage(Socket client, byte type, byte[] payload)
  {
    if (type != SERVER_SEND_FILE_TO_CLIENT)
      return;
    var name = ReadFixedString(new BinaryReader(new MemoryStream(payload)), 64);
    var path = FolderPath(name);
    var data = path != null && File.Exists(path) ? File.ReadAllBytes(path) : null;
    var stream = new MemoryStream();
    var w = new BinaryWriter(stream);
    w.Write(CLIENT_RECEIVE_FILE_FROM_SERVER);
    w.Write(data == null ? -1 : data.Length);
    // ReceiveFileChunkData: 4092 bytes of data, then how many of them count.
    for (int pos = 0; data != null && pos < data.Length; pos += 4092)
    {
      int count = Math.Min(4092, data.Length - pos);
      w.Write(CLIENT_RECEIVE_FILE_CHUNK_FROM_SERVER);
      w.Write(data, pos, count);
      w.Write(new byte[4092 - count]);
      w.Write(count);
    }
    Send(client, stream.ToArray());
    Log(data == null ? "no file to send: " + name : "sent " + name);
  }

  void InstallFirmware(Socket client)
  {
    var tar_path = Path.Combine(m_folder, "update.tar");
    var sig_path = Path.Combine(m_folder, "update.sig");
    if (!File.Exists(tar_path) || !File.Exists(sig_path))
    {
      Log("no firmware update to install");
      return;
    }
    var tar = File.ReadAllBytes(tar_path);
    bool signed = File.ReadAllText(sig_path).Trim().Equals(Convert.ToHexString(SHA256.HashData(tar)), StringComparison.OrdinalIgnoreCase);
    int version = signed ? TarVersion(tar) : -1;
    File.Delete(tar_path);
    File.Delete(sig_path);
    if (version < 0)
    {
      Log("firmware update refused: " + (signed ? "no version in update.tar" : "update.sig does not match update.tar"));
      return;
    }
    m_firmware_version = version;
    Log("firmware v" + version + " installed, rebooting");
    try { client.Shutdown(SocketShutdown.Both); }
    catch (SocketException) { }
  }

  // The number in the tar's "version" file; -1 where there is none.
  static int TarVersion(byte[] tar)
  {
    var reader = new TarReader(new MemoryStream(tar));
    for (var entry = reader.GetNextEntry(); entry != null; entry = reader.GetNextEntry())
    {
      int version;
      if (entry.Name == "version" && entry.DataStream != null && int.TryParse(new StreamReader(entry.DataStream).ReadToEnd().Trim(), out version))
        return version;
    }
    return -1;
  }
}
