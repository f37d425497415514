/*
 * Base for states that run while the sensor is busy with a command, so they report Busy. Battery,
 * value, position stop, level, laser, image and zoom requests each take their action from
 * p_Context.GetAction, set its fields and pass it to the matching state. System, inclination and
 * battery events are handled here too. Errors split two ways: CleanupStop returns to
 * CStateInitialized, while connection loss and CleanupInitialize shut down the subsystem services
 * and disconnect the command channel.
 */
using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.EventInterface;
using Alrinor.Disto.Api.HardwareInterface;
namespace Alrinor.Disto.Api.SystemInterface
{
	internal abstract class CStateProcessing : CStateSensor
	{
		internal override void DeviceConnectionLost(StateMachineContext p_Context)
		{
			CSensorImplementation Sensor = (CSensorImplementation)p_Context;
			Sensor.Logger.Warn(string.Format("handling DeviceConnectionLost in state {0} due to error", p_Context.GetStateMachineEngine().GetCurrentState()));
			_DoDisconnect(p_Context);
		}
		
		internal override void CleanupInitialize(StateMachineContext p_Context, Exception p_ExceptionContext)
		{
			CSensorImplementation Sensor = (CSensorImplementation)p_Context;
			Sensor.Logger.Warn(string.Format("handling CleanupInitialize in state {0} due to error", p_Context.GetStateMachineEngine().GetCurrentState()), p_ExceptionContext);
			_DoDisconnect(p_Context);
		}

		public override void CleanupStop(StateMachineContext p_Context, Exception p_ExceptionContext)
		{
			CSensorImplementation Sensor = (CSensorImplementation)p_Context;
			Sensor.Logger.Warn(string.Format("handling CleanupStop in state {0} due to error", p_Context.GetStateMachineEngine().GetCurrentState()), p_ExceptionContext);
			// Unlike the other two cleanup paths, a stop error leaves the connection in place and
			// only returns to the initialized state.
			p_Context.ChangeState(CStateInitialized.Instance);
		}
		
        public override void GetBatteryState(StateMachineContext p_Context)
		{
            p_Context.ChangeState(CStateGettingBatteryState.Instance, p_Context.GetAction((uint)EActionIdentifiers.GetBatteryState));
        }

        public override void GetValue(StateMachineContext p_Context, EDataIdentifier p_Id)
		{
			CActionGetValue GetValueAction = (CActionGetValue)p_Context.GetAction((uint)EActionIdentifiers.GetValue);
			GetValueAction.ID = p_Id;
			p_Context.ChangeState(CStateGettingValue.Instance, GetValueAction);
		}
		
		/// <summary>
		/// Stops the timer that ProcessTimer reports as an EvPos timeout, then hands the axis to
		/// CStateStopping and returns false.
		/// </summary>
		public override bool PositionStop(StateMachineContext p_Context, PositioningAxis p_Axis)
		{
			CSensorImplementation Sensor = (CSensorImplementation)p_Context;
			Sensor.StopTimer();
			CActionPositionStop StopAction = (CActionPositionStop)p_Context.GetAction((uint)EActionIdentifiers.PositionStop);
			StopAction.Axis = p_Axis;
			p_Context.ChangeState(CStateStopping.Instance, StopAction);
			return false;
		}

		/// <summary>
		/// Runs when the timer expires without an EvPos event. It logs TimerInterval, stops the
		/// timer and throws ExceptionCleanupStop instead of changing state.
		/// </summary>
		internal override void ProcessTimer(StateMachineContext p_Context)
		{
			CSensorImplementation Sensor = (CSensorImplementation)p_Context;
			Sensor.Logger.Error(string.Format("no EvPos event received in {0}ms", Sensor.TimerInterval));
			Sensor.StopTimer();
			throw new ExceptionCleanupStop();
		}
		
