/*
 * Holds the sensor state-machine states that wait for one device reply and then pick the next
 * state. Each state is a singleton that its static Create/Delete pair sets and clears. The Do
 * methods block on the action's server sync object for up to the TCP timeout and translate the
 * reply through the command interpreter. They store the result in the sensor data or the pending
 * command, mark the action done and switch state; a command-interface failure becomes
 * ExceptionCleanupStop, and any other failure aborts the interpreter and becomes
 * ExceptionCleanupInitialize. The initializing states chain one query to the next during
 * connection setup, reusing one get-value action whose ID they rewrite before each hand-off, while
 * CStateGettingLevelStatus reacts to inclination and system-message events.
 */
using System;
using log4net;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.EventInterface;
using Alrinor.Disto.Api.GeoMath;

namespace Alrinor.Disto.Api.SystemInterface
{
	#region CStateGettingLevelStatus

	/// <summary>
	/// State entered while a level-mode request waits for the device's inclination or off-level
	/// events; it answers some commands directly and routes events according to the current level
	/// mode.
	/// </summary>
	internal class CStateGettingLevelStatus : CStateProcessing
	{
		/// <summary>
		/// Single shared instance; null until Create runs and again after Delete, so Instance must
		/// not be used outside that window.
		/// </summary>
		private static CStateGettingLevelStatus _Instance;
		public static CStateGettingLevelStatus Instance { get { return _Instance; } }

		#region constructor / destructor
		public static void Create()
		{
			_Instance = new CStateGettingLevelStatus();
		}

		public static void Delete()
		{
			_Instance = null;
		}
		#endregion

		/// <summary>
		/// Completes the current command at once with a LaserMode response carrying code 0 and
		/// stays in this state; no action is started here.
		/// </summary>
		public override void SetLaserMode(StateMachineContext p_Context, LaserMode p_LaserMode)
		{
			CCommandSensor command = (CCommandSensor)p_Context.GetCurrentCommandContext();
			command.AssembleResult(new Response(ECommand.LaserMode, 0));

			p_Context.ChangeState(this);
		}

		public override void SetImageZoom(StateMachineContext p_Context, ImageZoom p_ImageZoom)
		{
			_SetImageZoom(p_Context, p_ImageZoom);
		}

		/// <summary>
		/// Same pattern as SetLaserMode: the stop request is answered with code 0 and reported as
		/// accepted by returning true, without leaving this state.
		/// </summary>
		public override bool PositionStop(StateMachineContext p_Context, PositioningAxis p_Axis)
		{
			CCommandSensor command = (CCommandSensor)p_Context.GetCurrentCommandContext();
			command.AssembleResult(new Response(ECommand.PositionStop, 0));

			p_Context.ChangeState(this);
			return true;
		}

