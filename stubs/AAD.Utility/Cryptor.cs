// Stand-in for the maker's AAD.Utility library, which can't be had: AES encryption of strings.
using System;
using System.Security.Cryptography;
using System.Text;

namespace AAD.Utility
{
	public class Cryptor : IDisposable
	{
		private Aes _aes = Aes.Create ();

		public byte [] GenerateKey ()
		{
			try
			{
				_aes.GenerateKey ();
				return _aes.Key;
			}
			catch ( CryptographicException )
			{
				return null;
			}
		}

		// The random IV goes first, then the cipher text
		public byte [] EncryptString ( string data )
		{
			_aes.GenerateIV ();
			byte [] plain = Encoding.UTF8.GetBytes ( data );
			using ( ICryptoTransform encryptor = _aes.CreateEncryptor () )
			{
				byte [] cipher = encryptor.TransformFinalBlock ( plain, 0, plain.Length );
				byte [] result = new byte [ _aes.IV.Length + cipher.Length ];
				_aes.IV.CopyTo ( result, 0 );
				cipher.CopyTo ( result, _aes.IV.Length );
				return result;
			}
		}

		public string DecryptString ( byte [] data )
		{
			int ivLength = _aes.BlockSize / 8;
			byte [] iv = new byte [ ivLength ];
			Array.Copy ( data, iv, ivLength );
			using ( ICryptoTransform decryptor = _aes.CreateDecryptor ( _aes.Key, iv ) )
			{
				return Encoding.UTF8.GetString ( decryptor.TransformFinalBlock ( data, ivLength, data.Length - ivLength ) );
			}
		}

		public static string BytesToPrintableString ( byte [] bytes )
		{
			return BitConverter.ToString ( bytes );
		}

		public void Dispose ()
		{
			_aes.Clear ();
		}
	}
}
