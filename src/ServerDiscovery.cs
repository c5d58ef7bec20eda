/*
 * Finds a device on the local network by UDP broadcast and records its IP address and version
 * bytes. Reset clears the results and restarts WaitForDiscovery. Each round of that coroutine
 * sends "AERO" from a fresh socket per broadcast address, waits for a reply or the timeout, then
 * closes the sockets. Replies arrive in ReceiveCallback, and once it sets m_server_ip the loop
 * ends. Broadcast addresses come from an override setting, the interface list, host DNS addresses
 * or the limited broadcast address, in that order.
 */
using UnityEngine;
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Debug = UnityEngine.Debug;

public class ServerDiscovery : MonoBehaviour
{
    /// <summary>
    /// Requests go to this port; replies may come from any port.
    /// </summary>
    private readonly int PORT = 35847;
    /// <summary>
    /// Used both as the wait per round and as each socket's receive timeout.
    /// </summary>
    private readonly int TIMEOUT = 3000; // ms

    private string m_server_ip;
    /// <summary>
    /// -1 until a reply arrives; Reset restores all three to -1.
    /// </summary>
    private int m_firmware_version = -1;          // set only if new firmware is running
    private int m_min_required_app_version = -1;
    private int m_min_required_app_version_vr = -1;

    /// <summary>
    /// Passed as the async state of BeginReceiveFrom so the callback can find its socket, endpoint
    /// and buffer.
    /// </summary>
    private struct ClientState {
        public Socket socket;
        public EndPoint ep;
        public byte[] buf;
    }

    public string GetServerIp() {
        return m_server_ip;
    }

    public int GetFirmwareVersion() {
        return m_firmware_version;
    }

    public int GetMinRequiredAppVersion() {
        return m_min_required_app_version;
    }

    public int GetMinRequiredAppVersionVR() {
        return m_min_required_app_version_vr;
    }

    public void Reset() {
        // The string-based StartCoroutine below is what lets this name-based StopCoroutine end a
        // running search before a new one starts.
        StopCoroutine("WaitForDiscovery");
        m_server_ip = null;
        m_firmware_version = -1;
        m_min_required_app_version = -1;
        m_min_required_app_version_vr = -1;
        StartCoroutine("WaitForDiscovery");
    }

    public void Start() {
        Reset();
    }

    IEnumerator WaitForDiscovery()
    {
        while (m_server_ip == null)
        {
            Socket[] sockets = CheckForServer();

            // A round ends after TIMEOUT ms of real time or as soon as a reply sets the IP.
            float wait_duration = Time.realtimeSinceStartup + TIMEOUT / 1000.0f;
            yield return new WaitWhile(() => Time.realtimeSinceStartup < wait_duration && m_server_ip == null);

            // Closing ends pending receives; their callbacks then throw ObjectDisposedException,
            // which ReceiveCallback ignores. Null entries are sockets whose creation threw.
            foreach (Socket socket in sockets)
            {
                if (socket != null) socket.Close();
            }
        }
    }