		/// <summary>
		/// Chooses the next state from the stored level mode and the reported plane state;
		/// combinations the code does not expect end the command through ExceptionCleanupStop.
		/// </summary>
		public override bool InclinationLevelChanged(StateMachineContext p_Context, SensorEventInclinationPlaneChanged p_Event)
		{
			bool handled;
			CSensorImplementation context = (CSensorImplementation)p_Context;		// aliasing!
			SensorInterface sensorApi = (SensorInterface)context.GetInterface();
			CCommandSensor command = (CCommandSensor)p_Context.GetCurrentCommandContext();

			// The event is recorded first, so the branches below and the following states see the
			// updated inclination plane state.
			context.UpdateInclinationPlaneState(p_Event);

			// In Enabled or Resume mode, an Identical or Disabled plane state finishes the wait
			// and resumes angle measurement; any other plane state leaves the request pending and
			// returns false.
			if (sensorApi.SensorData.LevelMode == LevelMode.Enabled || sensorApi.SensorData.LevelMode == LevelMode.Resume)
			{
				if (p_Event.State == InclinationPlaneState.Identical)
				{
					handled = true;
					p_Context.ChangeState(CStateMeasuringAngle.Instance, p_Context.GetAction((uint)EActionIdentifiers.MeasureAngle));
				}
				else if (p_Event.State == InclinationPlaneState.Disabled)
				{
					// The device reports leveling off, so the stored level mode is set to Disabled
					// to match before measuring resumes.
					context.UpdateLevelMode(LevelMode.Disabled);
					handled = true;
					p_Context.ChangeState(CStateMeasuringAngle.Instance, p_Context.GetAction((uint)EActionIdentifiers.MeasureAngle));
				}
				else
				{
					handled = false;
					p_Context.ChangeState(this);
				}
			}
			else if (sensorApi.SensorData.LevelMode == LevelMode.Disabled)
			{
				// With the stored mode Disabled, only a Disabled plane state is accepted; for
				// example, an Identical event here throws ExceptionCleanupStop.
				if (p_Event.State == InclinationPlaneState.Disabled)
				{
					handled = true;
					p_Context.ChangeState(CStateMeasuringAngle.Instance, p_Context.GetAction((uint)EActionIdentifiers.MeasureAngle));
				}
				else
				{
					throw new ExceptionCleanupStop();
				}
			}
			else if (sensorApi.SensorData.LevelMode == LevelMode.Immediate)
			{
				// Immediate mode handles a one-shot check: Identical completes the command with
				// the event's error code and returns to Ready, unlike the other modes, which go on
				// measuring angles.
				if (p_Event.State == InclinationPlaneState.Identical)
				{
					handled = true;
					command.AssembleResult(new Response(ECommand.LevelMode, p_Event.ErrorCode));
					p_Context.ChangeState(CStateReady.Instance);
				}
				else
				{
					throw new ExceptionCleanupStop();
				}
			}
			else
			{
				throw new ExceptionCleanupStop();
			}

			return handled;
		}

		/// <summary>
		/// Handles device warnings while waiting; handled is true only for an OffLevel warning that
		/// arrives while the engine still holds a level-changed sync object.
		/// </summary>
		public override bool SystemMessage(StateMachineContext p_Context, SensorEventSystemMessage p_Event)
		{
			CSensorImplementation context = (CSensorImplementation)p_Context;		// aliasing!
			CSensorStateMachineEngine engine = (CSensorStateMachineEngine)p_Context.GetStateMachineEngine();
			CCommandSensor command = (CCommandSensor)p_Context.GetCurrentCommandContext();
			bool handled;
			// A non-null LevelChangedSyncObj means a level request is still outstanding, so only
			// then is the command result assembled from this event.
			bool levelRequestPending = engine.LevelChangedSyncObj != null;

			context.UpdateSystemMessage(p_Event);

			if (p_Event.MessageType == ESystemMessage.Warning)
			{
				// Example: with a request pending, a set OffLevel warning fills the result with
				// the event's error code, moves to CStateOffLevel and returns true; if the warning
				// is cleared, measuring resumes and the return value still equals the pending
				// flag, although no result is assembled.
				if (p_Event.GetSystemWarning() == ESystemWarning.OffLevel)
				{
					handled = levelRequestPending;
					if (p_Event.MessageSet)
					{
						if (handled)
						{
							command.AssembleResult(new Response(ECommand.LevelMode, p_Event.ErrorCode));
						}
						p_Context.ChangeState(CStateOffLevel.Instance);
					}
					else
					{
						p_Context.ChangeState(CStateMeasuringAngle.Instance, p_Context.GetAction((uint)EActionIdentifiers.MeasureAngle));
					}
				}
				else if (p_Event.GetSystemWarning() == ESystemWarning.LevelSensorInitializing)
				{
					// The level sensor is still initializing, so the state is kept and a later
					// event is awaited.
					handled = false;
					p_Context.ChangeState(this);
				}
				else if (p_Event.GetSystemWarning() == ESystemWarning.LevelSensorCalibrating)
				{
					// A calibrating level sensor moves the machine to the calibration state; the
					// pending command is not answered here.
					handled = false;
					p_Context.ChangeState(CStateCalibratingLevelSensor.Instance);
				}
				else
				{
					// Any other warning is logged and ignored, and the state is kept.
					handled = false;
					context.Logger.Warn(string.Format("unhandled system event (state={0} type={1} bit={2}) processed in state StateGettingLevelStatus", p_Event.MessageSet.ToString(), p_Event.MessageType.ToString(), p_Event.BitNumber));
					p_Context.ChangeState(this);
				}
			}
			else
			{
				// Messages that are not warnings are treated the same way: logged, reported as
				// unhandled, state kept.
				handled = false;
				context.Logger.Warn(string.Format("unhandled system event (state={0} type={1} bit={2}) processed in state StateGettingLevelStatus", p_Event.MessageSet.ToString(), p_Event.MessageType.ToString(), p_Event.BitNumber));
				p_Context.ChangeState(this);
			}

			return handled;
		}
	}

