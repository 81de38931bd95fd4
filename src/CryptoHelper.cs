using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ForeignMigratorCore
{
	/// <summary>Symmetric encryption of streams and strings for the secure remoting channel.</summary>
	public static class CryptoHelper
	{
		/// <summary>Creates a provider of the named algorithm ("rijndael") with a fresh key and IV.</summary>
		public static SymmetricAlgorithm GetNewSymmetricProvider(string algorithm)
		{
			SymmetricAlgorithm provider = SymmetricAlgorithm.Create(algorithm);
			if (provider == null)
			{
				throw new ArgumentException("Unknown symmetric algorithm: " + algorithm, "algorithm");
			}
			provider.GenerateKey();
			provider.GenerateIV();
			return provider;
		}

		/// <summary>Encrypts the rest of the stream into a new stream at position 0.</summary>
		public static Stream GetEncryptedStream(Stream stream, SymmetricAlgorithm algorithm)
		{
			return toStream(transform(readToEnd(stream), algorithm.CreateEncryptor()));
		}

		/// <summary>Decrypts the rest of the stream into a new stream at position 0.</summary>
		public static Stream GetDecryptedStream(Stream stream, SymmetricAlgorithm algorithm)
		{
			return toStream(transform(readToEnd(stream), algorithm.CreateDecryptor()));
		}

		/// <summary>Encrypts the text and returns it as Base64.</summary>
		public static string GetEncryptedString(string text, SymmetricAlgorithm algorithm)
		{
			return Convert.ToBase64String(transform(Encoding.UTF8.GetBytes(text), algorithm.CreateEncryptor()));
		}

		/// <summary>Decrypts Base64 text made by GetEncryptedString.</summary>
		public static string GetDecryptedString(string text, SymmetricAlgorithm algorithm)
		{
			return Encoding.UTF8.GetString(transform(Convert.FromBase64String(text), algorithm.CreateDecryptor()));
		}

		// A MemoryStream made on a byte array hides its buffer, and the TCP channel asks for it.
		private static Stream toStream(byte[] data)
		{
			MemoryStream result = new MemoryStream(data.Length);
			result.Write(data, 0, data.Length);
			result.Position = 0;
			return result;
		}

		private static byte[] readToEnd(Stream stream)
		{
			MemoryStream buffer = new MemoryStream();
			stream.CopyTo(buffer);
			return buffer.ToArray();
		}

		private static byte[] transform(byte[] data, ICryptoTransform transform)
		{
			using (transform)
			{
				return transform.TransformFinalBlock(data, 0, data.Length);
			}
		}
	}
}