    Socket[] CheckForServer()
    {
        IPAddress[] broadcast_addrs = GetBroadcastAddresses();

        Socket[] sockets = new Socket[broadcast_addrs.Length];

        int i = 0;
        foreach (var broadcast_addr in broadcast_addrs)
        {
            // Server sock
            IPEndPoint server_ep = new IPEndPoint(IPAddress.Any, 0);        // accepts any server port

            // Send "AERO" request to broadcast address
            IPEndPoint broadcast_ep = new IPEndPoint(broadcast_addr, PORT);
            try
            {
                // Bound to an ephemeral port; broadcast is enabled and multicast loopback disabled
                // before the 4-byte request is sent.
                sockets[i] = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                sockets[i].Bind(server_ep);
                sockets[i].SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                sockets[i].SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, 0);
                sockets[i].SendTo(new byte[] { (byte) 'A', (byte) 'E', (byte) 'R', (byte) 'O' }, broadcast_ep);
            }
            catch(Exception e)
            {
                Debug.Log("CheckForServer exception: " + e.ToString());
            }
            Debug.Log("Discovery client sent \"AERO\" to " + broadcast_ep);

            // Wait for "A" response
            var state = new ClientState();
            state.socket = sockets[i++];
            try
            {
                state.ep = new IPEndPoint(IPAddress.Any, 0);
                state.buf = new byte[256];
                state.socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, TIMEOUT);
                // Receives up to 256 bytes asynchronously; the result is handled in
                // ReceiveCallback.
                state.socket.BeginReceiveFrom(state.buf, 0, state.buf.Length, SocketFlags.None, ref state.ep, new AsyncCallback(ReceiveCallback), state);
            }
            catch(Exception e)
            {
                Debug.Log("CheckForServer exception: " + e.ToString());
            }
        }
        return sockets;
    }

    /// <summary>
    /// Called by the socket's async completion, outside Unity's main loop. Only a 4-byte reply
    /// starting with 'A' is accepted: byte 2 is the firmware version, byte 3 the minimum app
    /// version, and byte 1 the VR minimum, used only when firmware is above 2, otherwise 0.
    /// </summary>
    void ReceiveCallback(IAsyncResult ar) 
    {
        try 
        {
            var state = (ClientState)ar.AsyncState;
            int len = state.socket.EndReceiveFrom(ar, ref state.ep);
            if (len == 4 && state.buf[0] == (byte)'A')
            {
                m_firmware_version = state.buf[2];
                m_min_required_app_version = state.buf[3];
                m_min_required_app_version_vr = m_firmware_version > 2 ? state.buf[1] : 0;
                Debug.Log("Discovery client received [A,"+m_min_required_app_version_vr+","+m_firmware_version+","+m_min_required_app_version+"] from " + state.ep);
                m_server_ip = state.ep.ToString().Split(':')[0];
            }
        }
        catch(ObjectDisposedException) 
        {
        }
        catch(Exception e)
        {
            Debug.Log("ReceiveCallback exception: " + e.ToString());
        }
    }

    /// <summary>
    /// The setting ELRONIA_DISCOVERY_ADDRESS points discovery at that one address. Without it, tries
    /// the interface list first, then the host's DNS addresses with class-based masks, and as a last
    /// resort the limited broadcast address.
    /// </summary>
    IPAddress[] GetBroadcastAddresses() {
        string address = Environment.GetEnvironmentVariable("ELRONIA_DISCOVERY_ADDRESS");
        if (!string.IsNullOrEmpty(address)) {
            // Used as given, without any mask arithmetic.
            return new IPAddress[] { IPAddress.Parse(address) };
        }
        IPAddress[] ips = null;
        // Failures in either lookup are caught without logging and treated like an empty result.
        RunSafe(() => ips = GetBroadcastAddressesFromNetworkInterfaces(), false);
        if (ips == null || ips.Length < 1) {
            RunSafe(() => ips = GetBroadcastAddressesFromHostEntry(), false);
        }
        if (ips == null || ips.Length < 1) {
            ips = new IPAddress[] { IPAddress.Broadcast };
        }
        return ips;
    }

    IPAddress[] GetBroadcastAddressesFromNetworkInterfaces() {
        var broadcastAddresses = new List<IPAddress>();
        // Only interfaces that are up and are Wi-Fi or Ethernet are scanned.
        foreach (var netIf in NetworkInterface.GetAllNetworkInterfaces().Where(nif => nif.OperationalStatus == OperationalStatus.Up).Where(nif => nif.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || nif.NetworkInterfaceType == NetworkInterfaceType.Ethernet))
        {
            foreach (var unicastIpInfo in netIf.GetIPProperties().UnicastAddresses)
            {
                var ip = unicastIpInfo.Address;
                if (ip.AddressFamily == AddressFamily.InterNetwork && ToBroadcastAddress(ref ip, unicastIpInfo.IPv4Mask))
                {
                    broadcastAddresses.Add(ip);
                }
            }
        }
        return broadcastAddresses.ToArray();
    }

    IPAddress[] GetBroadcastAddressesFromHostEntry() {
        var broadcastAddresses = new List<IPAddress>();
        foreach (var ipInfo in Dns.GetHostEntry(Dns.GetHostName()).AddressList) {
            if (ipInfo.AddressFamily == AddressFamily.InterNetwork) {
                IPAddress mask = GetDefaultSubnetMask(ipInfo);
                if (mask != null) {
                    var ip = ipInfo;
                    if (ToBroadcastAddress(ref ip, mask)) {
                        broadcastAddresses.Add(ip);
                    }
                }
            }
        }
        // The limited broadcast address is appended only when at least one address was derived, so
        // an empty list still falls through to the last resort.
        if (broadcastAddresses.Count > 0) {
            broadcastAddresses.Add(IPAddress.Broadcast);
        }
        return broadcastAddresses.ToArray();
    }

    bool ToBroadcastAddress(ref IPAddress ip, IPAddress subnetMask) {
        if (ip.AddressFamily != AddressFamily.InterNetwork || subnetMask.AddressFamily != AddressFamily.InterNetwork) {
            return false;
        }
        var ipBytes = ip.GetAddressBytes();
        var maskBytes = subnetMask.GetAddressBytes();
        for (int i = 0; i < 4; i++) {
            ipBytes[i] = (byte)(~maskBytes[i] | ipBytes[i]);
        }
        ip = new IPAddress(ipBytes);
        return true;
    }

    IPAddress GetDefaultSubnetMask(IPAddress ip) {
        if (ip.AddressFamily != AddressFamily.InterNetwork) {
            return null;
        }
        IPAddress mask;
        // Classful masks by first byte: 0 to 127 gives /8, 128 to 191 gives /16, 192 to 223 gives
        // /24; 224 and above get no mask, so those addresses are skipped.
        byte firstByte = ip.GetAddressBytes()[0];
        if (firstByte >= 0 && firstByte <= 127) {
            mask = new IPAddress(new byte[] { 255, 0, 0, 0 });
        } else if (firstByte >= 128 && firstByte <= 191) {
            mask = new IPAddress(new byte[] { 255, 255, 0, 0 });
        } else if (firstByte >= 192 && firstByte <= 223) {
            mask = new IPAddress(new byte[] { 255, 255, 255, 0 });
        } else {
            mask = null;
        }
        return mask;
    }

    /// <summary>
    /// Returns whether the action completed; an exception is caught and logged only when
    /// logException is true.
    /// </summary>
    bool RunSafe(Action action, bool logException = true) {
        try {
            action();
            return true;
        } catch (Exception e) {
            if (logException) {
                Debug.LogException(e);
            }
            return false;
        }
    }
}
