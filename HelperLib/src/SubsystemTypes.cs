using System.Xml;

namespace HelperLib
{
	/// <summary>
	/// Several names in the parts mean one value, so each enum declares them as aliases.
	/// </summary>
	public enum RequestCodes
	{
		TrayIcon = 1,
		DisplayMessage = TrayIcon,
		RC_REPORTING = 2,
		PKIPinning = 3,
		DO_CRYPTO_EVENT = 4
	}

	public enum RequestHandlingType
	{
		NoHandling = 0,
		CannotHandle = NoHandling,
		RHT_UNKNOWN = NoHandling,
		AllowHandling = 1,
		HandleOnce = AllowHandling,
		RHT_SPECIFIC_TARGET = AllowHandling,
		AllowAll = 2,
		HandleAndPass = AllowAll,
		RHT_ACTIONS_ARE_NOT_ASYNCHRONOUS = AllowAll
	}

	public enum RequestHandlingKind
	{
		CannotHandle = 0,
		DontHandle = CannotHandle,
		DataProcessing = 1,
		HandleSynchInRequestorThread = 2
	}

	public enum SubsystemInitStage
	{
		Pre = 0,
		PreWatson = 1,
		DaInitializeSecondStage = PreWatson,
		SubsystemInitGet3rdPartyObjects = PreWatson,
		Normal = 2,
		DaInitializeThirdStage = Normal,
		SubsystemInitFinal = Normal
	}

	[System.Flags]
	public enum ReportingSettings
	{
		REPNone = 0,
		EventLog = 1,
		REPApplicationEventLog = EventLog,
		EnableTrayIconNotifications = 2,
		Telemetry = 4,
		Enabled = Telemetry
	}

	public enum EventLogClientLevel
	{
		Informational = 0,
		Information = Informational,
		Warning = 1,
		EVL_LEVEL_WARN = Warning,
		Error = 2,
		EVL_LEVEL_ERR = Error,
		Critical = 3
	}

	public enum EventLogClientSender
	{
		Service = 0,
		TrayIcon = 1,
		Configuration = 2,
		EMETConf = Configuration,
		PKISubsystem = 3,
		PKIPinningSubsystemClass = PKISubsystem,
		PKISvc = PKISubsystem
	}

	public enum RequestReplyType
	{
		NoReply = 0,
		WaitReply = 1
	}

	public enum ExploitAction
	{
		ErrorReporting = 0,
		Audit = 1
	}

	/// <summary>
	/// One member for each mitigation that an exploit or audit report can name.
	/// </summary>
	public enum ExploitReportCodes
	{
		DEP,
		SEHOP,
		NullPage,
		HeapSpray,
		EAF,
		EAFPlus,
		MandatoryASLR,
		BottomUpASLR,
		LoadLib,
		MemProt,
		Caller,
		SimExecFlow,
		StackPivot,
		ASR
	}

	/// <summary>
	/// A request as it travels on the agent's channel, with the reply its handler sets.
	/// </summary>
	public class SubsystemMessage
	{
		public RequestCodes Code;
		public int SubCode;
		public RequestReplyType ReplyType;
		public XmlNodeList RequestBody;
		public uint SenderProcessId;
		public uint SenderSessionId;
		public uint ReplyCode;
		public string ReplyValue;
	}

	/// <summary>
	/// The code and body of a request, as helper subsystems receive it.
	/// </summary>
	public class RequestStruct
	{
		public RequestCodes Code;
		public XmlNodeList Body;
	}
}
