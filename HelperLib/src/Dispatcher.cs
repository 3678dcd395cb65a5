using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace HelperLib
{
	/// <summary>
	/// Hosts the subsystems of a process: initializes them stage by stage, routes the requests
	/// that the channel reads, and lets each find the actions of the others.
	/// </summary>
	public class Dispatcher : IDispatcherActions, IUIActions
	{
		public const int WM_APP_WAKEUP = 0x8001;

		private readonly List<object> Subsystems = new List<object>();
		private readonly Config MachineConfig;
		private IUIActionsNotification UI;

		public Dispatcher(Config machineConfig)
		{
			MachineConfig = machineConfig;
		}

		/// <summary>
		/// Subsystems are kept in registration order. The UI subsystem is told of the dispatcher
		/// here.
		/// </summary>
		public void Register(object subsystem)
		{
			Subsystems.Add(subsystem);

			if (subsystem is IUIActionsNotification && UI == null)
			{
				UI = (IUIActionsNotification)subsystem;
				UI.uiOnInit(this);
			}
		}

		/// <summary>
		/// Every subsystem is initialized at Pre, then all at PreWatson, then all at Normal.
		/// </summary>
		public void Initialize()
		{
			foreach (SubsystemInitStage stage in new[] { SubsystemInitStage.Pre, SubsystemInitStage.PreWatson, SubsystemInitStage.Normal })
			{
				foreach (object subsystem in Subsystems)
				{
					bool initialized = (subsystem is ISubsystem) ?
						((ISubsystem)subsystem).Initialize(this, stage) :
						((IHelperSubsystem)subsystem).Initialize(this, stage);

					if (!initialized)
					{
						Diagnostics.TraceError("{0} failed to initialize at stage {1}", subsystem.GetType().FullName, stage);
					}
				}
			}
		}

		public void Deinitialize()
		{
			foreach (object subsystem in Subsystems)
			{
				if (subsystem is IHelperSubsystem)
				{
					((IHelperSubsystem)subsystem).Deinitialize();
				}

				if (subsystem is IDisposable)
				{
					((IDisposable)subsystem).Dispose();
				}
			}
		}

		public Config GetMachineConfig()
		{
			return MachineConfig;
		}

		public object daFindSubsystemInterface(Type type)
		{
			return Subsystems.Find(type.IsInstanceOfType);
		}

		public T GetSubsystemActions<T>() where T : class
		{
			return (T)daFindSubsystemInterface(typeof(T));
		}

		public T GetSubsystemActions<T>(uint senderProcessId, uint senderSessionId) where T : class
		{
			return (T)Subsystems.Find(s => s is T &&
				!(s is ISubsystem && ((ISubsystem)s).CanHandleRequest(senderProcessId, senderSessionId) == RequestHandlingType.CannotHandle));
		}

		/// <summary>
		/// Offers the request to each subsystem in turn. A HandleOnce answer, or a helper
		/// subsystem that handles it, ends the search; HandleAndPass goes on.
		/// </summary>
		public bool DispatchRequest(SubsystemMessage request)
		{
			bool handled = false;

			foreach (object subsystem in Subsystems.ToArray())
			{
				if (subsystem is ISubsystem)
				{
					ISubsystem target = (ISubsystem)subsystem;
					RequestHandlingType handling = target.CanHandleRequest(request);
					if (handling == RequestHandlingType.NoHandling ||
						target.CanHandleRequest(request.SenderProcessId, request.SenderSessionId) == RequestHandlingType.CannotHandle)
					{
						continue;
					}

					handled = target.Execute(request);
					if (handling == RequestHandlingType.HandleOnce)
					{
						break;
					}
				}
				else
				{
					IHelperSubsystem helper = (IHelperSubsystem)subsystem;
					RequestStruct helperRequest = new RequestStruct { Code = request.Code, Body = request.RequestBody };
					if (helper.CanHandleRequest(helperRequest) == RequestHandlingKind.CannotHandle)
					{
						continue;
					}

					helper.Execute(helperRequest);
					handled = true;
					break;
				}
			}

			return handled;
		}

		/// <summary>
		/// Posts the wake-up message to the thread of the UI subsystem's window.
		/// </summary>
		public void uiWakeUp()
		{
			if (UI is ISynchronizeInvoke)
			{
				((ISynchronizeInvoke)UI).BeginInvoke(new Action<int>(UI.uiOnAppMsg), new object[] { WM_APP_WAKEUP });
			}
			else if (UI != null)
			{
				UI.uiOnAppMsg(WM_APP_WAKEUP);
			}
		}
	}
}
