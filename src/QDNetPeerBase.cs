using System;
using System.Collections;
using System.Reflection;

namespace QDNet
{
    /// <summary>
    /// Common base of QDNetServer and QDNetClient: logging, active jobs,
    /// the assembly repository for remote procedure calls and job events.
    /// </summary>
    public abstract class QDNetPeerBase
    {
        /// <summary>
        /// log outputs, receiving messages up to Configuration.LogLevel
        /// </summary>
        public event D_LogWrite LogOutputs;
        /// <summary>
        /// raised when a job for an incoming packet is created
        /// </summary>
        public event D_OnCreateJob OnCreateJob;
        /// <summary>
        /// active jobs by job id (UInt64)
        /// </summary>
        public Hashtable ActiveJobs = new Hashtable();
        public ArrayList Peers = new ArrayList();
        /// <summary>
        /// listeners informed when an rpc class of their type is activated
        /// </summary>
        public ArrayList ActivationListeners = new ArrayList();

        /// <summary>
        /// Writes a log message to the log outputs.
        /// </summary>
        /// <param name="Level">level of the message</param>
        /// <param name="Text">message</param>
        public void Log(int Level, string Text)
        {
            D_LogWrite Outputs = LogOutputs;
            if (Level <= Configuration.LogLevel && Outputs != null)
                Outputs(Text);
        }

        /// <summary>
        /// Registers every type of an assembly for remote procedure calls.
        /// </summary>
        /// <param name="Asm">assembly</param>
        public void addAssembly(Assembly Asm)
        {
            foreach (Type T in Asm.GetTypes())
                RuntimeConfig.ASM[T.FullName] = Asm;
        }

        /// <summary>
        /// Updates the last access time of a job.
        /// </summary>
        /// <param name="J">job</param>
        public void Touch(Job J)
        {
            J.AliveSince = DateTime.Now;
        }

        /// <summary>
        /// Reports a job created for an incoming packet.
        /// </summary>
        /// <param name="J">job</param>
        public void CreatedJob(Job J)
        {
            if (OnCreateJob != null) OnCreateJob(J);
        }

        /// <summary>
        /// Informs the activation listeners of the rpc class's type.
        /// </summary>
        /// <param name="RPCClass">activated class</param>
        /// <param name="InvokeMethod">method to be invoked</param>
        public void CreateRPCClass(QDNetRPCClass RPCClass, MethodInfo InvokeMethod)
        {
            foreach (ActivationListener AL in ActivationListeners)
                if (AL.TypeName == RPCClass.GetType().Name && AL.OnCreate != null)
                    AL.OnCreate(RPCClass, InvokeMethod);
        }

        /// <summary>
        /// Sends a cancel packet for a job towards the peer holding it.
        /// </summary>
        /// <param name="JobID">job id</param>
        /// <param name="Alias">alias of the peer holding the job</param>
        /// <param name="CC">cause</param>
        public abstract void CancelJob(UInt64 JobID, string Alias, CancelCause CC);

        /// <summary>
        /// Gets a new job id, handed to the callback once known.
        /// </summary>
        /// <param name="Callback">receives the job id</param>
        internal abstract void RequireJobID(D_JobID Callback);
    }
}
