/*
 * Keeps one TCP connection and one UDP socket open to a server whose IP comes from the
 * ServerDiscovery component on the same object. Each frame, Update retries the connect while TCP
 * is down. WaitForConnection finishes the handshake, then opens UDP and sets m_ready. From then
 * on, each frame reads framed TCP messages, flushes queued writes and drains UDP packets. Any
 * failed TCP read or write calls Reconnect, which tears everything down so that Update starts
 * again from discovery.
 */
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Runtime.InteropServices;

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Client-side socket manager. Manages connecting and disconnecting to the server, and writing and reading data.
/// </summary>
[RequireComponent(typeof(ServerDiscovery))]
public class Sockets : MonoBehaviour
{
	//
	// Inter-class references.
	//

	const int UDP_SERVER_PORT = 5315;
	const int UDP_CLIENT_PORT = 5316;

	/// <summary>
	/// Set by Update from discovery and cleared by Disconnect; while it is null, Connect and
	/// SendPacket do nothing.
	/// </summary>
	string 					m_server_ip 				= null;
	ServerDiscovery 		m_server_discovery 			= null;
	Socket 					m_tcp_socket 				= null;
	Socket 					m_udp_socket				= null;
	/// <summary>
	/// Seconds since the last connect attempt; Update retries once this passes 2.0.
	/// </summary>
	float 					m_try_connect_time 			= 0.0f;
	List<byte> 				m_tcp_write_list 			= new List<byte>();
	byte[] 					m_tcp_read_buf 				= new byte[5 * 1024];
	bool 					m_ready						= false;
	/// <summary>
	/// TCP read framing state, kept across ReadData calls so that a message can be split over
	/// several receives.
	/// </summary>
	byte					m_msg_type					= 0;
	int 					m_msg_len 					= 0;
	bool					m_need_msg_type 			= true;
	List<byte>  			m_msg						= new List<byte>();
	byte[] 					m_udp_buf 					= new byte[256];


	// Delegates/events.

	public delegate void ConnectionHandler(bool connected);
	/// <summary>
	/// Must return the payload length in bytes for a message type; 0 means the type byte alone is
	/// the whole message.
	/// </summary>
	public delegate int TcpMessageSizeHandler(byte type);
	public delegate void TcpMessageHandler(byte type, byte[] buf);
	public delegate void UdpMessageHandler(byte[] buf);

	ConnectionHandler 		m_connection_handler		= null;
	TcpMessageSizeHandler 	m_tcp_message_size_handler 	= null;
	TcpMessageHandler 		m_tcp_message_handler		= null;
	UdpMessageHandler 		m_udp_message_handler 		= null;

    //
    // Public functions.
    //

    public void 			SetConnectionHandler(ConnectionHandler handler) { m_connection_handler = handler; }
	public void 			SetTcpMessageSizeHandler(TcpMessageSizeHandler handler) { m_tcp_message_size_handler = handler; }
    public void 			SetTcpMessageHandler(TcpMessageHandler handler) { m_tcp_message_handler = handler; }
	public void 			SetUdpMessageHandler(UdpMessageHandler handler) { m_udp_message_handler = handler; }

    /// <summary>
    /// m_ready is only set after WaitForConnection has also opened UDP, so a bare socket connect
    /// isn't enough.
    /// </summary>
    public bool 			IsConnected() { return m_tcp_socket != null && m_tcp_socket.Connected && m_ready; }
    public string 			GetServerIp() { return m_server_ip; }
    public int 				GetFirmwareVersion() { return m_server_discovery.GetFirmwareVersion(); }
    public int 				GetMinRequiredAppVersion() { return m_server_discovery.GetMinRequiredAppVersion(); }
    public int 				GetMinRequiredAppVersionVR() { return m_server_discovery.GetMinRequiredAppVersionVR(); }

    /// <summary>
    /// Disconnect nulls the IP, so the Connect here only recreates the socket; the real attempt
    /// happens in Update once discovery reports the IP again.
    /// </summary>
    public void 			Reconnect() { Debug.Log("Reconnect"); Disconnect(); m_server_discovery.Reset(); Connect(); }
	/// <summary>
	/// Writes the type byte and then the payload, the same framing ReadData expects. Calls made
	/// while the socket isn't connected are dropped, not queued.
	/// </summary>
	public void				QueueMessage(byte type, byte[] msg = null) 
	{ 
		if (m_tcp_socket != null && m_tcp_socket.Connected)
		{
			m_tcp_write_list.Add(type);
			if (msg != null) m_tcp_write_list.AddRange(msg);
		}
	}

