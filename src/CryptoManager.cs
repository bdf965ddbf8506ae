/*
 * Bundles one peer's RSA, AES and SHA1 work around a single RSA provider, a single Rijndael
 * instance and a passphrase hash. A client loads the public key from PublicKey\public_key and
 * hashes Configuration.PassPhrase. A server loads the private key XML and the stored hash from
 * SysKey, and GenSystemKeys writes those three files. The RSA methods use whichever key was
 * loaded, so a TryLoadKeys call must come first. The AES methods use the IV and key installed by
 * AssignAESParams.
 */
using System.IO;
using System.Text;
using System.Security.Policy;
using System.Security.Cryptography;

namespace QDNet
{
	/// <summary>
	/// Containing SHA1, RSA and AES services
	/// </summary>
	public class CryptoManager
	{
		public QDNetPeerBase MyPeerBase;
		private RSACryptoServiceProvider RSA_Worker = new RSACryptoServiceProvider();
		public Rijndael Rijndael = Rijndael.Create();
		public AESParams AESParams;
		public string RSA_SystemKey = "";
		public string RSA_PublicKey = "";
		public byte[] SHA1_PassPhraseHash;

		public CryptoManager(QDNetPeerBase PB)
		{
			MyPeerBase = PB;
		}
		/// <summary>
		/// Both AES methods read IV and key from the shared Rijndael instance on every call, so
		/// they switch to these values at once.
		/// </summary>
		public void AssignAESParams(AESParams AP)
		{
			AESParams = AP;
			Rijndael.IV = AP.IV;
			Rijndael.Key = AP.Key;
		}
		/// <summary>
		/// FlushFinalBlock writes the padded last block, and ToArray still returns the bytes after
		/// the MemoryStream is closed.
		/// </summary>
		public byte[] EncryptBufferAES(byte[] InBuffer)
		{
			ICryptoTransform Encryptor = Rijndael.CreateEncryptor(this.Rijndael.Key, this.Rijndael.IV);
			MemoryStream MemStream = new MemoryStream();
			CryptoStream CryptoStream = new CryptoStream(MemStream, Encryptor, CryptoStreamMode.Write);
			CryptoStream.Write(InBuffer, 0, InBuffer.Length);
			CryptoStream.FlushFinalBlock();
			CryptoStream.Close();

			MemStream.Close();
			return MemStream.ToArray();
		}
		/// <summary>
		/// Mirrors EncryptBufferAES; with a wrong key or damaged input, the padding check in
		/// FlushFinalBlock can throw.
		/// </summary>
		public byte[] DecryptBufferAES(byte[] InBuffer)
		{
			ICryptoTransform Decryptor = Rijndael.CreateDecryptor(this.Rijndael.Key, this.Rijndael.IV);
			MemoryStream MemStream = new MemoryStream();
			CryptoStream CryptoStream = new CryptoStream(MemStream, Decryptor, CryptoStreamMode.Write);
			CryptoStream.Write(InBuffer, 0, InBuffer.Length);
			CryptoStream.FlushFinalBlock();
			CryptoStream.Close();

			MemStream.Close();
			return MemStream.ToArray();
		}
		public bool TryLoadKeysClient(int SecMode)
		{
			bool Return = true;
			if (SecMode == SecureMode.SystemAuth || SecMode == SecureMode.SystemAuthEntrypted)
			{
				if (new FileInfo("PublicKey\\public_key").Exists)
				{
					RSA_PublicKey = File.ReadAllText("PublicKey\\public_key");
					RSA_Worker.FromXmlString(RSA_PublicKey);
					// The server compares against a hash read from disk, so both must come from
					// the same passphrase turned into bytes with Encoding.Default.
					SHA1_PassPhraseHash = SHA1.Create().ComputeHash(Encoding.Default.GetBytes(Configuration.PassPhrase));

					this.MyPeerBase.Log(3, "Crypto.TryLoadKeys: found public key, nice!");

				}
				else
				{
					Return = false;
					MyPeerBase.Log(3, "Crypto.TryLoadKeys: unable to load PublicKey/public_key");
				}
			}

			return Return;
		}
		public bool TryLoadKeysServer(int SecMode)
		{
			bool Return = true;
			if (SecMode == SecureMode.SystemAuth || SecMode == SecureMode.SystemAuthEntrypted)
			{
				// Both files must exist; if either is missing the result is false, and neither the
				// key nor the hash is loaded.
				if (new FileInfo("SysKey\\pwd_hash").Exists && new FileInfo("SysKey\\sys_key").Exists)
				{
					RSA_SystemKey = File.ReadAllText("SysKey\\sys_key");
					SHA1_PassPhraseHash = File.ReadAllBytes("SysKey\\pwd_hash");
					RSA_Worker.FromXmlString(RSA_SystemKey);

					this.MyPeerBase.Log(3, "Crypto.TryLoadKeys: found keys, good!");
				}
				else
				{
					Return = false;
					MyPeerBase.Log(3, "Crypto.TryLoadKeys: unable to load SysKey/sys_key, SysKey/pwd_hash");
				}
			}
			// The AES parameters are assigned even when the key files were missing, and
			// ServerSecurity sends them to each client that authenticates in this mode.
			if (SecMode == SecureMode.SystemAuthEntrypted)
			{
				AESParams AP = new AESParams("test", Rijndael);
				AssignAESParams(AP);
			}

			return Return;
		}

