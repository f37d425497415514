/*
 * Handles events while the level sensor calibrates. A finished calibration answers the current
 * command with a LevelMode response that carries the event's error code, then moves to
 * CStateMeasuringAngle with the MeasureAngle action. System messages are recorded on the sensor
 * and keep the machine in this state. Instance is set only between Create and Delete.
 */
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.CommandInterface.Security;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.EventInterface;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.HardwareInterface.Channels;

namespace Alrinor.Disto.Api.SystemInterface
{
	internal class CStateCalibratingLevelSensor : CStateProcessing
	{		
		private static CStateCalibratingLevelSensor _Instance = null;
		public static CStateCalibratingLevelSensor Instance { get { return _Instance; } }
		
		public static void Create()
		{
			_Instance = new CStateCalibratingLevelSensor();
		}
		
		public static void Delete()
		{
			_Instance = null;
		}
	
		public override bool CalibrationFinished(StateMachineContext p_Context, SensorEventCalibration p_Event)
		{
			bool Result = true;

			CSensorImplementation Sensor = (CSensorImplementation)p_Context;
			CCommandSensor Command = (CCommandSensor)p_Context.GetCurrentCommandContext();
			// The response is built before the error check, so a failed calibration still answers
			// the command, with its error code, and then goes on to angle measurement the same
			// way.
			Command.AssembleResult(new Response(ECommand.LevelMode, p_Event.ErrorCode));
			
			if (p_Event.IsError())
			{
				Sensor.Logger.Warn(string.Format("[lm C] failed with error @E{0:0000}", p_Event.ErrorCode));
			}

			p_Context.ChangeState(CStateMeasuringAngle.Instance, p_Context.GetAction((uint)EActionIdentifiers.MeasureAngle));
			return Result;
		}
			
        public override bool SystemMessage(StateMachineContext p_Context, SensorEventSystemMessage p_Event)
        {
			CSensorImplementation Sensor = (CSensorImplementation)p_Context;
			CSensorStateMachineEngine SensorStateMachine = (CSensorStateMachineEngine)p_Context.GetStateMachineEngine();
			CCommandSensor Command = (CCommandSensor)p_Context.GetCurrentCommandContext();
			// The return value is true only when the engine holds no CalibrationSyncObj.
			bool IsCalibrationSync = (SensorStateMachine.CalibrationSyncObj != null);
			bool IsInternalEvent = !IsCalibrationSync;

			Sensor.UpdateSystemMessage(p_Event);
			// Both branches re-enter this state; only a message other than the calibrating warning
			// is logged.
			if (p_Event.MessageType == ESystemMessage.Warning && p_Event.GetSystemWarning() == ESystemWarning.LevelSensorCalibrating)
			{
				p_Context.ChangeState(this);
			}
			else
			{
				Sensor.Logger.Warn(string.Format("unhandled system event (state={0} type={1} bit={2}) processed in state StateCalibratingLevelSensor", p_Event.MessageSet.ToString(), p_Event.MessageType.ToString(), p_Event.BitNumber));
				p_Context.ChangeState(this);
			}
			return IsInternalEvent;
        }
    }
}
