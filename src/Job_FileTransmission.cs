using System;
using System.Text;
using System.IO;

namespace QDNet
{
    /// <summary>
    /// event handler for a receiver of a complete filetransfer
    /// </summary>
    /// <param name="receiver">target</param>
    /// <param name="localfilename">reference to local file</param>
    public delegate void D_FileTransmissionCompleted(string receiver, string localfilename);
    /// <summary>
    /// event handler for progressreporting at file transmission
    /// reports send and received bytes
    /// </summary>
    /// <param name="Sender">is it Sender</param>
    /// <param name="SourceFileName">sending file</param>
    /// <param name="DestinationFileName">destination filename</param>
    /// <param name="FullLength">full length of transmitted file</param>
    /// <param name="Progress">progress</param>
    public delegate void D_FileTransmissionProgress(bool Sender, string SourceFileName, string DestinationFileName, long FullLength, long Progress);
    /// <summary>
    /// External class for file transfer
    /// </summary>
    public class Job_FileTransmission : Job, IPacketInterface
    {
        #region Events
        /// <summary>
        /// Raised once per job, after which the job is marked garbage. The sender raises it from
        /// GetPacket as soon as the last part has been read and handed out, not when the receiver
        /// confirms it, passing the receiver alias and the local file name. The receiver raises it
        /// from PutPacket once the bytes written equal the packet's FullLength, after both streams
        /// are closed. It passes the packet's source alias and the file name taken from the prepare
        /// packet. Handlers run synchronously inside these calls.
        /// </summary>
        public event D_FileTransmissionCompleted FileTransmissionCompleted;
        /// <summary>
        /// Progress is the running byte count after the current part has been read or written. For
        /// example, a 2500 byte file with MaxPacketSize 1000 reports 1000, 2000 and 2500, and the
        /// last part holds 500 bytes. The sender passes true and the local file length. The
        /// receiver passes false and the FullLength carried by each packet. An empty file is sent
        /// as a single zero-length part, reports 0 and completes at once on both sides. If a file's
        /// length is an exact multiple, the final full-size part counts as the last one, so no
        /// empty trailing part is sent.
        /// </summary>
        public event D_FileTransmissionProgress OnProgress;
        #endregion