	#endregion

	#region CStateGettingMotorStatus
	/// <summary>
	/// Waits for the motor-status reply, puts it into the current command's result and returns to
	/// Ready.
	/// </summary>
	internal class CStateGettingMotorStatus : CStateProcessing
	{
		private static CStateGettingMotorStatus _Instance;
		public static CStateGettingMotorStatus Instance { get { return _Instance; } }

		#region constructor / destructor
		public static void Create()
		{
			_Instance = new CStateGettingMotorStatus();
		}

		public static void Delete()
		{
			_Instance = null;
		}
		#endregion

		private CStateGettingMotorStatus()
		{
		}

		internal override void Do(StateMachineContext p_Context, params object[] parameters)
		{
			CSensorImplementation context = (CSensorImplementation)p_Context;		// aliasing!
			CActionGetMotorStatus action = (CActionGetMotorStatus)context.GetAction((uint)EActionIdentifiers.GetMotorStatus);
			// The wait below blocks on this sync object, and the interpreter later translates the
			// reply it carries.
			SyncObject<Message> syncobj = (SyncObject<Message>)action.GetServerSyncObj();
			CCommandSensor command = (CCommandSensor)p_Context.GetCurrentCommandContext();

			try
			{
				// Any interrupt other than ActionsDone or Timeout falls through with no state change
				// and no exception.
				EInterruptReason interrupt = p_Context.WaitOnActionDone(syncobj, WaitMask.ReplyOrException, context.TcpTimeout);
				if (interrupt == EInterruptReason.ActionsDone)
				{
					Response response = context.CommandInterpreter.Translate(syncobj);
					// The reply is handed to the command even when it is an error, so the caller
					// sees the device error code; the warning is only logged.
					command.AssembleResult(response);

					if (response.IsError)
					{
						context.Logger.Warn(string.Format("get motor status failed with error @E{0:0000}", response.ErrorCode));
					}

					// Done is called on every exit path, success or failure, so the action is
					// completed before the state changes or the exception leaves.
					action.Done();		// complete the action

					p_Context.ChangeState(CStateReady.Instance);
				}
				else if (interrupt == EInterruptReason.Timeout)
				{
					context.Logger.Error(string.Format("get motor status timed out after {0}ms", context.TcpTimeout));
					// Thrown inside the try, so one of the catch clauses below handles it and
					// marks the action done.
					throw new ExceptionTimeout();
				}
			}
			catch (ExceptionCommandInterface e)
			{
				// Command-interface errors only stop the current command, via
				// ExceptionCleanupStop, without aborting the interpreter.
				action.Done();		// complete the action

				// actually a warning (command could not be executed)
				throw new ExceptionCleanupStop(e);
			}
			catch (Exception e)
			{
				// Any other error, including the timeout above unless it is a command-interface
				// exception, aborts the interpreter and asks for reinitialization.
				context.Logger.Error("get motor status failed", e);
				action.Done();		// complete the action

				context.CommandInterpreter.Abort();

				throw new ExceptionCleanupInitialize(e);
			}
		}
	}
	#endregion

	#region CStateGettingTemperatures
	/// <summary>
	/// Same reply-wait pattern as the motor-status state, for the temperatures query; the response
	/// goes into the command result and the machine returns to Ready.
	/// </summary>
	internal class CStateGettingTemperatures : CStateProcessing
	{
		private static CStateGettingTemperatures _Instance;
		public static CStateGettingTemperatures Instance { get { return _Instance; } }

