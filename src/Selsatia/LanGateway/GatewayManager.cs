using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Selsatia.LanGateway
{
	/// <summary>
	/// The gateway manager can be used to search for LAN gateways.
	/// After starting gateway manager automatically detects new
	/// gateways.
	/// </summary>
	public class GatewayManager
	{
		const string SearchMessage = "SEARCH\nTarget: SELSATIA Lan-Gateway\n\n";
		
		const int UdpPort = 5194;
		/// <summary>
		/// Poll timeout in microseconds, so each wait lasts half a second.
		/// </summary>
		const int PollTime = 500000;
		/// <summary>
		/// Number of search messages each search sends.
		/// </summary>
		const int SearchTimes = 3;
		const int SearchWaitTime = 100;
		const int BufferSize = 1024;
		
		static GatewayManager self;
		byte[] searchMessage;
		Encoding encoding;
		
		volatile bool isRunning;
		volatile bool doSearch;
		Thread thread;
		
		public static event EventHandler NewGatewayEvent;

		/// <summary>
		/// Address the search messages are sent to; the broadcast address unless set.
		/// </summary>
		public static IPAddress SearchAddress = IPAddress.Broadcast;

		Dictionary<string, GatewayInfo> gateways;
		Socket socket;

		/// <summary>
		/// Gets the number of gateways, which are on the network
		/// </summary>
		public static int Count {
			get {
				GatewayManager self = GetInstance();
				lock (self.gateways) {
					return self.gateways.Count;
				}
			}
		}
		
		/// <summary>
		/// Gets the list of gateways, which are on the network.
		/// </summary>
		public static GatewayInfo[] Gateways {
			get {
				GatewayManager self = GetInstance();
				lock (self.gateways) {
					GatewayInfo[] infos = new GatewayInfo[self.gateways.Count];
					if (self.gateways.Count > 0) {
						self.gateways.Values.CopyTo(infos, 0);
					}
					return infos;
				}
			}
		}
		
		/// <summary>
		/// Creates a manager object and starts a thread, which automatically
		/// listens to the network.
		/// </summary>
		public static void Start()
		{
			GatewayManager self = GetInstance();
			// The instance serves as the lock for starting and stopping; the type object, which
			// GetInstance takes, stays free while Stop waits for the listener thread.
			lock (self) {
				if (!self.isRunning) {
					self.doSearch = true;
					self.isRunning = true;
					self.thread = new Thread(self.Run);
					self.thread.IsBackground = true;
					self.thread.Start();
				}
			}
		}
		
		/// <summary>
		/// Stops the thread.
		/// New gateways will not be recognized any more.
		/// </summary>
		public static void Stop()
		{
			GatewayManager self = GetInstance();
			lock (self) {
				if (self.isRunning) {
					self.isRunning = false;
					// Join waits at most about one poll interval, because the loop checks
					// isRunning after each poll.
					self.thread.Join();
				}
			}
		}
		
		/// <summary>
		/// Gets the gateway which has the passed serial number.
		/// </summary>
		/// <param name="serial"></param>
		/// <returns></returns>
		public static GatewayInfo Get(string serial)
		{
			GatewayManager self = GetInstance();
			// The dictionary is filled by the listener thread, so it is read under its lock.
			lock (self.gateways) {
				if (self.gateways.ContainsKey(serial)) {
					return self.gateways[serial];
				}
			}
			return GatewayInfo.Invalid;
		}

		public static GatewayInfo Get(IPAddress ip)
		{
			GatewayManager self = GetInstance();
			
			lock (self.gateways) {
				foreach (GatewayInfo gateway in self.gateways.Values) {
					if (gateway.IpAddress.Equals(ip)) {
						return gateway;
					}
				}
			}
			
			return GatewayInfo.Invalid;
		}
		
		public static void BeginSearch()
		{
			GetInstance().doSearch = true;
		}
		
		public static void Clear()
		{
			lock (GetInstance().gateways) {
				GetInstance().gateways.Clear();
			}
			GetInstance().RaiseNewGatewayEvent();
		}
		
		static GatewayManager GetInstance()
		{
			lock (typeof(GatewayManager)) {
				if (self == null) {
					self = new GatewayManager();
				}
			}
			return self;
		}

		GatewayManager()
		{
			gateways = new Dictionary<string, GatewayInfo>();
			encoding = Encoding.ASCII;
			searchMessage = encoding.GetBytes(SearchMessage);
		}
		
		/// <summary>
		/// Listener loop: broadcasts a search when one is requested, then waits for replies and
		/// records each valid gateway under its ToString key. Entries for a known key are replaced,
		/// and the event is raised only for new keys.
		/// </summary>
		void Run()
		{
			socket = CreateSocket();
			if (socket != null) {
				while (isRunning) {
					
					// get gateways in the network
					if (doSearch) {
						Search();
						doSearch = false;
					}
					if (MessageReceived()) {
						IPAddress ipaddress;
						string message = ReadMessage(out ipaddress);
						
						GatewayInfo info = GatewayInfo.Parse(ipaddress, message);
						if (info.IsValid) {
							bool isNew;
							lock (gateways) {
								isNew = !gateways.ContainsKey(info.ToString());
								
								gateways[info.ToString()] = info;
							}
							if (isNew) {
								RaiseNewGatewayEvent();
							}
						}
					}
				}
				
				socket.Close();
			}
			
			isRunning = false;
		}
		
		Socket CreateSocket()
		{
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			if (socket != null) {
				socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
			}
			return socket;
		}
		
		bool MessageReceived()
		{
			return socket.Poll(PollTime, SelectMode.SelectRead);
		}

		string ReadMessage(out IPAddress ipaddress)
		{
			string message;
			byte[] buffer = new byte[BufferSize];
			
			// Placeholder endpoint; ReceiveFrom overwrites it with the sender's address.
			EndPoint endpoint = new IPEndPoint(IPAddress.None, 0);
			int length = socket.ReceiveFrom(buffer, ref endpoint);
			
			if (length > 0) {
				ipaddress = ((IPEndPoint)endpoint).Address;
				message = encoding.GetString(buffer, 0, length);
			}
			else {
				ipaddress = IPAddress.None;
				message = string.Empty;
			}
			
			return message;
		}
		
		void Search()
		{
			EndPoint endpoint = new IPEndPoint(SearchAddress, UdpPort);
			
			// Each broadcast is followed by a short pause before the next.
			for (int i = 0; i < SearchTimes; i++) {
				if (socket != null) {
					socket.SendTo(searchMessage, endpoint);
				}
				Thread.Sleep(SearchWaitTime);
			}
		}
		
		void RaiseNewGatewayEvent()
		{
			// A local copy avoids a race if the last handler unsubscribes between the check and
			// the call.
			EventHandler handler = NewGatewayEvent;
			if (handler != null) {
				handler(this, new EventArgs());
			}
		}
	}
}
