/*
 * Encrypts and decrypts bytes or UTF-8 strings with AES in CBC mode, using a fixed static key and
 * IV, and carries string ciphertext as uppercase hex. Encryption first fills the data with zero
 * bytes up to a multiple of the IV length and then runs Process. Decryption runs Process and then
 * strips the trailing zero bytes. Pump copies one stream to another in fixed-size chunks, and
 * Process uses it to feed its crypto stream.
 */
#region Using Directives

using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

#endregion

namespace MivoVik
{
	/// <summary>
	/// Provides methods for encrypting and decrypting strings.
	/// </summary>
	public static class EncryptionManager
	{
		#region Fields

		/// <summary>
		/// Selects whether Process builds an encryptor or a decryptor.
		/// </summary>
		private enum Operation
		{
			Encrypt = 0, Decrypt = 1,
		}

		// Placeholder key; the real key must be supplied.
		private static readonly byte[] s_key = new byte[]
		                                       	{
		                                       		0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
		                                       		0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
		                                       		0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
		                                       	};

		// Placeholder IV; the real IV must be supplied.
		private static readonly byte[] s_iv = new byte[]
		                                      	{
		                                      		0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
		                                      		0x00, 0x00, 0x00,
		                                      	};

		private const byte PADDING = 0x00;

		public const int DEFAULT_BLOCK_SIZE = 1024;

		/// <summary>
		/// Block length used by AddPadding, taken from the IV length (16 bytes), which is the AES
		/// block size that Process works in.
		/// </summary>
		private static readonly int s_blockSize = s_iv.Length;

		#endregion

		#region Methods

		public static string Encrypt(string p_data)
		{
			// For example, 20 ASCII characters pad to 32 bytes and come back as 64 hex digits.
			var encyptedData = Encrypt(Encoding.UTF8.GetBytes(p_data));
			return ConvertToHex(encyptedData);
		}

		public static byte[] Encrypt(byte[] p_data)
		{
			p_data = AddPadding(p_data);
			return Process(p_data, Operation.Encrypt);
		}

		public static string Decrypt(string encryptedHexString)
		{
			var encryptedData = ConvertFromHex(encryptedHexString);
			byte[] decryptedData = Decrypt(encryptedData);
			return Encoding.UTF8.GetString(decryptedData);
		}

		public static byte[] Decrypt(byte[] p_encryptedData)
		{
			// Input must already be a whole number of 16-byte blocks, because Process adds no
			// cipher padding.
			var decryptedData = Process(p_encryptedData, Operation.Decrypt);

			// Trims the run of 0x00 bytes at the end of the plaintext.
			return RemovePadding(decryptedData);
		}

		public static string ConvertToHex(byte[] array)
		{
			// Writes two uppercase hex digits per byte, so {0x0A, 0xFF} gives "0AFF".
			return array.Aggregate(new StringBuilder(2 * array.Length), (buf, b) => buf.Append(b.ToString("X2"))).ToString();
		}

		public static byte[] ConvertFromHex(string digits)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				// Reads two characters for each output byte, and the first character becomes the
				// high nibble.
				for (var i = 0; i < digits.Length; i += 2)
				{
					var c = digits[i];
					// An odd-length string leaves one digit without a partner, so it is rejected
					// with a FormatException.
					if ((i + 1) >= digits.Length)
						throw new FormatException("hexUtil.odd");

					var c2 = digits[i + 1];

					var b = (byte) 0;
					// For "a5", 'a' gives 10, shifted to 0xA0, and '5' is ORed in to give 0xA5.
					// Letters are accepted in either case, and any other character throws.
					if (c >= '0' && c <= '9')
						b |= (byte) ((c - '0') << 4); else if (c >= 'a' && c <= 'f') b |= (byte) (((c - 'a') + 0xa) << 4);
					else if (c >= 'A' && c <= 'F') b |= (byte) (((c - 'A') + 0xa) << 4);
					else throw new FormatException("hexUtil.bad");

					if (c2 >= '0' && c2 <= '9')
						b |= (byte) (c2 - '0'); else if (c2 >= 'a' && c2 <= 'f') b |= (byte) ((c2 - 'a') + 0xa);
					else if (c2 >= 'A' && c2 <= 'F') b |= (byte) ((c2 - 'A') + 0xa);
					else throw new FormatException("hexUtil.bad");

					ms.WriteByte(b);
				}

				return ms.ToArray();
			}
		}

		public static void Pump(Stream p_input, Stream p_output)
		{
			Pump(p_input, p_output, DEFAULT_BLOCK_SIZE);
		}

		public static void Pump(Stream p_input, Stream p_output, int p_blockSize)
		{
			var ibuf = new byte[p_blockSize];
			var ct = 0;

			// Read returns 0 at the end of the stream, and each write sends only the ct bytes
			// actually read.
			while ((ct = p_input.Read(ibuf, 0, p_blockSize)) > 0)
			{
				p_output.Write(ibuf, 0, ct);
			}
		}

		#endregion

		#region Private methods

		private static byte[] Process(byte[] p_data, Operation p_operation)
		{
			using (var aes = Aes.Create())
			{
				aes.Key = s_key;
				aes.IV = s_iv;
				aes.Mode = CipherMode.CBC;
				// With no cipher padding, encryption depends on AddPadding, and decryption input
				// must already be block-aligned.
				aes.Padding = PaddingMode.None;

				using (ICryptoTransform cryptoTransform = p_operation == Operation.Encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
				{
					using (var memStream = new MemoryStream())
					{
						try
						{
							using (var cryptoStream = new CryptoStream(memStream, cryptoTransform, CryptoStreamMode.Write))
							{
								using (var inputmemStream = new MemoryStream(p_data))
								{
									var blockSize = aes.BlockSize/8;
									// Feeds the input into the CryptoStream one AES block
									// (BlockSize/8 = 16 bytes) at a time.
									Pump(inputmemStream, cryptoStream, blockSize);
								}
							}
							// Runs only after the CryptoStream is disposed, which flushes the
							// final block into memStream; MemoryStream.ToArray still works after
							// the stream is closed.
							return memStream.ToArray();
						}
						catch (CryptographicException)
						{
							throw;
						}
						catch (UnauthorizedAccessException)
						{
							throw;
						}
					}
				}
			}
		}

		private static byte[] AddPadding(byte[] p_data)
		{
			var ctBytes = p_data.Length;
			var numOfBlocks = ctBytes/s_blockSize;
			// Empty input still gets one block, so the cipher always receives at least 16 bytes.
			if (ctBytes%s_blockSize != 0 || ctBytes == 0)
			{
				numOfBlocks++;
			}
			// For 20 bytes, 20/16 = 1 with remainder 4, giving 2 blocks and 32 bytes; 32 bytes
			// stay at 32.
			var paddedSize = s_blockSize*numOfBlocks;
			// When the size changes, Array.Resize allocates a new array, so the caller's array is
			// not modified.
			Array.Resize(ref p_data, paddedSize);

			for (var i = ctBytes; i < paddedSize; i++)
			{
				p_data[i] = PADDING;
			}

			return p_data;
		}

		private static byte[] RemovePadding(byte[] p_data)
		{
			var ctBytes = p_data.Length;
			var originalSize = ctBytes;

			// Walks back from the end until it meets the first non-zero byte; input made only of
			// zero bytes shrinks to an empty array.
			for (var i = ctBytes - 1; i >= 0; i--)
			{
				if (p_data[i] != PADDING)
				{
					break;
				}

				originalSize--;
			}
			Array.Resize(ref p_data, originalSize);

			return p_data;
		}

		#endregion
	}
}