		#region constructor / destructor
		public static void Create()
		{
			_Instance = new CStateGettingTemperatures();
		}

		public static void Delete()
		{
			_Instance = null;
		}
		#endregion

		internal override void Do(StateMachineContext p_Context, params object[] parameters)
		{
			CSensorImplementation context = (CSensorImplementation)p_Context;		// aliasing!
			AsyncSubsystem.Action action = p_Context.GetAction((uint)EActionIdentifiers.GetTemperatures);
			SyncObject<Message> syncobj = (SyncObject<Message>)action.GetServerSyncObj();
			CCommandSensor command = (CCommandSensor)p_Context.GetCurrentCommandContext();

			try
			{
				// Blocks up to context.TcpTimeout milliseconds for a reply or an exception; as in
				// the motor-status state, other interrupt reasons leave without a state change.
				EInterruptReason interrupt = p_Context.WaitOnActionDone(syncobj, WaitMask.ReplyOrException, context.TcpTimeout);
				if (interrupt == EInterruptReason.ActionsDone)
				{
					Response response = context.CommandInterpreter.Translate(syncobj);
					command.AssembleResult(response);

					if (response.IsError)
					{
						context.Logger.Warn(string.Format("get temperature failed with error @E{0:0000}", response.ErrorCode));
					}

					action.Done();		// complete the action

					p_Context.ChangeState(CStateReady.Instance);
				}
				else if (interrupt == EInterruptReason.Timeout)
				{
					context.Logger.Error(string.Format("get temperature timed out after {0}ms", context.TcpTimeout));
					throw new ExceptionTimeout();
				}
			}
			catch (ExceptionCommandInterface e)
			{
				action.Done();		// complete the action

				// actually a warning (command could not be executed)
				throw new ExceptionCleanupStop(e);
			}
			catch (Exception e)
			{
				context.Logger.Error("get temperature failed", e);
				action.Done();		// complete the action

				context.CommandInterpreter.Abort();

				throw new ExceptionCleanupInitialize(e);
			}
		}
	}
	#endregion

	#region CStateGettingValue
	/// <summary>
	/// Serves a single get-value query whose data item is selected by the action's ID, then hands
	/// control back through the context's history.
	/// </summary>
	internal class CStateGettingValue : CStateProcessing
	{
		private static CStateGettingValue _Instance;
		public static CStateGettingValue Instance { get { return _Instance; } }

		#region constructor / destructor
		public static void Create()
		{
			_Instance = new CStateGettingValue();
		}

		public static void Delete()
		{
			_Instance = null;
		}
		#endregion

