/*
 * Moves a remote procedure call between two peers as packets, driven by a Progress counter that
 * both sides step through. The base Job gets its ID asynchronously from the peer base and then
 * registers itself in ActiveJobs. The calling side sends a "Class,Method" header, then the
 * serialized input in chunks of at most MaxPacketSize, and raises RPCCallback once the result
 * chunks are complete. The receiving side rebuilds the input, creates the class from the assembly
 * registered in RuntimeConfig.ASM and invokes the method. When the instance raises Terminated, the
 * receiving side streams the serialized ReturnObject back.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;

namespace QDNet
{
	/// <summary>
	/// Base of every job: a unit of work that travels as packets between peers.
	/// </summary>
	public class Job
	{
		public QDNetPeerBase PeerBase;
		public string SenderAlias;
		public string ReceiverAlias;
		public bool Sender;
		/// <summary>
		/// Stays 0 until JobIDReceived stores the ID handed back by the peer base.
		/// </summary>
		public UInt64 JobID = 0;
		public bool Garbage = false;
		public DateTime AliveSince = DateTime.Now;
		/// <summary>
		/// raised when the job is cancelled
		/// </summary>
		public event D_CancelJob OnCancel;

		/// <summary>
		/// gets a job id from the peerbase; the job is active once it is known
		/// </summary>
		protected void RequireJobID()
		{
			PeerBase.RequireJobID(new D_JobID(JobIDReceived));
		}
		private void JobIDReceived(UInt64 ID)
		{
			JobID = ID;
			lock(PeerBase.ActiveJobs) PeerBase.ActiveJobs[ID] = this;
		}
		/// <summary>
		/// marks the job as garbage and reports the cause, once
		/// </summary>
		internal void Cancel(CancelCause CC)
		{
			// GetPacket and PutPacket also set Garbage when a call completes, so cancelling a
			// finished job raises no OnCancel.
			if(Garbage) return;
			Garbage = true;
			if(OnCancel != null) OnCancel(this, CC);
		}
	}

	public class Job_RemoteProcedureCall : Job, IPacketInterface
	{
		private string ClassType;
		private string MethodName;
		private object InputObject;
		private byte[] SInputObject;
		private object OutputObject;
		private byte[] SOutputObject;
		private object InvObject;
		
		public event D_RPCCallback RPCCallback;
		/// <summary>
		/// Offset into the buffer being sent or filled; it is reset to 0 after a sent object and
		/// after the input has been received.
		/// </summary>
		private int BufferPos		= 0;
		/// <summary>
		/// Step shared by both sides: 0 for the header, 1 for the input object, 2 for the output
		/// object.
		/// </summary>
		private int Progress	= 0;

		public Job_RemoteProcedureCall(QDNetPeerBase PB, bool pSender, string pSourceAlias, string pReceiverAlias, string pClass, string pMethod, object pInputObject)
		{
			PeerBase		= PB;
			SenderAlias		= pSourceAlias;
			Sender			= pSender;
			ReceiverAlias	= pReceiverAlias;
			ClassType		= pClass;
			MethodName		= pMethod;
			InputObject		= pInputObject;

			// Only the calling side serializes the input and asks for an ID; the receiving side
			// learns class, method and aliases from the header packet.
			if(Sender)
			{
				BinaryFormatter BF = new BinaryFormatter();
				MemoryStream StrWork = new MemoryStream();

				BF.Serialize(StrWork, InputObject);
				SInputObject = StrWork.ToArray();

				RequireJobID();
			}
		}
		public Packet GetPacket(QDNetPeerBase PB)
		{
			if(!Garbage)
			{
				if(Sender)
				{
					if(Progress == 0)
					{
						string Buffer = this.ClassType + "," + this.MethodName;
						this.PeerBase.Log(2, "Job_RPC: sending rpc header: " + Buffer);
						Packet OutPacket = new Packet();
						OutPacket.SourceAlias = this.SenderAlias;
						OutPacket.DestinationAlias = this.ReceiverAlias;
						OutPacket.JobID = JobID;
						OutPacket.TransmissionLength = (uint)Buffer.Length;
						OutPacket.TransmissionNumber = 0;
						OutPacket.FullLength = (uint)Buffer.Length;
						OutPacket.ActionType = ActionType.RPCHeader;
						OutPacket.DataBytes = Encoding.Default.GetBytes(Buffer);

						this.Progress++;
						return OutPacket;
					}
					else if(Progress == 1)
					{
						Packet OutPacket = new Packet();
						OutPacket.SourceAlias = Configuration.MyAlias;
						OutPacket.DestinationAlias = this.ReceiverAlias;
						OutPacket.JobID = JobID;
						OutPacket.ActionType = ActionType.RPCInputObject;

						OutPacket.FullLength = (uint)SInputObject.Length;

						uint ToRead = 0;
						bool IsDone = false;
						// Example with MaxPacketSize 1000 and a 2500-byte object: calls send 1000,
						// 1000 and 500 bytes, and only the third passes this test, sets IsDone and
						// advances Progress to 2; a 2000-byte object ends after two full chunks
						// with no empty packet.
						if(BufferPos + Configuration.MaxPacketSize >= (uint)SInputObject.Length)
						{
							ToRead = (uint)(SInputObject.Length - BufferPos);
							IsDone = true;
						}
						else ToRead = (uint)Configuration.MaxPacketSize;

						byte[] Buffer = new byte[ToRead];
						Array.Copy(SInputObject, BufferPos, Buffer, 0, ToRead);
						BufferPos += (int)ToRead;

						OutPacket.DataBytes = Buffer;
						OutPacket.TransmissionLength = (uint)Buffer.Length;

						if(IsDone)
						{
							this.PeerBase.Log(2, "Job_RPC: InputObject sent complete." + InputObject.GetType().Name);
							Progress++;
							BufferPos = 0;
						}
						return OutPacket;
					}
					else return null;
				}
				else
				{
					if(Progress == 2)
					{
						Packet OutPacket = new Packet();
						OutPacket.SourceAlias = Configuration.MyAlias;
						OutPacket.DestinationAlias = this.SenderAlias;
						OutPacket.JobID = JobID;
						OutPacket.ActionType = ActionType.RPCOutputObject;

						OutPacket.FullLength = (uint)SOutputObject.Length;

						uint ToRead = 0;
						bool IsDone = false;
						if(BufferPos + Configuration.MaxPacketSize >= (uint)SOutputObject.Length)
						{
							ToRead = (uint)(SOutputObject.Length - BufferPos);
							IsDone = true;
						}
						else ToRead = (uint)Configuration.MaxPacketSize;

						byte[] Buffer = new byte[ToRead];
						Array.Copy(SOutputObject, BufferPos, Buffer, 0, ToRead);
						BufferPos += (int)ToRead;

						OutPacket.DataBytes = Buffer;
						OutPacket.TransmissionLength = (uint)Buffer.Length;

						if(IsDone)
						{
							this.PeerBase.Log(2, "Job_RPC: OutputObject sent complete. Type=" + OutputObject.GetType().Name);
							this.Garbage = true;
							BufferPos = 0;
						}
						return OutPacket;
					}
					else return null;
				}
			}
			else return null;
		}
		public void PutPacket(QDNetPeerBase TB, Packet P)
		{
			if(!this.Garbage)
			{
				if(Sender)
				{
					if(Progress == 2)
					{
						// The first chunk sizes the buffer from FullLength, and later ones append
						// at BufferPos, so chunks must arrive in order; the object is decoded when
						// BufferPos reaches FullLength.
						if(BufferPos == 0) SOutputObject = new byte[P.FullLength];
						Array.Copy(P.DataBytes, 0, SOutputObject, BufferPos, P.DataBytes.Length);
						BufferPos += P.DataBytes.Length;

						if(BufferPos == P.FullLength)
						{
							BinaryFormatter BF = new BinaryFormatter();
							// The binder resolves types only from assemblies registered in
							// RuntimeConfig.ASM or from the runtime's core assembly, and throws
							// for anything else.
							BF.Binder = new SimpleDeserializationBinder();
							MemoryStream StrWork = new MemoryStream(SOutputObject);

							OutputObject = BF.Deserialize(StrWork);

							Garbage = true;
							if(RPCCallback != null) RPCCallback(this, OutputObject);
							this.PeerBase.Log(2, "Job_RPC: received OutputObject complete. Type=" + OutputObject.GetType().Name);	
						}
					}
				}
				else
				{
					if(Progress == 0)
					{
						SenderAlias = P.SourceAlias;
						ReceiverAlias = P.DestinationAlias;
						string Buffer = Encoding.Default.GetString(P.DataBytes);
						// A header without a comma makes Class_Method[1] throw; with extra commas,
						// MethodName keeps only the text up to the second one.
						string[] Class_Method = Buffer.Split(',');

						ClassType = Class_Method[0];
						MethodName = Class_Method[1];						

						this.PeerBase.Log(2, "Job_RPC: received rpc header: " + Buffer);
						Progress++;
					}
					else if(Progress == 1)
					{
						if(BufferPos == 0) SInputObject = new byte[P.FullLength];
						Array.Copy(P.DataBytes, 0, SInputObject, BufferPos, P.DataBytes.Length);
						BufferPos += P.DataBytes.Length;

						if(BufferPos == P.FullLength)
						{
							try
							{
								// Reset first so the result is later streamed from offset 0, even
								// when the invocation below fails.
								BufferPos = 0;
								BinaryFormatter BF = new BinaryFormatter();
								BF.Binder = new SimpleDeserializationBinder();
								MemoryStream StrWork = new MemoryStream(SInputObject);

								InputObject = BF.Deserialize(StrWork);
								this.PeerBase.Log(2, "Job_RPC: received InputObject complete.Type=" + InputObject.GetType().FullName);

								object Inv = new object();

								// An unregistered type leaves Inv a plain object, so the casts
								// below give null, the first assignment through them throws, and
								// the catch block takes over.
								if(RuntimeConfig.ASM[ClassType] == null)
								{
									this.PeerBase.Log(3, string.Format("Job_RPC: type {0} ist unknown", ClassType));
								}
								else
								{
									System.Reflection.Assembly Asm = (System.Reflection.Assembly) RuntimeConfig.ASM[ClassType];
									Inv = Asm.CreateInstance(ClassType);
									this.PeerBase.Log(2, string.Format("Job_RPC: type {0} has been found in assembly {1}", ClassType, Asm.FullName));
								}
								InvObject = Inv;

								// Perform Invokation
								(Inv as QDNetRPCClass).InputObject = InputObject;
								(Inv as QDNetRPCClass).PeerBase = PeerBase;
								if(Configuration.MyAlias == Configuration.MyServer) (Inv as QDNetRPCClass).Server = (QDNetServer)PeerBase;
								(Inv as QDNetRPCClass).Terminated += new D_TerminatedRPC(Job_RemoteProcedureCall_Terminated);

								// A missing method makes GetMethod return null and the Invoke call
								// throw into the catch block.
								System.Reflection.MethodInfo MI = Inv.GetType().GetMethod(this.MethodName);

								(Inv as QDNetRPCClass).PeerBase.CreateRPCClass(Inv as QDNetRPCClass, MI);

								// Invoke passes no arguments, and the result is sent only after
								// the instance raises Terminated, not when Invoke returns.
								MI.Invoke(Inv, null);
							}
							catch(Exception E)
							{
								this.PeerBase.Log(3, "Job_RPC: Dynamic Invokation Error");
								this.PeerBase.Log(3, "Job_RPC: " + E.Message);

								// The message goes into a QDNetExceptionManager that replaces
								// InvObject, and the terminate handler runs at once so the job
								// still moves on to sending a result.
								QDNetExceptionManager Ex = new QDNetExceptionManager();
								Ex.SetError(E.Message);
								InvObject = Ex;
								Job_RemoteProcedureCall_Terminated(Ex);
							}

						}
					}
				}
			}
		}
		/// <summary>
		/// Serializes the ReturnObject of InvObject into SOutputObject and moves Progress from 1 to
		/// 2, which lets GetPacket start streaming the result.
		/// </summary>
		private void Job_RemoteProcedureCall_Terminated(object sender)
		{
			OutputObject = (this.InvObject as QDNetRPCClass).ReturnObject;
			
			BinaryFormatter BF = new BinaryFormatter();
			MemoryStream StrWork = new MemoryStream();

			BF.Serialize(StrWork, OutputObject);
			SOutputObject = StrWork.ToArray();
			
			Progress++;
		}
	}
}