		public bool HashEquals(byte[] Hash1, byte[] Hash2)
		{
			return Hash1 != null && Hash2 != null && CryptographicOperations.FixedTimeEquals(Hash1, Hash2);
		}
		public byte[] RSA_Decrypt(byte[] Cipher)
		{
			try
			{
				return RSA_Worker.Decrypt(Cipher, false);
			}
			catch
			{
				// A decryption failure becomes an empty array instead of an exception, and callers
				// pass it straight on to HashEquals.
				return new byte[0];
			}
		}
		public byte[] RSA_Encrypt(byte[] PlainText)
		{
			return RSA_Worker.Encrypt(PlainText, false);
		}
		/// <summary>
		/// Writes the three files the TryLoadKeys methods read. The hash goes through BinaryWriter
		/// without a length prefix, so ReadAllBytes returns exactly its 20 bytes. An error is only
		/// logged, and files already written stay on disk.
		/// </summary>
		public void GenSystemKeys(string pwd)
		{
			try
			{
				DirectoryInfo DIPublic = new DirectoryInfo("PublicKey");
				if(!DIPublic.Exists) DIPublic.Create();

				DirectoryInfo DI = new DirectoryInfo("SysKey");
				if(!DI.Exists) DI.Create();

				RSA RSA = RSA.Create();

				string PublicKey = RSA.ToXmlString(false);
				string PrivateKey = RSA.ToXmlString(true);

				StreamWriter SW = File.CreateText("SysKey\\sys_key");
				SW.Write(PrivateKey);
				SW.Close();
				this.MyPeerBase.Log(3, "Crypto.GenSystemKeys: created system key");

				SW = File.CreateText("PublicKey\\public_key");
				SW.Write(PublicKey);
				SW.Close();
				this.MyPeerBase.Log(3, "Crypto.GenSystemKeys: created public key");

				SHA1 SHA1 = SHA1.Create();
				byte[] B = Encoding.Default.GetBytes(pwd);
				byte[] B2 = SHA1.ComputeHash(B, 0, B.Length);

				FileStream FS = new FileStream("SysKey\\pwd_hash", FileMode.Create);
				BinaryWriter BWR = new BinaryWriter(FS);
				BWR.Write(B2);
				BWR.Close();
				FS.Close();

				this.MyPeerBase.Log(3, "Crypto.GenSystemKeys: created password hash");
			}
			catch
			{
				this.MyPeerBase.Log(3, "Crypto.GenSystemKeys: Error creating SysKeys!");
			}
		}
	}
}
