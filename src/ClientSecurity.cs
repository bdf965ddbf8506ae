/*
 * Runs the client side of the authentication handshake through the client peer's outgoing queue.
 * The constructor loads keys for the chosen mode through a CryptoManager. Authenticate then
 * enqueues a SendAuth packet: it is empty in Simple mode, carries the RSA-encrypted passphrase
 * hash in SystemAuth mode, and in the encrypted mode also carries the public XML of a freshly
 * generated key pair. AuthenticationAnswer handles the reply. A ReturnAuth marks the peer
 * authenticated, and in the encrypted mode the AES IV and key are first recovered with the kept
 * private key. Anything else closes the connection.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Policy;
using System.Security.Cryptography;

namespace QDNet
{
	public class ClientSecurity
	{
		private int SecMode = -1;
		private QDNetClient MyClient;
		public CryptoManager Crypto;
		private string Temp_PrivateKey;

		public ClientSecurity(QDNetClient Client, int SecurityMode)
		{
			SecMode = SecurityMode;

			MyClient = Client;
			Crypto = new CryptoManager(Client);	
			MyClient.Log(3, "ClientSecurity.Construct: started in mode " + SecurityMode.ToString());

			// In Simple mode no file is read and this is true; a false result is only logged, and
			// the object is still built.
			if(Crypto.TryLoadKeysClient(SecurityMode))
			{
				if(SecurityMode == SecureMode.Simple)
				{
					MyClient.Log(3, "ClientSecurity.Construct: client is running without any security");
				}
				if(SecurityMode == SecureMode.SystemAuth)
				{
					MyClient.Log(3, "ClientSecurity.Construct: client is running with RSA authentication");
				}
				if(SecurityMode == SecureMode.SystemAuthEntrypted)
				{
					MyClient.Log(3, "ClientSecurity.Construct: client is running with RSA authentication and AES encryption");
				}
			}
			else
			{
				MyClient.Log(3, "ClientSecurity.Construct: client is going to crash");
			}
		}
		public void AuthenticationAnswer(Packet P, QDNetClient Client)
		{
			if(P.ActionType == ActionType.ReturnAuth)
			{
				if(SecMode == SecureMode.SystemAuthEntrypted)
				{
					RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();
					// Only Authenticate sets Temp_PrivateKey in this mode, so it must run before
					// the reply arrives; the payload is the server's IV and key, encrypted with
					// the matching public key.
					RSA.FromXmlString(Temp_PrivateKey);

					byte[] IVKeyBuffer = RSA.Decrypt(P.DataBytes, false);
					
					Crypto.AssignAESParams(AESParams.FromIVandKeyBuffer(IVKeyBuffer));
				}

				Client.ClientPeer.Authenticated = true;
				Client.Log(3, "ClientSecurity.AuthAnswer: received AuthAnswer");
			}
			else
			{
				Client.ClientPeer.Connection.Close();
				Client.Log(3, "ClientSecurity.AuthAnswer: no auth answer -> client closed.");
			}
		}
		public void Authenticate()
		{
			if(SecMode == SecureMode.Simple)
			{
				MyClient.Log(3, "ClientSecurity: authenticating for simple mode");
				Packet Pk = AuthenticationPacket.SendAuth();
				MyClient.ClientPeer.Out_Q.Enqueue(Pk);
			}
			if(SecMode == SecureMode.SystemAuth)
			{
				MyClient.Log(3, "ClientSecurity: authenticating for system auth mode");
				Packet Pk = AuthenticationPacket.SendAuth();
				byte[] PlainText = Crypto.RSA_Encrypt(Crypto.SHA1_PassPhraseHash);
				Pk.DataBytes = PlainText;
				Pk.TransmissionLength = (uint)PlainText.Length;
				MyClient.ClientPeer.Out_Q.Enqueue(Pk);
			}
			if(SecMode == SecureMode.SystemAuthEntrypted)
			{
				MyClient.Log(3, "ClientSecurity: authenticating for system auth mode with AES Enc");
				Packet Pk = AuthenticationPacket.SendAuth();
				RSA RSA = RSA.Create();
				string PublicKey = RSA.ToXmlString(false);
				Temp_PrivateKey = RSA.ToXmlString(true);

				byte[] PlainText = Crypto.RSA_Encrypt(Crypto.SHA1_PassPhraseHash);
				byte[] PublicKeyBuffer = Encoding.Default.GetBytes(PublicKey);

				// FullLength holds the length of the encrypted hash alone, which the server uses
				// to split the payload into hash and public key XML.
				Pk.FullLength = (uint)PlainText.Length;

				byte[] Cipher = new byte[PlainText.Length + PublicKeyBuffer.Length];
				
				Array.Copy(PlainText, Cipher, PlainText.Length);
				Array.Copy(PublicKeyBuffer, 0, Cipher, PlainText.Length, PublicKeyBuffer.Length);

				Pk.DataBytes = Cipher;
				Pk.TransmissionLength = (uint)Cipher.Length;

				MyClient.ClientPeer.Out_Q.Enqueue(Pk);
			}
		}
	}
}
