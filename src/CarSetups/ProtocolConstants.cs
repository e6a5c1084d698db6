/*
 * Shared constants: default port, sequence bounds, message codes, a timeout, a size cap and a
 * retry count.
 */
namespace CarSetups
{
	public static class ProtocolConstants
	{
		public const int DefaultPort = 7940;

		public const ulong MaxSequence = 1999uL;

		public const ulong MinSequence = 1998uL;

		public const ushort RequestCode = 1026;

		public const ushort HeartbeatCode = 1003;

		/// <summary>
		/// ResponseCode and AckCode share the value 1025, so a code check alone cannot tell them
		/// apart.
		/// </summary>
		public const ushort ResponseCode = 1025;

		public const ushort AckCode = 1025;

		public const string EncryptionVersion = "ENC_KEY_PLACEHLD";

		public const int DefaultTimeout = 10;

		public const int MaxMessageSize = 110;

		public const int RetryCount = 10;
	}
}
