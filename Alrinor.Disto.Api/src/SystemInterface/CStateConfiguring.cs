/*
 * Base for states that set up a sensor after it connects. These states report Disconnected to the
 * outside and ignore battery and value requests. Connection loss and cleanup errors lead to a
 * teardown that ends in CStateDisconnected. StartSensorInit lets subclasses choose the first init
 * step once setup is done, by device type, or skip init.
 */
using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.EventInterface;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
	internal abstract class CStateConfiguring : CStateSensor
	{
		internal override void DeviceConnectionLost(StateMachineContext p_Context)
		{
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
			_DoDisconnect(p_Context);
		}

        /// <summary>
        /// Left empty, so no device query starts while configuring; GetValue below behaves the same
        /// way.
        /// </summary>
        public override void GetBatteryState(StateMachineContext p_Context)
        {
        }

        public override void GetValue(StateMachineContext p_Context, EDataIdentifier p_Id)
        {
        }

		public override SensorState GetExternalState()
		{
			return SensorState.Disconnected;
		}

		/// <summary>
		/// Stops channel monitoring, then removes the command and event connections. An error is
		/// logged, and the finally block still moves to CStateDisconnected, so a failed teardown
		/// still leaves the configuring state.
		/// </summary>
		private void _DoDisconnect(StateMachineContext p_Context)
		{
			CSensorImplementation Sensor = (CSensorImplementation)p_Context;
			try 
			{	
				Sensor.StopChannelMonitoring();
				Sensor.Connector.RemoveConnection(Sensor.CommandChannel);
				Sensor.Connector.RemoveConnection(Sensor.EventChannel);
			}
			catch (Exception e)
			{
				Sensor.Logger.Error("failed to remove connection", e);
			}
			finally
			{
				p_Context.ChangeState(CStateDisconnected.Instance);
			}
		}
		
		
		/// <summary>
		/// With SensorInitEnabled, a DistoLd5Plus starts by reading its serial number (GetValue
		/// with ID SN), and any other device type starts by writing 0 to MotWhile. With init
		/// disabled, the machine goes straight to CStateInitialized.
		/// </summary>
		protected void StartSensorInit(StateMachineContext p_Context)
		{
			CSensorImplementation Sensor = (CSensorImplementation)p_Context;
			if (Sensor.SensorInitEnabled)
			{
				if (Sensor.DeviceType == EDeviceType.DistoLd5Plus)
				{
					CActionGetValue GetValue = (CActionGetValue)p_Context.GetAction((uint)EActionIdentifiers.GetValue);
					GetValue.ID = EDataIdentifier.SN;
					p_Context.ChangeState(CStateInitGettingSerialNumber.Instance, GetValue);
				}
				else
				{
					CActionSetValue<int> SetMotorPoll = (CActionSetValue<int>)p_Context.GetAction((uint)EActionIdentifiers.SetIntegerValue);
					SetMotorPoll.DataID = EDataIdentifier.MotWhile;
					SetMotorPoll.Value = 0;
					p_Context.ChangeState(CStateInitSettingMotorPolling.Instance, SetMotorPoll);
				}
			}
			else
			{
				// sensor init disabled
				p_Context.ChangeState(CStateInitialized.Instance);
			}
		}
	}
}