		/// <summary>
		/// The event is passed on as a third argument, so CStateGettingBatteryState receives it
		/// along with the action.
		/// </summary>
		public override void BatteryStateChanged(StateMachineContext p_Context, SensorEventBatteryStateChanged p_Event)
		{
			p_Context.ChangeState(CStateGettingBatteryState.Instance, p_Context.GetAction((uint)EActionIdentifiers.GetBatteryState), p_Event);
		}
		
        public override bool InclinationLevelChanged(StateMachineContext p_Context, SensorEventInclinationPlaneChanged p_Event)
		{
			CSensorImplementation Sensor = (CSensorImplementation)p_Context;
			CCommandSensor Command = (CCommandSensor)p_Context.GetCurrentCommandContext();
			// The plane state is updated before the LevelMode response is built, and the machine
			// re-enters this state.
			Sensor.UpdateInclinationPlaneState(p_Event);
			Command.AssembleResult(new Response(ECommand.LevelMode, p_Event.ErrorCode));
			p_Context.ChangeState(this);
			return true;
		}
		
		public override bool SystemMessage(StateMachineContext p_Context, SensorEventSystemMessage p_Event)
		{
			CSensorImplementation Sensor = (CSensorImplementation)p_Context;
			SensorInterface SensorInterface = (SensorInterface)Sensor.GetInterface();
			// UpdateSystemMessage runs first, so the flag checks below already see this event's
			// bits. OffLevel wins over LevelSensorInitializing when both are set. Any other
			// message is logged and the state is re-entered.
			Sensor.UpdateSystemMessage(p_Event);
			if (SensorInterface.SensorData.IsSet(ESystemWarning.OffLevel))
			{
				p_Context.ChangeState(CStateOffLevel.Instance);
			}
			else if (SensorInterface.SensorData.IsSet(ESystemWarning.LevelSensorInitializing))
			{
				p_Context.ChangeState(CStateGettingLevelStatus.Instance);
			}
			else
			{
				Sensor.Logger.Warn(string.Format("system event (state={0} type={1} bit={2}) received in state {3}", p_Event.MessageSet.ToString(), p_Event.MessageType.ToString(), p_Event.BitNumber, Sensor.GetCurrentState()));
				p_Context.ChangeState(this);
			}
			return false;
		}
		
        public override bool SetLevelMode(StateMachineContext p_Context, LevelMode p_LevelMode)
        {
			return _SetLevelMode(p_Context, p_LevelMode);
        }

        public override void SetLaserMode(StateMachineContext p_Context, LaserMode p_LaserMode)
        {
			_SetLaserMode(p_Context, p_LaserMode);
        }
		
        public override void SetImageMode(StateMachineContext p_Context, ImageMode p_ImageMode)
        {
			_SetImageMode(p_Context, p_ImageMode);
		}
		
		internal override State SaveHistory(StateMachineContext context)
		{
			return this;
		}

		public override SensorState GetExternalState()
		{
			return SensorState.Busy;
		}
	
		/// <summary>
		/// Data monitoring and the UDP client stop first, then image mode is updated to
		/// LiveImageDisabled and channel monitoring stops. Any exception is logged, and the finally
		/// block still moves on to disconnecting the command channel, so the teardown goes on even
		/// when a service fails to stop.
		/// </summary>
		private void _DoDisconnect(StateMachineContext p_Context)
		{
			CSensorImplementation Sensor = (CSensorImplementation)p_Context;
			try
			{
				Sensor.StopDataMonitoring();
				Sensor.StopUdpClient();
				Sensor.UpdateImageMode(ImageMode.LiveImageDisabled);
				Sensor.StopChannelMonitoring();
			}
			catch (Exception e)
			{
				Sensor.Logger.Error("error while shutting down subsystem services!", e);
			}
			finally
			{
				p_Context.ChangeState(CStateDisconnectingCommandChannel.Instance, p_Context.GetAction((uint)EActionIdentifiers.DisconnectCommandChannel));
			}
		}