		internal override void Do(StateMachineContext p_Context, params object[] parameters)
		{
			CSensorImplementation context = (CSensorImplementation)p_Context;		// aliasing!
			CActionGetValue action = (CActionGetValue)p_Context.GetAction((uint)EActionIdentifiers.GetValue);
			SyncObject<Message> syncobj = (SyncObject<Message>)action.GetServerSyncObj();
			CCommandSensor command = (CCommandSensor)p_Context.GetCurrentCommandContext();

			try
			{
				EInterruptReason interrupt = p_Context.WaitOnActionDone(syncobj, WaitMask.ReplyOrException, context.TcpTimeout);
				if (interrupt == EInterruptReason.ActionsDone)
				{
					Response response = context.CommandInterpreter.Translate(syncobj);
					// The command result is assembled before the error check, so callers receive
					// error replies too.
					command.AssembleResult(response);

					if (response.IsError)
					{
						context.Logger.Warn(string.Format("get value {0} failed with error @E{1:0000}", action.ID.ToString(), response.ErrorCode));
					}

					action.Done();		// complete the action

					// Sensor data is only updated for successful replies; an error leaves the
					// stored values unchanged.
					if (!response.IsError)
					{
						SensorInterface sensorApi = (SensorInterface)context.GetInterface();

						// Each ID selects where the value goes: HTime to operating hours as a
						// double, SN to the serial number as an int, PinState and
						// TiltSensitivityMode through the context's update methods. Any other ID
						// still completes the command but stores nothing.
						switch (action.ID)
						{
							case EDataIdentifier.HTime:
								sensorApi.AccessibleSensorData.OperatingHours = (double)response.Result;
								break;

							case EDataIdentifier.SN:
								sensorApi.AccessibleSensorData.SerialNumber = (int)response.Result;
								break;

							case EDataIdentifier.PinState:
								context.UpdatePinStatus((int)response.Result);
								break;

							case EDataIdentifier.TiltSensitivityMode:
								// The result is read as an int and then converted to the
								// TiltSensorMode enum.
								context.UpdateTiltSensitivityMode((TiltSensorMode)(int)response.Result);
								break;
						}
					}

					// Unlike the other query states, this does not go to Ready; it calls
					// RestoreHistory after the result is delivered and the action completed.
					p_Context.RestoreHistory();
				}
				else if (interrupt == EInterruptReason.Timeout)
				{
					context.Logger.Error(string.Format("get value {0} timed out after {1}ms!", action.ID.ToString(), context.TcpTimeout));
					throw new ExceptionTimeout();
				}
			}
			catch (ExceptionCommandInterface e)
			{
				// actually a warning (command could not be executed)
				action.Done();
				// Same split as elsewhere: a command-interface error stops only the command, and
				// anything else aborts the interpreter and requests reinitialization.
				throw new ExceptionCleanupStop(e);
			}
			catch (Exception e)
			{
				context.Logger.Error("get value failed", e);

				action.Done();
				context.CommandInterpreter.Abort();

				throw new ExceptionCleanupInitialize(e);
			}
		}
	}
	#endregion

	#region base class CStateInitializing : CStateSensor
	/// <summary>
	/// Base for the connection-time query states; it maps each error path either to a disconnect or
	/// back to Initialized, and reports Initializing to the outside.
	/// </summary>
	internal abstract class CStateInitializing : CStateSensor
	{
		/// <summary>
		/// A serious error during initialization tears the connection down rather than retrying the
		/// query.
		/// </summary>
		internal override void CleanupInitialize(StateMachineContext p_Context, Exception p_ExceptionContext)
		{
			CSensorImplementation context = (CSensorImplementation)p_Context;		// aliasing!
			context.Logger.Warn(string.Format("handling CleanupInitialize in state {0} due to error", p_Context.GetStateMachineEngine().GetCurrentState()), p_ExceptionContext);

			_DoDisconnect(p_Context);
		}

		/// <summary>
		/// Losing the device during initialization takes the same disconnect path as
		/// CleanupInitialize.
		/// </summary>
		internal override void DeviceConnectionLost(StateMachineContext p_Context)
		{
			CSensorImplementation context = (CSensorImplementation)p_Context;		// aliasing!
			context.Logger.Warn(string.Format("handling DeviceConnectionLost in state {0}", p_Context.GetStateMachineEngine().GetCurrentState()));

			_DoDisconnect(p_Context);
		}

		/// <summary>
		/// A command-level error is softer: the connection is kept and the machine falls back to
		/// Initialized, skipping the rest of the query chain.
		/// </summary>
		public override void CleanupStop(StateMachineContext p_Context, Exception p_ExceptionContext)
		{
			CSensorImplementation context = (CSensorImplementation)p_Context;		// aliasing!
			context.Logger.Warn(string.Format("handling CleanupStop in state {0} due to error", p_Context.GetStateMachineEngine().GetCurrentState()), p_ExceptionContext);

			p_Context.ChangeState(CStateInitialized.Instance);
		}

		/// <summary>
		/// Every initializing state reports SensorState.Initializing externally.
		/// </summary>
		public override SensorState GetExternalState()
		{
			return SensorState.Initializing; ;
		}

