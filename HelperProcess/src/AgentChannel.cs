using HelperLib;

namespace HelperProcess
{
    /// <summary>
    /// The agent's end of its session's channel: it hands each request it reads to the
    /// dispatcher and handles none itself.
    /// </summary>
    public class AgentChannel : BaseSubsystemClient
    {
        private readonly int SessionId;

        public AgentChannel(int sessionId) : base(createServer: true)
        {
            SessionId = sessionId;
        }

        protected override string ServerName
        {
            get { return "."; }
        }

        protected override string ChannelName
        {
            get { return string.Format("EMET_Agent_{0}", SessionId); }
        }

        public override RequestHandlingType CanHandleRequest(SubsystemMessage request)
        {
            return RequestHandlingType.NoHandling;
        }

        public override RequestHandlingType CanHandleRequest(uint senderProcessId, uint senderSessionId)
        {
            return RequestHandlingType.CannotHandle;
        }
    }
}
