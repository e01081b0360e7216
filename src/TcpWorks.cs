using System;
using System.Security.Authentication;

namespace TcpWorks
{
	/// <summary>
	/// Interface for all TcpWorks components
	/// </summary>
	public interface ITcpComponent
	{
		/// <summary>
		/// Configures a property of the component
		/// </summary>
		/// <param name="setting">Name of the property to configure</param>
		/// <param name="value">Value for the property</param>
		/// <returns>New value of the property</returns>
		string Config(string setting, string value);

		/// <summary>
		/// Event raised when an error occurs
		/// </summary>
		event EventHandler<TcpErrorEventArgs> OnError;

		/// <summary>
		/// Gets the last error code that occurred
		/// </summary>
		int LastErrorCode { get; }

		/// <summary>
		/// Gets the last error description
		/// </summary>
		string LastError { get; }

		/// <summary>
		/// Resets the component to its initial state
		/// </summary>
		void Reset();
	}

	/// <summary>
	/// Settings shared by all TcpWorks components
	/// </summary>
	public static class TcpSettings
	{
		/// <summary>
		/// Context that components post their events to; when null, each component uses the
		/// context current at its construction.
		/// </summary>
		public static System.Threading.SynchronizationContext? SynchronizationContext { get; set; }

		/// <summary>
		/// When true, events are posted to the captured context; when false, they are raised inline.
		/// </summary>
		public static bool MarshalEventsToUIThread { get; set; } = true;

		/// <summary>
		/// Size in bytes of the buffers that components read into
		/// </summary>
		public static int DefaultBufferSize { get; set; } = 8192;

		/// <summary>
		/// Protocols enabled for TLS server handshakes
		/// </summary>
		public static SslProtocols MinimumTlsVersion { get; set; } = SslProtocols.Tls12;
	}

	/// <summary>
	/// SSL/TLS start modes for TCP connections
	/// </summary>
	public enum SSLStartModes
	{
		/// <summary>
		/// Numbers are fixed explicitly, so reordering members does not change values already
		/// stored or passed as integers.
		/// </summary>
		Disabled = 0,
		Automatic = 1,
		Implicit = 2,
		Explicit = 3
	};

	/// <summary>
	/// Stores the constants for all TcpWorks error codes
	/// </summary>
	public static class TcpErrorCodes
	{
		// General errors
		public const int Success = 0;
		/// <summary>
		/// Codes are grouped by area in numeric ranges with gaps, so a code's range identifies its
		/// category; add new codes inside the gap of their own group.
		/// </summary>
		public const int InvalidParameter = 100;
		public const int UnknownError = 101;
		public const int Timeout = 102;
		public const int Cancelled = 103;
		public const int Busy = 104;
		public const int Disposed = 105;

		// TCP specific errors
		public const int NotConnected = 110;
		public const int AlreadyConnected = 111;
		public const int ConnectionRefused = 112;
		public const int ConnectionReset = 113;
		public const int ConnectionFailed = 114;
		public const int HostNotFound = 115;
		public const int NetworkUnreachable = 116;
		public const int PortInUse = 117;
		public const int SocketError = 118;
		public const int InvalidConnectionId = 119;
		public const int MaxConnectionsReached = 120;

		// SSL/TLS errors
		public const int SSLNotEnabled = 140;
		public const int SSLHandshakeFailed = 141;
		public const int CertVerificationFailed = 142;
		public const int CertExpired = 143;
		public const int NoCertificateSelected = 144;
		public const int CertNotFound = 145;
		public const int InvalidCertificate = 146;
		public const int SSLProtocolError = 147;
		public const int CertStoreError = 148;
		public const int CertImportFailed = 149;
		public const int CertExportFailed = 150;
		public const int CertCreateFailed = 151;
		public const int CertDeleteFailed = 152;

		// Data errors
		public const int NoDataAvailable = 160;
		public const int DataTooLarge = 161;
		public const int WriteError = 162;
		public const int ReadError = 163;
		public const int InvalidDataFormat = 164;
		public const int BufferOverflow = 165;

		// HTTP errors
		public const int HTTPRequestFailed = 200;
		public const int InvalidURL = 201;
		public const int HTTPRedirectError = 202;
		public const int HTTPAuthRequired = 203;
		public const int HTTPForbidden = 204;
		public const int HTTPNotFound = 205;
		public const int HTTPServerError = 206;

		// WebSocket errors
		public const int WSHandshakeFailed = 250;
		public const int WSProtocolError = 251;
		public const int WSFrameError = 252;
		public const int WSConnectionRejected = 253;
		public const int WSMessageTooLarge = 254;

		// DNS errors
		public const int DNSResolutionFailed = 280;
		public const int DNSTimeout = 281;
		public const int NoDNSServers = 282;

		// Firewall/Proxy errors
		public const int FirewallAuthFailed = 290;
		public const int FirewallConnectFailed = 291;
		public const int ProxyAuthFailed = 292;
		public const int ProxyConnectFailed = 293;
	}

	/// <summary>
	/// WebSocket opcode types
	/// </summary>
	enum WSOpcode : byte
	{
		/// <summary>
		/// Values match the RFC 6455 frame opcodes, so they can be written into the low four bits
		/// of a frame's first byte as they are; changing one breaks interoperability with other
		/// WebSocket peers.
		/// </summary>
		Continuation = 0x0,
		Text = 0x1,
		Binary = 0x2,
		/// <summary>
		/// 0x3 to 0x7 and 0xB to 0xF are reserved by the protocol, so Close starts the
		/// control-frame range at 0x8.
		/// </summary>
		Close = 0x8,
		Ping = 0x9,
		Pong = 0xA
	}

	/// <summary>
	/// WebSocket message types
	/// </summary>
	public enum WSDataFormat
	{
		/// <summary>
		/// These numbers equal the matching WSOpcode values for data frames, so a cast between the
		/// two enums keeps the meaning; keep them aligned if either changes.
		/// </summary>
		Continuation = 0,
		Text = 1,
		Binary = 2
	}
}