		/// <summary>
		/// Stops channel monitoring, then starts the disconnect action for the command channel.
		/// </summary>
		private void _DoDisconnect(StateMachineContext p_Context)
		{
			CSensorImplementation context = (CSensorImplementation)p_Context;		// aliasing!

			try
			{
				// A failure while stopping monitoring is logged and swallowed, so it cannot keep
				// the disconnect from starting.
				try { context.StopChannelMonitoring(); }
				catch (Exception e) { context.Logger.Error("error while shutting down subsystem services!", e); }
			}
			finally
			{
				// In finally, so the move to CStateDisconnectingCommandChannel happens even if
				// logging the error itself throws.
				p_Context.ChangeState(CStateDisconnectingCommandChannel.Instance, p_Context.GetAction((uint)EActionIdentifiers.DisconnectCommandChannel));
			}
		}
	}

	#region CStateInitGettingBatteryState

	/// <summary>
	/// Init step that reads the battery state and then starts switching the laser off.
	/// </summary>
	internal class CStateInitGettingBatteryState : CStateInitializing
	{
		private static CStateInitGettingBatteryState _Instance;
		public static CStateInitGettingBatteryState Instance { get { return _Instance; } }

		#region constructor / destructor
		public static void Create()
		{
			_Instance = new CStateInitGettingBatteryState();
		}

		public static void Delete()
		{
			_Instance = null;
		}
		#endregion

		internal override void Do(StateMachineContext p_Context, params object[] parameters)
		{
			CSensorImplementation context = (CSensorImplementation)p_Context;		// aliasing!
			CActionGetBatteryState action = (CActionGetBatteryState)p_Context.GetAction((uint)EActionIdentifiers.GetBatteryState);
			SyncObject<Message> syncobj = (SyncObject<Message>)action.GetServerSyncObj();

			try
			{
				EInterruptReason interrupt = p_Context.WaitOnActionDone(syncobj, WaitMask.ReplyOrException, context.TcpTimeout);
				if (interrupt == EInterruptReason.ActionsDone)
				{
					Response response = context.CommandInterpreter.Translate(syncobj);

					// An error reply only logs a warning and the chain continues, so a failed
					// battery query does not stop initialization.
					if (!response.IsError)
					{
						SensorInterface sensorApi = (SensorInterface)context.GetInterface();
						// The result is cast directly to SensorBatteryState and written into the
						// sensor data.
						SensorBatteryState newBatteryState = (SensorBatteryState)response.Result;
						sensorApi.AccessibleSensorData.BatteryState = newBatteryState;
					}
					else
					{
						context.Logger.Warn(string.Format("get battery failed with error @E{0:0000}", response.ErrorCode));
					}

					action.Done();		// complete the action

					// next command in series
					// set laser off to avoid burning a laser at sub-level
					CActionSetLaserMode laserAction = (CActionSetLaserMode)p_Context.GetAction((uint)EActionIdentifiers.SetLaserMode);
					// The laser action is a shared instance; its mode is set before it is passed
					// as the next state's action.
					laserAction.LaserMode = LaserMode.Off;
					p_Context.ChangeState(CStateInitSettingLaserMode.Instance, laserAction);
				}
				else if (interrupt == EInterruptReason.Timeout)
				{
					context.Logger.Error(string.Format("get battery timed out after {0}ms", context.TcpTimeout));
					throw new ExceptionTimeout();
				}
			}
			catch (ExceptionCommandInterface e)
			{
				action.Done();		// complete the action

				// actually a warning (command could not be executed)
				throw new ExceptionCleanupStop(e);
			}
			catch (Exception e)
			{
				context.Logger.Error("get battery failed", e);
				action.Done();		// complete the action

				context.CommandInterpreter.Abort();

				throw new ExceptionCleanupInitialize(e);
			}
		}
	}

	#endregion

	#region CStateInitGettingEquipmentNumber

	/// <summary>
	/// Init step that stores the equipment number and then queries operating hours.
	/// </summary>
	internal class CStateInitGettingEquipmentNumber : CStateInitializing
	{
		private static CStateInitGettingEquipmentNumber _Instance;
		public static CStateInitGettingEquipmentNumber Instance { get { return _Instance; } }

