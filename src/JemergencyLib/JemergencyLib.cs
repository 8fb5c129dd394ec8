/*
 * Exchanges JSON commands between peers on a local network. Protocol frames each command, and
 * UdpSession sends it either as a UDP broadcast or unicast on port 62389, or through a local
 * relay. The first instance on a machine binds the UDP port and accepts TCP connections on the
 * same port; later instances on that machine connect over TCP and let the first one send and
 * receive UDP for them. Received frames are deduplicated within one second, handed to an IListener
 * and forwarded to TCP clients with the sender's IP added. StartListening runs all of this on one
 * background thread, and StopListening ends it through a shared volatile flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Jemergency;

namespace JemergencyLib
{
	/// <summary>
	/// Profile sent with most commands; all four fields default to empty strings so none is null
	/// when put into a JsonObject.
	/// </summary>
	public class Account
	{
		public string Name { get; set; } = "";
		public string Location { get; set; } = "";
		public string Phone { get; set; } = "";
		public string Email { get; set; } = "";
	}

	/// <summary>
	/// Thrown by Protocol.Parse when the first four bytes do not match the magic marker.
	/// </summary>
	public class InvalidPacketException : Exception
	{
		public InvalidPacketException(string message) : base(message)
		{

		}
	}

	/// <summary>
	/// Frame layout: 4 bytes of UTF-8 magic, a 2-byte big-endian payload length, a 2-byte
	/// big-endian sequence, then the UTF-8 JSON payload; a 30-byte payload makes a 38-byte frame.
	/// </summary>
	class Protocol
	{
		public ushort length;
		public ushort sequence;
		public JsonObject? payload;

		private static readonly string magic = "$JEM";

		/// <summary>
		/// Reads a big-endian ushort, so bytes 0x01 and 0x2C give 300. Returns 0 when the pair
		/// would run past the end of the array.
		/// </summary>
		static private ushort MakeShort(byte[] bs, int index)
		{
			if (bs != null && index >= 0 && (index + 1) < bs.Length)
			{
				return (ushort)(((bs[index] << 8) & 0xFF00) | (bs[index + 1]));
			}

			return 0;
		}

		/// <summary>
		/// Consumes one frame from the front of bs and throws on a wrong magic. It returns null and
		/// leaves bs untouched when fewer than 8 bytes are present or the payload is still
		/// incomplete, so callers can append more data and try again. On success bs is replaced by
		/// the leftover bytes, or by an empty array.
		/// </summary>
		public static Protocol? Parse(ref byte[] bs)
		{
			if (bs != null && bs.Length >= 8)
			{
				if (!Encoding.UTF8.GetString(bs, 0, 4).Equals(magic))
				{
					throw new InvalidPacketException("Invalid MAGIC header");
				}

				ushort payloadLength = MakeShort(bs, 4);
				// With a declared length of 100, a 90-byte buffer is too short for the 108 needed
				// and gives null; a 120-byte buffer yields the frame and leaves 12 bytes.
				if (bs.Length >= payloadLength + 8)
				{
					Protocol p = new Protocol(0);
					p.length = payloadLength;
					p.sequence = MakeShort(bs, 6);
					// The payload must be a JSON object, or AsObject throws. JSON null gives a
					// packet with a null payload, which ends the parse loops in the receivers.
					p.payload = JsonNode.Parse(Encoding.UTF8.GetString(bs, 8, payloadLength))?.AsObject();
					int remainLength = bs.Length - (payloadLength + 8);
					if (remainLength > 0)
					{
						byte[] remain = new byte[remainLength];
						Array.Copy(bs, payloadLength + 8, remain, 0, remainLength);
						bs = remain;
					}
					else
					{
						bs = [];
					}
					return p;
				}
			}

			return null;
		}

		public Protocol(ushort sequence)
		{
			this.sequence = sequence;
		}

		/// <summary>
		/// Rebuilds the frame from the current payload and refreshes length to the payload's UTF-8
		/// byte count; returns null when there is no payload.
		/// </summary>
		public byte[]? ToBytes()
		{
			if (payload != null)
			{
				byte[] magicBytes = Encoding.UTF8.GetBytes(magic);
				byte[] payloadBytes = Encoding.UTF8.GetBytes(payload.ToJsonString());
				byte[] headBytes = new byte[8 + payloadBytes.Length];
				Array.Copy(magicBytes, 0, headBytes, 0, magicBytes.Length);
				this.length = (ushort)payloadBytes.Length;
				headBytes[4] = (byte)((this.length & 0xFF00) >> 8);
				headBytes[5] = (byte)(this.length & 0xFF);
				headBytes[6] = (byte)((this.sequence & 0xFF00) >> 8);
				headBytes[7] = (byte)(this.sequence & 0xFF);
				Array.Copy(payloadBytes, 0, headBytes, 8, this.length);

				return headBytes;
			}

			return null;
		}
	}

	/// <summary>
	/// Remembers a frame's bytes and the last time they were seen, for the one-second window in
	/// IsDuplicate.
	/// </summary>
	class LastPacket
	{
		public byte[]? bytes;
		public DateTime dateTime;

		public LastPacket(byte[] bytes)
		{
			this.bytes = bytes;
			this.dateTime = DateTime.Now;
		}
	}

	/// <summary>
	/// Server-side state per TCP connection; bytes holds a trailing partial frame between reads.
	/// </summary>
	public class TcpSession
	{
		public TcpClient client { get; set; }

		public byte[]? bytes { get; set; }

		public TcpSession(TcpClient client)
		{
			this.client = client;
			this.bytes = [];
		}
	}

	/// <summary>
	/// Static state is shared by every method. PORT serves both UDP and TCP, threadListening marks
	/// a running listener, and a non-null tcpClient means client mode, which changes how Send
	/// routes data. receiveFlag is volatile because StopListening clears it from another thread.
	/// </summary>
	public class UdpSession
	{
		static readonly ushort PORT = 62389;
		static Thread? threadListening = null;
		static TcpClient? tcpClient = null;
		static private volatile bool receiveFlag = true;

		static IPAddress GetBroadcastAddress(IPAddress address, IPAddress subnetMask)
		{
			byte[] ipAdressBytes = address.GetAddressBytes();
			byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

			byte[] broadcastAddress = new byte[ipAdressBytes.Length];
			for (int i = 0; i < broadcastAddress.Length; i++)
			{
				broadcastAddress[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
			}
			return new IPAddress(broadcastAddress);
		}

		/// <summary>
		/// In client mode it writes the frame to the local server over TCP. Otherwise it sends UDP
		/// itself: a broadcast on each interface that is up, supports IPv4 and is not receive-only
		/// when to is null, or else a unicast to to's address. Returns false for null data, a
		/// framing failure or a send exception.
		/// </summary>
		static private bool Send(IPEndPoint? to, JsonObject? data)
		{
			if (data != null)
			{
				// If running in TCP client mode, set propery "to" to help server to remenber the client for that TCP connection
				if (tcpClient != null)
				{
					// An empty "to" makes the server broadcast the packet; a filled one makes it
					// unicast to that IP, as read back in StartUDP.
					data["to"] = to == null ? "" : to.Address.ToString();
				}

				Protocol send = new Protocol(0)
				{
					payload = data
				};

				byte[]? bs = send.ToBytes();
				if (bs == null)
				{
					Logger.Log("Get send data bytes error");
					return false;
				}

				try
				{
					// if in tcp client moede, send data
					if (tcpClient != null)
					{
						Logger.Log($"Sent packet TP: {data.ToJsonString()}");
						tcpClient.GetStream().Write(bs, 0, bs.Length);
					}
					// application runs in server mode
					else
					{
						using UdpClient client = new UdpClient();
						if (to == null)
						{
							client.EnableBroadcast = true;
							foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
							{
								if (n != null)
								{
									if (!n.IsReceiveOnly) // this is need for VMWare virtual machine
									{
										if (OperationalStatus.Up == n.OperationalStatus)
										{
											if (n.Supports(NetworkInterfaceComponent.IPv4))
											{
												foreach (UnicastIPAddressInformation h in n.GetIPProperties().UnicastAddresses)
												{
													if (h.Address.AddressFamily == AddressFamily.InterNetwork)
													{
														IPEndPoint broadcastEndPoint = new IPEndPoint(GetBroadcastAddress(h.Address, h.IPv4Mask), PORT);
														Logger.Log($"Send packet UDP broadcast: {broadcastEndPoint} {data.ToJsonString()}");
														client.Send(bs, bs.Length, broadcastEndPoint);
													}
												}
											}
										}
									}
								}
							}
						}
						else
						{
							Logger.Log($"Send packet UDP unicast: {to.Address}:{PORT} {data.ToJsonString()}");
							// Only the address of to is used and the port is always PORT, so an
							// endpoint with any port, such as the port 0 ones StartTCP reports,
							// still reaches peers.
							client.Send(bs, bs.Length, new IPEndPoint(to.Address, PORT));
						}
					}

					return true;
				}
				catch (Exception ex)
				{
					Logger.Log("Error occur while send broadcast message", ex);
				}
			}

			return false;
		}

		/// <summary>
		/// Login, Help, Cancel, UserList and Licenses pass a null target and so broadcast;
		/// Acknowledged, License, User and Message go to one address. Each returns Send's result.
		/// </summary>
		static public bool Login(Account account) =>
			Send(null, new JsonObject
			{
				{"cmd", "login" },
				{"name", account.Name },
				{"location", account.Location },
				{"phone", account.Phone },
				{"email", account.Email }
			});

		static public bool Help(string guid, string type, Account account) =>
			Send(null, new JsonObject
			{
				{"cmd", "help" },
				{"type", type },
				{"guid", guid },
				{"name", account.Name },
				{"location", account.Location },
				{"phone", account.Phone },
				{"email", account.Email }
			});

		static public bool Cancel(string guid) =>
			Send(null, new JsonObject
			{
				{"cmd", "cancel" },
				{"guid", guid }
			});

		static public bool Acknowledged(IPEndPoint to, string guid, Account account) =>
			Send(to, new JsonObject
			{
				{"cmd", "acknowledged" },
				{"guid", guid },
				{"name", account.Name },
				{"location", account.Location },
				{"phone", account.Phone },
				{"email", account.Email }
			});

		static public bool UserList() =>
			Send(null, new JsonObject
			{
				{"cmd", "userlist" }
			});

		static public bool License(IPEndPoint to, string license) =>
			Send(to, new JsonObject
			{
				{"cmd", "license" },
				{"license", license }
			});

		static public bool Licenses() =>
			Send(null, new JsonObject
			{
				{"cmd", "licenses" }
			});

		static public bool User(IPEndPoint to, Account account) =>
			Send(to, new JsonObject
			{
				{"cmd", "user" },
				{"name", account.Name },
				{"location", account.Location },
				{"phone", account.Phone },
				{"email", account.Email }
			});

		static public bool Message(IPEndPoint to, string to_name, string to_location, Account account, string message) =>
			Send(to, new JsonObject
			{
				{"cmd", "message" },
				{"to_name", to_name },
				{"to_location", to_location },
				{"name", account.Name },
				{"location", account.Location },
				{"phone", account.Phone },
				{"email", account.Email },
				{"message", message }
			});

		/// <summary>
		/// Walks the list backwards so that Remove does not skip entries. Frames older than 1000 ms
		/// are dropped; a match inside the window refreshes its time and returns true; an unseen
		/// frame is recorded and returns false. Identical bytes at 0 ms and 600 ms make the second
		/// a duplicate; a third copy at 1400 ms is still one, since the entry was refreshed at 600
		/// ms.
		/// </summary>
		static bool IsDuplicate(List<LastPacket>? packets, byte[]? bytes)
		{
			if (packets != null && bytes != null)
			{
				for (int i = packets.Count - 1; i >= 0; i--)
				{
					LastPacket p = packets[i];
					if (p != null && p.bytes != null)
					{
						// expire old packet
						if (DateTime.Now.Subtract(p.dateTime).TotalMilliseconds > 1000)
						{
							packets.Remove(p);
						}
						// find last packet and replace it
						else if (bytes.SequenceEqual(p.bytes))
						{
							p.dateTime = DateTime.Now;
							return true;
						}
					}
				}

				packets.Add(new LastPacket(bytes));
			}

			return false;
		}

		/// <summary>
		/// Server-mode loop. Binding the UDP port first makes a second instance fail with
		/// AddressAlreadyInUse, which StartListening turns into client mode, served here by the TCP
		/// listener on the same port. Each pass accepts at most one pending client, drains the TCP
		/// sessions and relays their frames out over UDP, then waits up to 500 ms for one datagram,
		/// delivers it to the listener and forwards it to every TCP client.
		/// </summary>
		static void StartUDP(IListener? listener)
		{
			UdpClient udpServer = new UdpClient(PORT);
			// The timeout bounds each Receive so TCP sessions keep being polled and receiveFlag is
			// rechecked; the TimedOut exception it causes is ignored below.
			udpServer.Client.ReceiveTimeout = 500;

			TcpListener tcpServer = new TcpListener(IPAddress.Any, PORT);
			tcpServer.Start();

			// One 1024-byte read buffer shared by all sessions; frames longer than one read are
			// reassembled through TcpSession.bytes.
			byte[] buf = new byte[1024];
			List<TcpSession> tcpClients = new List<TcpSession>();
			List<LastPacket> lastPackets = new List<LastPacket>();

			// Passing true tells the listener it runs in server mode.
			listener?.OnReady(true);

			while (receiveFlag)
			{
				try
				{
					/* handle for tcp service */
					if (tcpServer.Pending())
					{
						TcpClient? tcpNew = tcpServer.AcceptTcpClient();
						if (tcpNew != null)
						{
							tcpNew.NoDelay = true;
							tcpClients.Add(new TcpSession(tcpNew));
							Logger.Log($"Accept new TCP client: {tcpNew.Client.RemoteEndPoint}, Total: {tcpClients.Count}");
						}
					}

					// The loop runs in reverse so that removing a session keeps the remaining
					// indices valid.
					for (int i = tcpClients.Count - 1; i >= 0; i--)
					{
						TcpSession tcpS = tcpClients[i];
						if (!tcpS.client.Connected)
						{
							tcpClients.Remove(tcpS);
							Logger.Log($"Client disconnected: {tcpS.client.Client.RemoteEndPoint}, Left: {tcpClients.Count}");
							tcpS.client.Close();
						}
						else if (tcpS.client.Available > 0)
						{
							int length = tcpS.client.GetStream().Read(buf, 0, buf.Length);
							if (length <= 0)
							{
								// tcp client disconnected , remove it from list
								tcpClients.Remove(tcpS);
								Logger.Log($"Client disconnected: {tcpS.client.Client.RemoteEndPoint}, Left: {tcpClients.Count}");
								tcpS.client.Close();
							}
							else
							{
								// Combine previous store bytes if there are
								byte[] received = new byte[length + (tcpS.bytes != null ? tcpS.bytes.Length : 0)];
								// Puts the partial frame left from earlier reads in front of the
								// new data, so 5 stored bytes plus 20 new ones give a 25-byte
								// buffer.
								if (tcpS.bytes == null || tcpS.bytes.Length == 0)
								{
									Array.Copy(buf, 0, received, 0, length);
								}
								else
								{
									Array.Copy(tcpS.bytes, 0, received, 0, tcpS.bytes.Length);
									Array.Copy(buf, 0, received, tcpS.bytes.Length, length);
								}

								// Parse consumes whole frames and leaves any incomplete tail in
								// received; saving it back after each call lets the next read
								// complete that tail.
								Protocol? tcpPacket = Protocol.Parse(ref received);
								tcpS.bytes = received;
								while (tcpPacket != null && tcpPacket.payload != null)
								{
									Logger.Log($"TCP receive client packet: {tcpPacket.payload.ToJsonString()}");

									// The "to" tag set by a client's Send picks the route: an
									// empty or missing value broadcasts, and any other value
									// unicasts to that IP.
									string? to = GlobalInfo.GetConfig(tcpPacket.payload, "to", "");
									if (to == null || to.Length <= 0)
									{
										Send(null, tcpPacket.payload);
									}
									else
									{
										Send(new IPEndPoint(IPAddress.Parse(to), PORT), tcpPacket.payload);
									}

									tcpPacket = Protocol.Parse(ref received);
									tcpS.bytes = received;
								}
							}
						}
					}

					/* handle for udp server service */

					IPEndPoint from = new IPEndPoint(IPAddress.Any, PORT);
					// Blocks for at most 500 ms; from receives the sender's endpoint.
					byte[] bytes = udpServer.Receive(ref from);
					if (bytes != null && bytes.Length >= 8)
					{
						// Only one frame is taken from each datagram; any bytes after it are
						// dropped.
						Protocol? p = Protocol.Parse(ref bytes);
						if (p != null && p.payload != null)
						{
							Logger.Log($"Receive new packet: {p.payload.ToJsonString()}");

							// The duplicate check uses the frame as received, before "from" is
							// added, so the same packet seen again within a second is neither
							// delivered nor forwarded.
							byte[]? pb = p.ToBytes();

							if (pb == null || !IsDuplicate(lastPackets, pb))
							{
								listener?.OnMessageArrive(from, p.payload);

								// insert from ip field so the other party can know from IP
								p.payload["from"] = from.Address.ToString();
								pb = p.ToBytes();

								// Proxy UDP packet to TCP client
								if (pb != null && pb.Length > 0)
								{
									for (int i = tcpClients.Count - 1; i >= 0; i--)
									{
										TcpSession tcpC = tcpClients[i];
										if (!tcpC.client.Connected)
										{
											tcpClients.Remove(tcpC);
											Logger.Log($"Client disconnected: {tcpC.client.Client.RemoteEndPoint}, Left: {tcpClients.Count}");
											tcpC.client.Close();
										}
										else
										{
											Logger.Log($"Proxy packet to TCP client: {tcpC.client.Client.RemoteEndPoint} {p.payload.ToJsonString()}");
											tcpC.client.GetStream().Write(pb, 0, pb.Length);
										}
									}
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					if (ex is SocketException se && se.SocketErrorCode == SocketError.TimedOut)
					{
						// ignore this time out error for UDP receive
					}
					else
					{
						Logger.Log("UDP network error", ex);
					}
				}
			}

			// Reached once StopListening clears the flag: closes the listener, every session and
			// the UDP socket, which frees the port for a later start.
			tcpServer.Stop();
			tcpClients.ForEach(s => s.client.Close());
			tcpClients.Clear();
			udpServer.Close();
		}

		/// <summary>
		/// Client mode: connects to the server-mode instance on this machine and reports every
		/// frame it relays. A read of 0 bytes closes the socket and throws; the catch then finds it
		/// disconnected and rethrows, which ends StartTCP so that StartListening tries server mode
		/// again.
		/// </summary>
		static void StartTCP(IListener? listener)
		{
			tcpClient = new TcpClient("localhost", PORT);
			// The timeout lets the loop recheck receiveFlag; it surfaces as an IOException
			// wrapping a TimedOut SocketException, which is ignored below.
			tcpClient.ReceiveTimeout = 500;
			tcpClient.NoDelay = true;

			byte[] bytes = new byte[0];
			byte[] buf = new byte[1024];

			// Passing false tells the listener it runs in client mode.
			listener?.OnReady(false);

			while (receiveFlag)
			{
				try
				{
					int length = tcpClient.GetStream().Read(buf);
					if (length <= 0)
					{
						tcpClient.Close();
						throw new Exception("Client socket closed broken");
					}
					else
					{
						// combine previous store bytes
						byte[] t = new byte[length + (bytes != null ? bytes.Length : 0)];
						if (bytes == null || bytes.Length == 0)
						{
							Array.Copy(buf, 0, t, 0, length);
						}
						else
						{
							Array.Copy(bytes, 0, t, 0, bytes.Length);
							Array.Copy(buf, 0, t, bytes.Length, length);
						}
						bytes = t;

						// parse and callback listener
						while (true)
						{
							Protocol? p = Protocol.Parse(ref bytes);
							if (p != null && p.payload != null)
							{
								string? from = GlobalInfo.GetConfig(p.payload, "from", "");
								if (from == null || from.Length <= 0)
								{
									// A frame without "from" is reported as coming from the
									// broadcast address, with port 0.
									from = "255.255.255.255";
								}
								listener?.OnMessageArrive(new IPEndPoint(IPAddress.Parse(from), 0), p.payload);
							}
							else
							{
								break;
							}
						}
					}
				}
				catch (Exception ex)
				{
					if (ex is System.IO.IOException ioe && ioe.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut)
					{
						// ignore this time out error for TCP receive
					}
					else if (!tcpClient.Connected)
					{
						throw new Exception("Client socket broken, exit client mode, and try server moe!");
					}
					else
					{
						Logger.Log("TCP network error", ex);
					}
				}
			}
		}

		/// <summary>
		/// Starts at most one background thread. Returns true whether it started one or one was
		/// already running, and false only for a null listener or a failure while creating the
		/// thread. The thread tries server mode first and falls back to client mode when the port
		/// is taken; after other server errors it pauses for 10 s. It loops until receiveFlag is
		/// cleared, then resets the static state.
		/// </summary>
		static public bool StartListening(IListener? listener)
		{
			if (listener != null)
			{
				try
				{
					if (threadListening == null)
					{
						receiveFlag = true;
						threadListening = new Thread(() =>
						{
							while (receiveFlag)
							{
								Logger.Log("Try UDP server mode...");

								try
								{
									// try to use server mode by binding UDP port
									StartUDP(listener);
								}
								catch (Exception ex)
								{
									if (ex is SocketException se && se.SocketErrorCode == SocketError.AddressAlreadyInUse)
									{
										try
										{
											Logger.Log("UDP server port listen error, change to TCP client mode!");
											// try to use client mode by connecting TCP port
											StartTCP(listener);
										}
										catch (Exception ex2)
										{
											tcpClient?.Close();
											tcpClient = null;
											Logger.Log("TCP socket client error", ex2);
										}
									}
									else
									{
										Logger.Log("UDP socket server error", ex);
										Thread.Sleep(10 * 1000);
									}
								}
							}

							// Clearing threadListening lets a later StartListening create a new
							// thread.
							tcpClient?.Close();
							tcpClient = null;
							threadListening = null;
						});
						threadListening.IsBackground = true; // for exit when close main window
						threadListening.Start();
					}

					return true;
				}
				catch (Exception ex)
				{
					Logger.Log("Start listening network error", ex);
				}
			}

			return false;
		}

		/// <summary>
		/// Only sets the flag. The thread notices it at its next loop check, for example after a
		/// 500 ms receive timeout, and nothing waits for the thread to end.
		/// </summary>
		static public void StopListening()
		{
			receiveFlag = false; // causing thread exit
		}
	}
}
