/*
 * Updates one remote client from the server in three chained steps. A remote call asks for the
 * client's version. If it differs, a file transfer sends the update DLL, and then a second remote
 * call tells the client to update and restart. Each step is created in the completion callback of
 * the step before it.
 */
using System;

namespace QDNet
{
    class ClientUpdate : Job
    {
        Job_RemoteProcedureCall Job_GetClientVersion = null;
        Job_FileTransmission Job_DLL = null;
        Job_RemoteProcedureCall Job_UpdateAndRestartClient = null;

        string DstAlias = "";
        int Progress = 0;

        public ClientUpdate(QDNetPeerBase PB, bool Sender, string DestinationAlias)
        {
            PeerBase = PB;
            DstAlias = DestinationAlias;
            if (Sender == true)
            {
                // Only the server runs updates; on any other peer the job is flagged as garbage at
                // once and does nothing.
                if (Configuration.MyAlias == Configuration.MyServer)
                {
                    // ask client ists version
                    Job_GetClientVersion = new Job_RemoteProcedureCall(PeerBase, true,
                        Configuration.MyAlias, DstAlias,
                        "QDNet.QDNetClientInformation", "GetVersion", new object());
                    Job_GetClientVersion.RPCCallback +=
                        new D_RPCCallback(Job_GetClientVersion_RPCCallback);
                }
                else
                    Garbage = true;
            }
        }

        private void Job_GetClientVersion_RPCCallback(object sender, object Data)
        {
            PeerBase.Log(3, "ClientUpdate.CheckedVersion: " + DstAlias + " client version: " +
                (Data as string) + " server version: " + Configuration.Version);
            // Any mismatch starts the transfer, including a result that is not a string, because
            // that result becomes null here.
            if ((Data as string) != Configuration.Version)
            {
                // copy files
                Job_DLL = new Job_FileTransmission(PeerBase, true, DstAlias,
                    "update\\QDNet.dll", "temp\\QDNet.dll");
                Job_DLL.FileTransmissionCompleted +=
                    new D_FileTransmissionCompleted(Job_DLL_FileTransmissionCompleted);
            }
            else
            {
                // I am done, update job
                Job_GetClientVersion.Garbage = true;
            }
        }

        /// <summary>
        /// This runs only after the DLL has fully arrived, so the client is not told to restart
        /// before the file is in place.
        /// </summary>
        private void Job_DLL_FileTransmissionCompleted(string receiver, string localfilename)
        {
            // update and restart client
            Job_UpdateAndRestartClient = new Job_RemoteProcedureCall(PeerBase, true,
                                Configuration.MyAlias, DstAlias,
                                "QDNet.QDNetClientInformation", "UpdateRestart", new object());
        }
    }
}
