/*
 * The contracts between the Dispatcher and the subsystems it hosts. Dispatcher offers
 * IDispatcherActions and IUIActions. A registered subsystem takes one of two shapes, ISubsystem or
 * IHelperSubsystem, and DispatchRequest asks its CanHandleRequest before calling Execute. The
 * action interfaces, such as IReportingActions, are what subsystems look up in each other through
 * GetSubsystemActions.
 */
using System;
using System.Windows.Forms;
using System.Xml;

namespace HelperLib
{
	public interface ISubsystem
	{
		bool Initialize(IDispatcherActions dispatcherActions, SubsystemInitStage stage);

		RequestHandlingType CanHandleRequest(SubsystemMessage request);

		/// <summary>
		/// Judges the sender rather than the request. A CannotHandle answer makes the dispatcher
		/// skip this subsystem both for routing and for the sender-filtered GetSubsystemActions.
		/// </summary>
		RequestHandlingType CanHandleRequest(uint senderProcessId, uint senderSessionId);

		bool Execute(SubsystemMessage request);
	}

	public interface IHelperSubsystem
	{
		bool Initialize(IDispatcherActions dispatcherActions, SubsystemInitStage stage);

		RequestHandlingKind CanHandleRequest(RequestStruct request);

		void Execute(RequestStruct request);

		void Deinitialize();
	}

	public interface IDispatcherActions
	{
		Config GetMachineConfig();

		object daFindSubsystemInterface(Type type);

		T GetSubsystemActions<T>() where T : class;

		T GetSubsystemActions<T>(uint senderProcessId, uint senderSessionId) where T : class;

		bool DispatchRequest(SubsystemMessage request);
	}

	public interface ISubsystemActions
	{
	}

	public interface IReportingActions : ISubsystemActions
	{
		bool LogEvent(EventLogClientSender sender, EventLogClientLevel level, string message);
	}

	public interface ITrayIconActions : ISubsystemActions
	{
		void TrayIconDisplayMessage(string message);
	}

	public interface ITelemetryActions : ISubsystemActions
	{
		void SendPKITelemetryData(XmlNode pki, string rootThumbprint);

		void SendExploitTelemetryData(XmlNode exploit, string report);
	}

	public interface IUIActions
	{
		void uiWakeUp();
	}

	public interface IUIActionsNotification
	{
		void uiOnInit(IUIActions uiActions);

		void uiOnAppMsg(int msg);

		void uiOnShown();

		void uiOnClosing(FormClosingEventArgs e);
	}
}