		#region constructor / destructor
		public static void Create()
		{
			_Instance = new CStateInitGettingEquipmentNumber();
		}

		public static void Delete()
		{
			_Instance = null;
		}
		#endregion

		internal override void Do(StateMachineContext p_Context, params object[] parameters)
		{
			CSensorImplementation context = (CSensorImplementation)p_Context;		// aliasing!
			// The same CActionGetValue instance serves the whole get-value chain; its ID tells
			// which item the reply belongs to.
			CActionGetValue action = (CActionGetValue)p_Context.GetAction((uint)EActionIdentifiers.GetValue);
			SyncObject<Message> syncobj = (SyncObject<Message>)action.GetServerSyncObj();

			try
			{
				EInterruptReason interrupt = p_Context.WaitOnActionDone(syncobj, WaitMask.ReplyOrException, context.TcpTimeout);
				if (interrupt == EInterruptReason.ActionsDone)
				{
					Response response = context.CommandInterpreter.Translate(syncobj);

					if (!response.IsError)
					{
						SensorInterface sensorApi = (SensorInterface)context.GetInterface();

						// Only Equipment is stored; a reply under any other ID stores nothing.
						switch (action.ID)
						{
							case EDataIdentifier.Equipment:
								sensorApi.AccessibleSensorData.EquipmentNumber = (int)response.Result;
								break;
						}
					}
					else
					{
						context.Logger.Warn(string.Format("get value {0} failed with error @E{1:0000}", action.ID.ToString(), response.ErrorCode));
					}

					action.Done();		// complete the action

					// next command in series
					action.ID = EDataIdentifier.HTime;
					// The ID is changed on the shared action only after Done, and the same object
					// is passed on, already set up for the next query.
					p_Context.ChangeState(CStateInitGettingOperationHours.Instance, action);
				}
				else if (interrupt == EInterruptReason.Timeout)
				{
					context.Logger.Error(string.Format("get value {0} timed out after {1}ms", action.ID.ToString(), context.TcpTimeout));
					throw new ExceptionTimeout();
				}
			}
			catch (ExceptionCommandInterface e)
			{
				action.Done();		// complete the action

				// actually a warning (command could not be executed)
				throw new ExceptionCleanupStop(e);
			}
			catch (Exception e)
			{
				context.Logger.Error(string.Format("get value {0} failed", action.ID.ToString()), e);
				action.Done();		// complete the action

				context.CommandInterpreter.Abort();

				throw new ExceptionCleanupInitialize(e);
			}
		}
	}

	#endregion
	#region CStateInitGettingOperationHours

	/// <summary>
	/// Init step that stores operating hours and then queries the LedSe item in the system-errors
	/// state.
	/// </summary>
	internal class CStateInitGettingOperationHours : CStateInitializing
	{
		private static CStateInitGettingOperationHours _Instance;
		public static CStateInitGettingOperationHours Instance { get { return _Instance; } }

		#region constructor / destructor
		public static void Create()
		{
			_Instance = new CStateInitGettingOperationHours();
		}

		public static void Delete()
		{
			_Instance = null;
		}
		#endregion