	/// <summary>
	/// Pins the array and marshals from its start; raw_data must hold at least Marshal.SizeOf(T)
	/// bytes.
	/// </summary>
	public static T 		BytesToStruct<T>(byte[] raw_data) where T : struct
	{
		T temp = default(T);
		GCHandle handle = GCHandle.Alloc(raw_data, GCHandleType.Pinned); 
		try { temp = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T)); }
		finally { handle.Free(); }
		return temp;
	}

	public static byte[] 	StructToBytes<T>(T data) where T : struct
    {
		// The buffer is sized by the marshalled layout of T, which can differ from its managed
		// size.
		var rawdata = new byte[Marshal.SizeOf(data)];
		var handle = GCHandle.Alloc(rawdata, GCHandleType.Pinned); 
		try 
		{ 
			var rawDataPtr = handle.AddrOfPinnedObject();
			Marshal.StructureToPtr(data, rawDataPtr, false);
		}
		finally { handle.Free(); }
		return rawdata;
    }


    //
    // Private functions.
    //

    private IEnumerator 	WaitForConnection()
	{
        // Gives the connect up to one second of real time, unaffected by timeScale.
        var wait_duration = Time.realtimeSinceStartup + 1.0f;
        yield return new WaitWhile(() => Time.realtimeSinceStartup < wait_duration && !m_tcp_socket.Connected);
		if (!m_tcp_socket.Connected) 
		{
            // Replaces the unconnected socket with a fresh one, which the next Connect from Update
            // will use.
            m_tcp_socket.Close();
            m_tcp_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		}
		else 
		{
			// Non-blocking from here, so Poll, Send and Receive never stall the frame.
			m_tcp_socket.Blocking = false;
			// Drops bytes queued before this connection and resets framing, so a half-read message
			// from an earlier connection isn't continued.
			m_tcp_write_list.Clear();
			m_need_msg_type = true;
			ConnectUdp();
			m_ready = true;
			if (m_connection_handler != null) m_connection_handler(true);
		}
	}

	private void			ConnectCallback(IAsyncResult ar)
	{
		// A refused connect, or one whose socket WaitForConnection closed, ends here; the socket
		// stays unconnected and the connect is tried again.
		try { ((Socket)ar.AsyncState).EndConnect(ar); }
		catch (Exception e) { Debug.Log("ConnectCallback exception: " + e.Message); }
	}

	private void 			Connect()
	{
		if (m_tcp_socket == null) m_tcp_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		if (m_server_ip == null) return;
		m_tcp_socket.NoDelay = true;
		m_tcp_socket.BeginConnect(m_server_ip, 5314, ConnectCallback, m_tcp_socket);
		// Started by name so that Disconnect can stop it by the same name.
		StartCoroutine(nameof(WaitForConnection));		
	}

	private void 			Disconnect()
    {
		// Stopped first so that the coroutine can't touch the socket that is about to be closed
		// and nulled.
		StopCoroutine(nameof(WaitForConnection));
		m_server_ip = null;
		m_ready = false;
        DisconnectUdp();
		if (m_connection_handler != null) m_connection_handler(false);
		try { m_tcp_socket.Shutdown(SocketShutdown.Send); }
		catch (Exception e) { Debug.Log("Socket shutdown exception: " + e); }
        m_tcp_socket.Close();
        m_tcp_socket = null;
    }

    private void 			WriteData() 
	{ 
		if (m_tcp_write_list.Count > 0 && m_tcp_socket.Poll(0, SelectMode.SelectWrite))
		{
			int bytes_sent = 0;
			try 
			{
				var data = m_tcp_write_list.ToArray();
				bytes_sent = m_tcp_socket.Send(data, data.Length, SocketFlags.None);
			}
			catch (Exception) { Debug.Log("Failed to send data to server."); }
			// A partial send removes only the sent bytes and leaves the rest for the next frame.
			// Zero bytes sent, or an exception, leads to Reconnect.
			if (bytes_sent > 0 && m_tcp_socket.Connected) m_tcp_write_list.RemoveRange(0, bytes_sent);
			else Reconnect();
		}
	}

	private void 			ReadData()
	{
		if (m_tcp_socket.Poll(0, SelectMode.SelectRead)) 
		{
			int bytes_received = 0;
			try { bytes_received = m_tcp_socket.Receive(m_tcp_read_buf); }
			catch (Exception) { Debug.Log("Failed to receive data from server."); }
			if (bytes_received > 0 && m_tcp_socket.Connected) 
			{
				int i = 0;
				while (i < bytes_received)
				{
					if (m_need_msg_type)
					{
						m_msg_type = m_tcp_read_buf[i++];
						m_msg.Clear();
						m_msg_len = (m_tcp_message_size_handler != null) ? m_tcp_message_size_handler(m_msg_type) : 0;
						// Zero-length types are sent to the handler with a null buffer. For
						// example, if type 4 has size 0, reading 4 dispatches it at once and
						// parsing goes on with the next byte as a new type.
						if (m_msg_len == 0) { if (m_tcp_message_handler != null) m_tcp_message_handler(m_msg_type, null); continue; }
						m_need_msg_type = false;
					}
					// Copies bytes until the message is complete. For example, if type 7 has size
					// 3 and the reads are [7,a] and then [b,c,...], then a is kept, and b and c
					// complete the message on the next call.
					while (i < bytes_received)
					{
						m_msg.Add(m_tcp_read_buf[i++]);
						if (m_msg.Count == m_msg_len)
						{
							var msg = m_msg.ToArray();
							if (m_tcp_message_handler != null) m_tcp_message_handler(m_msg_type, msg);
							m_need_msg_type = true;
							break;
						}
					}
				}
			}
			else Reconnect();
		}
	}

	private void 			ConnectUdp()
	{
		try
		{
			m_udp_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			m_udp_socket.Blocking = false;
			// Lets the client port be bound again after a reconnect, even if an earlier socket
			// still holds it.
			m_udp_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			m_udp_socket.Bind(new IPEndPoint(IPAddress.Any, UDP_CLIENT_PORT));
		}
		catch (Exception e) { Debug.Log("ConnectUdp exception: " + e); }
	}

	private void 			DisconnectUdp()
    {
		// Both steps swallow errors, including m_udp_socket being null because ConnectUdp failed.
		try { m_udp_socket.Shutdown(SocketShutdown.Send); }
		catch (Exception) {}
		try
		{
			m_udp_socket.Close();
			m_udp_socket = null;
		}
		catch (Exception) {}
	}

	public bool 			SendPacket(byte[] buf) 
	{ 
		// No packet is sent before the UDP socket exists, as before the connection is ready.
		if (m_server_ip == null || m_udp_socket == null) return false;
		try
		{
			var ep = new IPEndPoint(IPAddress.Parse(m_server_ip), UDP_SERVER_PORT);
			// A short send counts as a failure; WouldBlock is expected on the non-blocking socket
			// and isn't logged.
			if (m_udp_socket.SendTo(buf, ep) != buf.Length) return false;
		}
		catch (SocketException e) 
		{ 
			if (e.SocketErrorCode != SocketError.WouldBlock) Debug.Log("SendPacket exception: " + e); 
			return false;
		}
		return true;
	}

	/// <summary>
	/// Returns 0 when nothing more can be read, -1 for a packet from anything other than the
	/// server's IP and UDP port, and 1 for a server packet.
	/// </summary>
	private int				ReceivePacket(ref byte[] buf)
	{
		try
		{
			EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
			if (m_udp_socket.ReceiveFrom(buf, ref ep) <= 0) return 0;
			var ip = ((IPEndPoint)ep).Address.ToString();
			var port = ((IPEndPoint)ep).Port;
			if (ip != m_server_ip || port != UDP_SERVER_PORT) return -1;
		}
		catch (SocketException e) 
		{ 
			if (e.SocketErrorCode != SocketError.WouldBlock) Debug.Log("ReceivePacket exception: " + e); 
			return 0;
		}
		return 1;
	}

	private void 			UpdateUdp()
	{
		if (m_udp_socket == null) return;
		// Drains at most 1000 packets per frame so that a flood can't stall Update. The handler
		// gets the whole shared buffer each time, not a copy cut to the packet's length.
		for (int i = 0; i++ < 1000;)
		{
			var result = ReceivePacket(ref m_udp_buf);
			if (result == 0) break;
			else if (result != -1 && m_udp_message_handler != null) m_udp_message_handler(m_udp_buf);
		}
	}

	//
	// Events.
	//

	private void Start()
	{
		m_server_discovery = GetComponent<ServerDiscovery>();
		Connect();
	}

	private void OnDestroy()
	{
		// A connected socket gets the full Disconnect, which also notifies the connection handler;
		// otherwise it is only closed.
		if (m_tcp_socket.Connected) Disconnect();
		else m_tcp_socket.Close();
	}

	private void Update()
	{
		// Check for server IP changing.
		// This will happen if:
		//		1) The client is started before the server.
		//		2) The server moves to a different network (VPN).
		if (!m_tcp_socket.Connected)
		{
			var temp_server_ip = m_server_discovery.GetServerIp();
			// A changed IP sets the timer past 2.0, so the connect below runs in this same frame
			// instead of waiting.
			if (temp_server_ip != m_server_ip) { m_server_ip = temp_server_ip; m_try_connect_time = 2.1f; }
			m_try_connect_time += Time.deltaTime;
			if (m_try_connect_time > 2.0f) { Connect(); m_try_connect_time = 0.0f; }
		}

		// Reading, writing and UDP run only after WaitForConnection has marked the link ready.
		if (!m_ready || !m_tcp_socket.Connected) return;
		ReadData();
		WriteData();
		UpdateUdp();
	}
}