        #region Files
        /// <summary>
        /// remote path, destination
        /// </summary>
        private string RFileName;
        /// <summary>
        ///  local path
        /// </summary>
        private string LFileName;
        /// <summary>
        ///  file wrapper to get length of origin file
        /// </summary>
        private System.IO.FileInfo ToSentFile;
        /// <summary>
        /// fs to transfer files with filestream instead to pass all via heap
        /// </summary>
        private FileStream FS;
        /// <summary>
        /// binary reading stream helper
        /// </summary>
        private BinaryReader BR;
        /// <summary>
        /// binary writing stream helper
        /// </summary>
        private BinaryWriter BW;
        #endregion
        /// <summary>
        /// defines, whether request was sent
        /// </summary>
        private bool RequestSent = false;
        /// <summary>
        /// position at transmitting file - position of next file read
        /// </summary>
        private ulong FilePos = 0;
        /// <summary>
        /// constructor defines file join parameter
        /// if method is called at sender, reference to files will be opened
        /// </summary>
        /// <param name="PB">parent peerbase</param>
        /// <param name="sender">is sender or receiver</param>
        /// <param name="receiverAlias">name of target application</param>
        /// <param name="LocalFileName">local path to origin file</param>
        /// <param name="RemoteFileName">remote path to destination file</param>
        public Job_FileTransmission(QDNetPeerBase PB, bool sender, string receiverAlias, string LocalFileName, string RemoteFileName)
        {
            // define peerbase
            PeerBase = PB;
            // define, if sender
            Sender = sender;
            // define receivername
            ReceiverAlias = receiverAlias;
            // define local reference
            LFileName = LocalFileName;
            // if it is sender
            if (Sender) ToSentFile = new FileInfo(LocalFileName);
            // define remote file reference
            RFileName = RemoteFileName;
            // if it is sender
            if (Sender)
            {
                // get JobID from peerbase
                RequireJobID();
            }
        }
        /// <summary>
        /// getpacket method for peerbase
        /// </summary>
        /// <param name="PB">parent peerbase</param>
        /// <returns>packet</returns>
        public Packet GetPacket(QDNetPeerBase PB)
        {
            // if job is not garbage
            if (!Garbage)
            {
                // if it is sender
                if (Sender)
                {
                    // test, if prepare send file was not sent yet
                    if (!RequestSent)
                    {
                        // file prepare request should be sent
                        RequestSent = true;
                        // debug log
                        PeerBase.Log(LogType.ApplicationPipe, "Job_FileTransmission: sending fileprepare to " + ReceiverAlias);
                        // variable for packet
                        Packet TmpPacket = new Packet();
                        // set source alias
                        TmpPacket.SourceAlias = Configuration.MyAlias;
                        // set destination alias
                        TmpPacket.DestinationAlias = ReceiverAlias;
                        // define jobid
                        TmpPacket.JobID = JobID;
                        // set actiontype
                        TmpPacket.ActionType = ActionType.PrepareSendFile;
                        // FF transmissionnumber defines whole length
                        TmpPacket.FullLength = (uint)ToSentFile.Length;
                        // set dataarray
                        TmpPacket.DataBytes = Encoding.Default.GetBytes(RFileName);
                        // set transmissionlenght
                        TmpPacket.TransmissionLength = (uint)TmpPacket.DataBytes.Length;
                        // return packet with inquire guidance
                        return TmpPacket;
                    }
                    else
                    {
                        // variable for packet
                        Packet TmpPacket = new Packet();
                        // set source
                        TmpPacket.SourceAlias = Configuration.MyAlias;
                        // set destination
                        TmpPacket.DestinationAlias = ReceiverAlias;
                        // define jobid
                        TmpPacket.JobID = JobID;
                        // set actiontype
                        TmpPacket.ActionType = ActionType.SendFilePart;
                        // FF fullength defines whole length
                        TmpPacket.FullLength = (uint)ToSentFile.Length;
                        // packet to send size
                        uint ActTransmissSize = 0;
                        // last send, defines test on last receive, false is default
                        bool Last = false;
                        // If last packet
                        if (FilePos + (uint)Configuration.MaxPacketSize >= (uint)ToSentFile.Length)
                        {
                            // define last size
                            ActTransmissSize = (uint)ToSentFile.Length - (uint)FilePos;
                            // set so last record
                            Last = true;
                        }
                        else
                            // define maximumpacket size
                            ActTransmissSize = (uint)Configuration.MaxPacketSize;
                        // file pos is zero
                        if (FilePos == 0)
                        {
                            // open filestream
                            FS = new FileStream(LFileName, FileMode.Open);
                            // open buffen binary filestream
                            BR = new BinaryReader(FS);
                        }
                        // prepare dataarray
                        byte[] TmpToSend = new byte[ActTransmissSize];
                        // read from cache
                        BR.Read(TmpToSend, 0, (int)ActTransmissSize);
                        // add file pos
                        FilePos += ActTransmissSize;
                        // test, if event is defined
                        if (OnProgress != null)
                            // fire progress event at the sender
                            OnProgress(true, LFileName, RFileName, ToSentFile.Length, (long)FilePos);
                        // add dataarray to packet
                        TmpPacket.DataBytes = TmpToSend;
                        // add transmissionlength to packet
                        TmpPacket.TransmissionLength = (uint)TmpToSend.Length;
                        // if it is the last packet
                        if (Last)
                        {
                            // close input
                            BR.Close();
                            // close input
                            FS.Close();
                            // debug log
                            PeerBase.Log(LogType.AllData, "Job_FileTransmission: sent complete");
                            // test, if event is defined
                            if (FileTransmissionCompleted != null)
                                // fire transmission complete event
                                FileTransmissionCompleted(ReceiverAlias, LFileName);
                            // set job garbage
                            Garbage = true;
                        }
                        // return packet
                        return TmpPacket;
                    }
                }
            }
            // Returns null for a receiver, which never produces packets from this job, and for a
            // job already marked garbage, whether it finished or was cancelled. Callers must
            // accept null as meaning nothing to send.
            return null;
        }
        /// <summary>
        /// putpacket method for peerbase
        /// </summary>
        /// <param name="PB">parent peerbase</param>
        /// <param name="P">packet</param>
        public void PutPacket(QDNetPeerBase PB, Packet P)
        {
            // if job is not garbage
            if (!Garbage)
            {
                // if job is not sender
                if (!Sender)
                {
                    // actiontype is command to prepare
                    if (P.ActionType == ActionType.PrepareSendFile)
                    {
                        // read file ask command
                        LFileName = Encoding.Default.GetString(P.DataBytes);
                        // refresh sender alias
                        SenderAlias = P.SourceAlias;
                        // status log
                        PeerBase.Log(LogType.ApplicationPipe, "Job_FileTransmission: getting prepare send file information");
                        // try to create path location, detect previous file
                        try
                        {
                            // map to temporary file, to delete previous file
                            FileInfo TmpFile = new FileInfo(LFileName);
                            // the file stays inside the working folder
                            if (!TmpFile.FullName.StartsWith(Path.GetFullPath("./"))) throw new UnauthorizedAccessException(LFileName);
                            // if tmp file exists
                            if (TmpFile.Exists)
                                // delete file
                                TmpFile.Delete();
                            // create the file, so that a file that cannot be written cancels the job here
                            TmpFile.Create().Close();
                        }
                        catch
                        {
                            // set garbage
                            Garbage = true;
                            // cancel job, cause write ex
                            PeerBase.CancelJob(JobID, SenderAlias, CancelCause.CannotWrite);
                        }
                    }
                    else
                    {
                        // status log
                        PeerBase.Log(LogType.ApplicationPipe, "Job_FileTransmission: getting filepart");
                        // if file pos is zero
                        if (FilePos == 0)
                        {
                            // buffered filestream initialization
                            FS = new FileStream(LFileName, FileMode.Append);
                            // open buffen binary filestream
                            BW = new BinaryWriter(FS);
                        }
                        // write to stream
                        BW.Write(P.DataBytes);
                        // increment file pos
                        FilePos += (uint)P.DataBytes.Length;
                        // test, if event is defined
                        if (OnProgress != null)
                            // fire progress event at the receiver
                            OnProgress(false, LFileName, RFileName, P.FullLength, (long)FilePos);
                        // if it is the last say in transmission
                        if (FilePos == P.FullLength)
                        {
                            // close output
                            FS.Close();
                            // close output
                            BW.Close();
                            // set garbage
                            Garbage = true;
                            // debug log
                            PeerBase.Log(LogType.AllData, "Job_FileTransmission: received complete");
                            // test, if event is defined
                            if (FileTransmissionCompleted != null)
                                // fire transmission complete event
                                FileTransmissionCompleted(P.SourceAlias, LFileName);
                        }
                    }
                }
            }
        }
    }
}