		internal override void Do(StateMachineContext p_Context, params object[] parameters)
		{
			CSensorImplementation context = (CSensorImplementation)p_Context;		// aliasing!
			CActionGetValue action = (CActionGetValue)p_Context.GetAction((uint)EActionIdentifiers.GetValue);
			SyncObject<Message> syncobj = (SyncObject<Message>)action.GetServerSyncObj();

			try
			{
				EInterruptReason interrupt = p_Context.WaitOnActionDone(syncobj, WaitMask.ReplyOrException, context.TcpTimeout);
				if (interrupt == EInterruptReason.ActionsDone)
				{
					Response response = context.CommandInterpreter.Translate(syncobj);
					if (!response.IsError)
					{
						SensorInterface sensorApi = (SensorInterface)context.GetInterface();

						switch (action.ID)
						{
							case EDataIdentifier.HTime:
								// Operating hours arrive as a double, unlike the integer
								// identifiers read by the neighbouring steps.
								sensorApi.AccessibleSensorData.OperatingHours = (double)response.Result;
								break;
						}
					}
					else
					{
						context.Logger.Warn(string.Format("get value {0} failed with error @E{1:0000}", action.ID.ToString(), response.ErrorCode));
					}

					action.Done();		// complete the action

					// next command in series
					action.ID = EDataIdentifier.LedSe;
					p_Context.ChangeState(CStateInitGettingSystemErrors.Instance, action);
				}
				else if (interrupt == EInterruptReason.Timeout)
				{
					context.Logger.Error(string.Format("get value {0} timed out after {1}ms", action.ID.ToString(), context.TcpTimeout));
					throw new ExceptionTimeout();
				}
			}
			catch (ExceptionCommandInterface e)
			{
				action.Done();		// complete the action

				// actually a warning (command could not be executed)
				throw new ExceptionCleanupStop(e);
			}
			catch (Exception e)
			{
				context.Logger.Error(string.Format("get value {0} failed", action.ID.ToString()), e);
				action.Done();		// complete the action

				context.CommandInterpreter.Abort();

				throw new ExceptionCleanupInitialize(e);
			}
		}
	}

	#endregion

	#region CStateInitGettingSerialNumber

	/// <summary>
	/// Init step that reads the serial number and then queries the equipment number; the chain runs
	/// serial number, equipment number, operating hours, then system errors.
	/// </summary>
	internal class CStateInitGettingSerialNumber : CStateInitializing
	{
		private static CStateInitGettingSerialNumber _Instance;
		public static CStateInitGettingSerialNumber Instance { get { return _Instance; } }

		#region constructor / destructor
		public static void Create()
		{
			_Instance = new CStateInitGettingSerialNumber();
		}

		public static void Delete()
		{
			_Instance = null;
		}
		#endregion

		internal override void Do(StateMachineContext p_Context, params object[] parameters)
		{
			CSensorImplementation context = (CSensorImplementation)p_Context;		// aliasing!
			CActionGetValue action = (CActionGetValue)p_Context.GetAction((uint)EActionIdentifiers.GetValue);
			SyncObject<Message> syncobj = (SyncObject<Message>)action.GetServerSyncObj();

			try
			{
				EInterruptReason interrupt = p_Context.WaitOnActionDone(syncobj, WaitMask.ReplyOrException, context.TcpTimeout);
				if (interrupt == EInterruptReason.ActionsDone)
				{
					Response response = context.CommandInterpreter.Translate(syncobj);

					if (!response.IsError)
					{
						int serialNumber;
						switch (action.ID)
						{
							case EDataIdentifier.SN:
								serialNumber = (int)response.Result;

								// Unlike the other steps, the serial number goes through
								// UpdateSerialNumber on the context instead of being written
								// straight into the sensor data.
								context.UpdateSerialNumber(serialNumber);
								break;
						}
					}
					else
					{
						context.Logger.Warn(string.Format("get value {0} failed with error @E{1:0000}", action.ID.ToString(), response.ErrorCode));
					}

					action.Done();		// complete the action

					// next command in series
					action.ID = EDataIdentifier.Equipment;
					p_Context.ChangeState(CStateInitGettingEquipmentNumber.Instance, action);
				}
				else if (interrupt == EInterruptReason.Timeout)
				{
					context.Logger.Error(string.Format("get value {0} timed out after {1}ms", action.ID.ToString(), context.TcpTimeout));
					throw new ExceptionTimeout();
				}
			}
			catch (ExceptionCommandInterface e)
			{
				action.Done();		// complete the action

				// actually a warning (command could not be executed)
				throw new ExceptionCleanupStop(e);
			}
			catch (Exception e)
			{
				context.Logger.Error(string.Format("get value {0} failed", action.ID.ToString()), e);
				action.Done();		// complete the action

				context.CommandInterpreter.Abort();

				throw new ExceptionCleanupInitialize(e);
			}
		}
	}

	#endregion
	#endregion
}
