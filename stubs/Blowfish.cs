// Stand-in for Simias.Encryption.Blowfish (the Simias/iFolder Blowfish class, a source file that no
// package serves): the members SecureStorage calls. The cipher itself is BouncyCastle's BlowfishEngine;
// whole 8-byte blocks are coded in place in ECB mode, a trailing partial block is left as it is. Keys may
// be 4 to 56 bytes long (BouncyCastle's range; Blowfish itself allows up to 72).
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Simias.Encryption
{
	public class Blowfish
	{
		private readonly BlowfishEngine encipher = new BlowfishEngine();
		private readonly BlowfishEngine decipher = new BlowfishEngine();

		public Blowfish(byte[] key)
		{
			encipher.Init(true, new KeyParameter(key));
			decipher.Init(false, new KeyParameter(key));
		}

		/// <summary>Encrypts length bytes of data from offset, in place.</summary>
		public void Encipher(byte[] data, int length, int offset)
		{
			Process(encipher, data, length, offset);
		}

		/// <summary>Decrypts length bytes of data from offset, in place.</summary>
		public void Decipher(byte[] data, int length, int offset)
		{
			Process(decipher, data, length, offset);
		}

		private static void Process(BlowfishEngine engine, byte[] data, int length, int offset)
		{
			for (int i = offset; i + 8 <= offset + length; i += 8)
			{
				engine.ProcessBlock(data, i, data, i);
			}
		}
	}
}
