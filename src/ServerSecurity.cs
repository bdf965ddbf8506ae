/*
 * Checks the first packet of a server connection and, on success, binds the connection to the
 * alias it claims. The constructor loads the private system key and the stored passphrase hash
 * through a CryptoManager. AuthenticatePeer first tests that the packet is a SendAuth, that the
 * alias is not the server's own, that the connection has not authenticated yet and that the alias
 * is free. Then Simple mode accepts outright, SystemAuth compares the decrypted payload with the
 * stored hash, and the encrypted mode also returns the AES IV and key encrypted with the client's
 * public key. Each success fills both maps and enqueues a ReturnAuth. Each refusal logs, calls
 * KleenUpPeer and returns its own result code.
 */
using System;
using System.Text;
using System.Security.Policy;
using System.Security.Cryptography;

namespace QDNet
{
	public class ServerSecurity
	{
		private int SecMode = -1;
		private QDNetServer MyServer;
		public CryptoManager Crypto;

		public ServerSecurity(QDNetServer Server, int SecurityMode)
		{
			SecMode = SecurityMode;
			MyServer = Server;
			Crypto = new CryptoManager(Server);
			MyServer.Log(0, "ServerSecurity.Construct: started in mode " + SecurityMode.ToString());

			// In Simple mode this succeeds without reading files; a false result is only logged,
			// and construction still completes.
			if(Crypto.TryLoadKeysServer(SecurityMode))
			{
				if(SecurityMode == SecureMode.Simple)
				{
					MyServer.Log(3, "ServerSecurity.Construct: server is running without any security");
				}
				if(SecurityMode == SecureMode.SystemAuth)
				{
					MyServer.Log(3, "ServerSecurity.Construct: server is running with RSA authentication");
				}
			}
			else
			{
				MyServer.Log(3, "ServerSecurity.Construct: server is going to crash");
			}
		}
		public int AuthenticatePeer(QDNetPeer Peer, Packet AuthPacket)
		{
			if(AuthPacket.ActionType == ActionType.SendAuth)
			{
				if(AuthPacket.SourceAlias != Configuration.MyServer)
				{
					// A non-null entry means this connection has already authenticated; both maps
					// are written together on every success path below.
					if(MyServer.PeerAlias[Peer] == null)
					{
						// An alias already held by another connection is refused rather than taken
						// over.
						if(MyServer.AliasPeer[AuthPacket.SourceAlias] == null)
						{
							if(SecMode == SecureMode.Simple)
							{
								Peer.Alias = AuthPacket.SourceAlias;
								Peer.Authenticated = true;
								MyServer.AliasPeer[AuthPacket.SourceAlias] = Peer;
								Peer.OnlineSince = DateTime.Now;
								MyServer.PeerAlias[Peer] = AuthPacket.SourceAlias;
								MyServer.Log(3, string.Format("ServerSecurity.AuthenticatePeer: alias {0} registered on {1} at {2}", Peer.Alias, Peer.Connection.Client.RemoteEndPoint.ToString(), Peer.OnlineSince.ToString()));

								Packet Pk = AuthenticationPacket.ReturnAuth(Peer.Alias);
								Peer.Out_Q.Enqueue(Pk);

								return AuthenticationResults.Success;
							}
							if(SecMode == SecureMode.SystemAuth)
							{
								byte[] B = Crypto.RSA_Decrypt(AuthPacket.DataBytes);
								// A decryption failure yields an empty array rather than an
								// exception, which is then compared like any other result.
								if(Crypto.HashEquals(B, Crypto.SHA1_PassPhraseHash))
								{
									Peer.Alias = AuthPacket.SourceAlias;
									Peer.Authenticated = true;
									MyServer.AliasPeer[AuthPacket.SourceAlias] = Peer;
									Peer.OnlineSince = DateTime.Now;
									MyServer.PeerAlias[Peer] = AuthPacket.SourceAlias;
									MyServer.Log(3, string.Format("ServerSecurity.AuthenticatePeer: RSA alias {0} registered on {1} at {2}", Peer.Alias, Peer.Connection.Client.RemoteEndPoint.ToString(), Peer.OnlineSince.ToString()));

									Packet Pk = AuthenticationPacket.ReturnAuth(Peer.Alias);
									// The client's AuthenticationAnswer decodes the reply payload
									// only in the encrypted mode, so here it is sent but not read.
									byte[] PlainText = Crypto.RSA_Encrypt(Encoding.Default.GetBytes("test"));
									Pk.DataBytes = PlainText;
									Pk.TransmissionLength = (uint)PlainText.Length;

									Peer.Out_Q.Enqueue(Pk);

									return AuthenticationResults.Success;

								}
								else
								{
									MyServer.Log(3, string.Format("ServerSecurity.AuthenticatePeer: alias {0} registered on {1} at {2} used wrong RSA auth", AuthPacket.SourceAlias, Peer.Connection.Client.RemoteEndPoint.ToString(), DateTime.Now.ToString()));
									MyServer.KleenUpPeer(Peer);
									return AuthenticationResults.InvalidHashValue;
								}
							}
							if(SecMode == SecureMode.SystemAuthEntrypted)
							{
								// FullLength marks where the encrypted hash ends. With a 128-byte
								// hash and 400 bytes of key XML, FullLength is 128 and
								// TransmissionLength is 528, so SHAHash takes bytes 0 to 127 and
								// PublicKey takes bytes 128 to 527. Clamping keeps the unsigned
								// subtraction below from wrapping.
								if (AuthPacket.FullLength > AuthPacket.TransmissionLength) AuthPacket.FullLength = 0; // no hash: refused below
								byte[] SHAHash		= new byte[AuthPacket.FullLength];
								byte[] PublicKey	= new byte[AuthPacket.TransmissionLength - AuthPacket.FullLength];

								Array.Copy(AuthPacket.DataBytes, SHAHash, (int)AuthPacket.FullLength);
								Array.Copy(AuthPacket.DataBytes, AuthPacket.FullLength, PublicKey, 0, PublicKey.Length);

								byte[] B = Crypto.RSA_Decrypt(SHAHash);
								if(Crypto.HashEquals(B, Crypto.SHA1_PassPhraseHash))
								{
									Peer.Alias = AuthPacket.SourceAlias;
									Peer.Authenticated = true;
									MyServer.AliasPeer[AuthPacket.SourceAlias] = Peer;
									Peer.OnlineSince = DateTime.Now;
									MyServer.PeerAlias[Peer] = AuthPacket.SourceAlias;
									MyServer.Log(3, string.Format("ServerSecurity.AuthenticatePeer: RSA alias {0} registered on {1} at {2}", Peer.Alias, Peer.Connection.Client.RemoteEndPoint.ToString(), Peer.OnlineSince.ToString()));

									Packet Pk = AuthenticationPacket.ReturnAuth(Peer.Alias);

									// The client's public key is used only to encrypt the IV and
									// key below, which the client recovers with the private half
									// it kept in Temp_PrivateKey.
									string ClientPublicKey = Encoding.Default.GetString(PublicKey);
									RSACryptoServiceProvider ClientRSA = new RSACryptoServiceProvider();
									ClientRSA.FromXmlString(ClientPublicKey);
									
									// The IV and key come from this server's single CryptoManager,
									// assigned in TryLoadKeysServer rather than generated per
									// peer.
									byte[] ServerPublicKey = Crypto.AESParams.GetIVandKey();
									byte[] EncryptedPublicKey = ClientRSA.Encrypt(ServerPublicKey, false);
									ClientRSA.Dispose();

									Pk.DataBytes = EncryptedPublicKey;
									Pk.TransmissionLength = (uint)EncryptedPublicKey.Length;
									Peer.Out_Q.Enqueue(Pk);

									return AuthenticationResults.Success;

								}
								else
								{
									MyServer.Log(3, string.Format("ServerSecurity.AuthenticatePeer: alias {0} registered on {1} at {2} used wrong RSA auth", AuthPacket.SourceAlias, Peer.Connection.Client.RemoteEndPoint.ToString(), DateTime.Now.ToString()));
									MyServer.KleenUpPeer(Peer);
									return AuthenticationResults.InvalidHashValue;
								}
								
							}
							else
							{
								MyServer.Log(3, string.Format("ServerSecurity.AuthenticatePeer: secure mode not supported for {0} on {1}", AuthPacket.SourceAlias, Peer.Connection.Client.RemoteEndPoint.ToString()));
								MyServer.KleenUpPeer(Peer);
								return AuthenticationResults.SecureModeNotSupported;
							}
						}
						else
						{
							MyServer.Log(3, string.Format("ServerSecurity.AuthenticatePeer: alias {0} reserved on {1} tried from {2}", AuthPacket.SourceAlias, ((QDNetPeer)MyServer.AliasPeer[AuthPacket.SourceAlias]).Connection.Client.RemoteEndPoint.ToString(), Peer.Connection.Client.RemoteEndPoint.ToString()));
							MyServer.KleenUpPeer(Peer);
							return AuthenticationResults.AliasReserved;
						}
					}
					else
					{
						// PeerAlias[Peer] is the alias this connection registered earlier, logged
						// next to the one now requested.
						MyServer.Log(3, string.Format("ServerSecurity.AuthenticatePeer: dublicate authentication as {0} for {1}", AuthPacket.SourceAlias, MyServer.PeerAlias[Peer].ToString()));
						MyServer.KleenUpPeer(Peer);
						return AuthenticationResults.DublicateAuthentication;
					}
				}
				else
				{
					// No client may register under the server's own alias.
					MyServer.Log(3, string.Format("ServerSecurity.AuthenticatePeer: logon as server on {0}", Peer.Connection.Client.RemoteEndPoint.ToString()));
					MyServer.KleenUpPeer(Peer);
					return AuthenticationResults.LogOnAsServer;
				}
			}
			else
			{
				MyServer.Log(3, string.Format("ServerSecurity.AuthenticatePeer: invalid authentication on {0} / expected an SendAuth action", Peer.Connection.Client.RemoteEndPoint.ToString()));
				MyServer.KleenUpPeer(Peer);
				return AuthenticationResults.InvalidAuthentication;
			}
		}
	}
}