		protected void _SetLaserMode(StateMachineContext p_Context, LaserMode p_LaserMode)
		{
			CActionSetLaserMode SetLaserModeAction = (CActionSetLaserMode)p_Context.GetAction((uint)EActionIdentifiers.SetLaserMode);
			SetLaserModeAction.LaserMode = p_LaserMode;
			p_Context.ChangeState(CStateSettingLaserMode.Instance, SetLaserModeAction);
		}
		
        /// <summary>
        /// If the sensor data already holds the requested mode, the command is answered at once
        /// with code 0, with no device call, and true is returned. Otherwise the SetLevelMode
        /// action starts, and the result is true only for Suspend or Resume. For example, a request
        /// for Suspend returns true, while a change to any other mode returns false.
        /// </summary>
        protected bool _SetLevelMode(StateMachineContext p_Context, LevelMode p_LevelMode)
        {
			CSensorImplementation Sensor = (CSensorImplementation)p_Context;
			SensorInterface SensorInterface = (SensorInterface)Sensor.GetInterface();
			bool IsLmCommand;

			if (SensorInterface.SensorData.LevelMode == p_LevelMode)
			{
				CCommandSensor Command = (CCommandSensor)p_Context.GetCurrentCommandContext();
				IsLmCommand = true;
				Command.AssembleResult(new Response(ECommand.LevelMode, 0));
				p_Context.ChangeState(this);
			}
			else
			{
				CActionSetLevelMode SetLevelModeAction = (CActionSetLevelMode)p_Context.GetAction((uint)EActionIdentifiers.SetLevelMode);
				IsLmCommand = (p_LevelMode == LevelMode.Suspend) || (p_LevelMode == LevelMode.Resume);
				SetLevelModeAction.LevelMode = p_LevelMode;
				p_Context.ChangeState(CStateSettingLevelMode.Instance, SetLevelModeAction);
			}
			return IsLmCommand;
       }
		
		protected void _SetImageMode(StateMachineContext p_Context, ImageMode p_ImageMode)
		{
			CSensorImplementation Sensor = (CSensorImplementation)p_Context;
			CActionSetImageMode SetImageModeAction = (CActionSetImageMode)p_Context.GetAction((uint)EActionIdentifiers.SetImageMode);
			SetImageModeAction.ImageMode = p_ImageMode;
			// Disabling while the UDP client runs stops the client first and then sends the mode.
			// Enabling while it is stopped sends the mode. Any other combination logs a warning
			// and answers the command with code 0 in place. For example, LiveImageEnabled while
			// running logs "running" and stays in this state.
			if (p_ImageMode == ImageMode.LiveImageDisabled && Sensor.IsUdpClientRunning())
			{
				Sensor.StopUdpClient();
				p_Context.ChangeState(CStateSettingImageMode.Instance, SetImageModeAction);
			}
			else if (p_ImageMode == ImageMode.LiveImageEnabled && !Sensor.IsUdpClientRunning())
			{
				p_Context.ChangeState(CStateSettingImageMode.Instance, SetImageModeAction);
			}
			else
			{
				string CurrentState = Sensor.IsUdpClientRunning() ? "running" : "stopped";
				Sensor.Logger.Warn(string.Format("UDP live image client was in state {0} when trying to set it to {1}", CurrentState, Enum.GetName(typeof(ImageMode), p_ImageMode)));
				CCommandSensor Command = (CCommandSensor)Sensor.GetCurrentCommandContext();
				Command.AssembleResult(new Response(ECommand.ImageMode, 0));
				p_Context.ChangeState(this);
			}
		}

		protected void _SetImageZoom(StateMachineContext p_Context, ImageZoom p_ImageZoom)
		{
			CActionSetImageZoom SetImageZoomAction = (CActionSetImageZoom)p_Context.GetAction((uint)EActionIdentifiers.SetImageZoom);
			SetImageZoomAction.ImageZoom = p_ImageZoom;
			p_Context.ChangeState(CStateSettingImageZoom.Instance, SetImageZoomAction);
		}
	}
}
