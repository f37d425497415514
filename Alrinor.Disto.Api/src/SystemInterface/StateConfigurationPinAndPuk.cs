/*
 * Runs the PIN and PUK security check during connection setup. CStateSecurityGettingPinStatus
 * waits for the Pin reply, stores the reported EPinStatus on the sensor and branches to PIN
 * required, PUK required, locked, or sensor init. The PIN and PUK states accept only an in-range
 * check and pass it to a checking state. CStateSecurityCheckingPin sends the same action back as a
 * status query whatever the reply, so the device's new status picks the next state. Every state
 * here uses the disconnect and event handling of CStateConfiguringSecurity.
 */
using System;
using System.Threading;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.EventInterface;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
	/// <summary>
	/// PIN status as the device reports it for "pin x" (id 602). None means no PIN is set.
	/// </summary>
	internal enum EPinStatus : int
	{
		None = 0,
		PinRequired = 1,
		PinAccepted = 2,
		PukLocked = 3,
		AnyLicenceOffline = 4
	}


	internal abstract class CStateConfiguringSecurity : CStateConfiguring
	{
		/// <summary>
		/// Stops channel monitoring and goes straight to disconnecting the command channel, without
		/// the connection removal that the CStateConfiguring teardown performs.
		/// </summary>
		public override void Disconnect(StateMachineContext p_Context)
		{
			CSensorImplementation Sensor = (CSensorImplementation)p_Context;
			Sensor.StopChannelMonitoring();
			p_Context.ChangeState(CStateDisconnectingCommandChannel.Instance, p_Context.GetAction((uint)EActionIdentifiers.DisconnectCommandChannel));
		}
		
		
        /// <summary>
        /// Both events return true without updating the sensor, so system messages and inclination
        /// changes are not recorded during the security check.
        /// </summary>
        public override bool SystemMessage(StateMachineContext p_Context, SensorEventSystemMessage p_Event)
		{
			return true;
		}
		
		public override bool InclinationLevelChanged(StateMachineContext p_Context, SensorEventInclinationPlaneChanged p_Event)
		{
			return true;
		}
	}


	internal class CStateSecurityGettingPinStatus : CStateConfiguringSecurity
	{
		private static CStateSecurityGettingPinStatus _Instance = null;
		public static CStateSecurityGettingPinStatus Instance { get { return _Instance; } }
		
		public static void Create()
		{
			_Instance = new CStateSecurityGettingPinStatus();
		}
		
		public static void Delete()
		{
			_Instance = null;
		}

		internal override void Do(StateMachineContext p_Context, object[] parameters)
		{
			CSensorImplementation Sensor = (CSensorImplementation)p_Context;
			CActionPin PinAction = (CActionPin)p_Context.GetAction((uint)EActionIdentifiers.Pin);
			SyncObject<Message> ServerSyncObj = (SyncObject<Message>)PinAction.GetServerSyncObj();
			CCommandSensor Command = (CCommandSensor)p_Context.GetCurrentCommandContext();

			try
			{
				// Blocks until the reply or an exception arrives or TcpTimeout passes. Any other
				// interrupt reason falls through without a state change.
				EInterruptReason Result = p_Context.WaitOnActionDone(ServerSyncObj, WaitMask.ReplyOrException, Sensor.TcpTimeout);
				if (Result == EInterruptReason.ActionsDone)
				{
					Response r = Sensor.CommandInterpreter.Translate(ServerSyncObj);
					Command.AssembleResult(r);
					PinAction.Done();
					if (!r.IsError)
					{
						// The numeric result is cast straight to EPinStatus. A value outside the
						// enum reaches the default branch and throws ExceptionCleanupStop, which
						// the catch below rethrows unchanged. None and PinAccepted both go on to
						// StartSensorInit.
						EPinStatus PinStatus = (EPinStatus)r.Result;
						Sensor.UpdatePinStatus((int)PinStatus);
						switch (PinStatus)
						{
							case EPinStatus.PinRequired:
								p_Context.ChangeState(CStateSecurityPinRequired.Instance);
								break;
							case EPinStatus.PinAccepted:
							case EPinStatus.None:
								StartSensorInit(p_Context);
								break;
							case EPinStatus.PukLocked:
								p_Context.ChangeState(CStateSecurityPukRequired.Instance);
								break;
							case EPinStatus.AnyLicenceOffline:
								p_Context.ChangeState(CStateSecurityLocked.Instance);
								break;
							default:
								throw new ExceptionCleanupStop();
						}
					}
					else
					{
						// An error reply ends in CStateSecurityLocked rather than in a cleanup
						// exception. The action is logged as a character cast from its underlying
						// value.
						Sensor.Logger.Warn(string.Format("\"pin {0}\" failed with error @E{1:0000}", (char)(byte)PinAction.PinAction, r.ErrorCode));
						p_Context.ChangeState(CStateSecurityLocked.Instance);
					}
				}
				else if (Result == EInterruptReason.Timeout)
				{
					// ExceptionTimeout is thrown inside the try, so one of the catch blocks below
					// handles it.
					Sensor.Logger.Error(String.Format("\"pin {0}\" timed out after {1}ms", (char)(byte)PinAction.PinAction, Sensor.TcpTimeout));
					throw new ExceptionTimeout();
				}
			}
			catch (Alrinor.Disto.Api.CommandInterface.ExceptionCommandInterface e)
			{
				// A bad reply leads to ExceptionCleanupStop. Any other failure also aborts the
				// command interpreter and leads to ExceptionCleanupInitialize. Each path calls
				// PinAction.Done() before throwing.
				Sensor.Logger.Error("pin status failed due to bad reply", e);
				PinAction.Done();
				throw new ExceptionCleanupStop(e);
			}
			catch (ExceptionCleanupStop)
			{
				// Rethrown as is, so the exception from the default branch is not wrapped by the
				// general handler below.
				throw;
			}
			catch (Exception e)
			{
				Sensor.Logger.Error("pin status failed", e);
				PinAction.Done();
				Sensor.CommandInterpreter.Abort();
				throw new ExceptionCleanupInitialize(e);
			}
		}
	}


	internal class CStateSecurityPinRequired : CStateConfiguringSecurity
	{
		private static CStateSecurityPinRequired _Instance = null;
		public static CStateSecurityPinRequired Instance { get { return _Instance; } }
		
		public static void Create()
		{
			_Instance = new CStateSecurityPinRequired();
		}
		
		public static void Delete()
		{
			_Instance = null;
		}

		/// <summary>
		/// Only a Check with a PIN from 1 to 9999 is accepted. Check 1234 moves to
		/// CStateSecurityCheckingPin with the action filled in, while 0, 10000 or any other action
		/// throws ArgumentException with no state change.
		/// </summary>
		public override void Pin(StateMachineContext p_Context, EPinAction p_Action, int p_Pin)
		{
			if (p_Action == EPinAction.Check && p_Pin > 0 && p_Pin <= 9999)
			{
				CActionPin PinAction = (CActionPin)p_Context.GetAction((uint)EActionIdentifiers.Pin);
				PinAction.PinAction = p_Action;
				PinAction.Pin = p_Pin;
				p_Context.ChangeState(CStateSecurityCheckingPin.Instance, PinAction);
			}
			else
			{
				throw new ArgumentException(string.Format("\"pin c <PIN>\" allowed only (instead of \"pin {0} {1}\")", (char)(byte)p_Action, p_Pin));
			}
		}
		
		public override SensorState GetExternalState()
		{
			return SensorState.PinRequired;
		}
	}


	internal class CStateSecurityPukRequired : CStateConfiguringSecurity
	{
		private static CStateSecurityPukRequired _Instance = null;
		public static CStateSecurityPukRequired Instance { get { return _Instance; } }

		public static void Create()
		{
			_Instance = new CStateSecurityPukRequired();
		}
		
		public static void Delete()
		{
			_Instance = null;
		}
	
		/// <summary>
		/// Only a Check with a PUK from 1000000 to 99999999 is accepted, so 12345678 passes and
		/// 999999 throws ArgumentException.
		/// </summary>
		public override void Puk(StateMachineContext p_Context, EPukAction p_Action, int p_Puk)
		{
			if (p_Action == EPukAction.Check && p_Puk >= 1000000 && p_Puk <= 99999999)
			{
				CActionPuk PukAction = (CActionPuk)p_Context.GetAction((uint)EActionIdentifiers.Puk);
				PukAction.PukAction = p_Action;
				PukAction.Puk = p_Puk;
				p_Context.ChangeState(CStateSecurityCheckingPuk.Instance, PukAction);
			}
			else
			{
				throw new ArgumentException(string.Format("\"puk c <PUK>\" allowed only (instead of \"puk {0} {1}\")", (char)(byte)p_Action, p_Puk));
			}
		}
		
		public override SensorState GetExternalState()
		{
			return SensorState.PukRequired;
		}
	}


	/// <summary>
	/// Reached from CStateSecurityGettingPinStatus on an error reply or on AnyLicenceOffline. It
	/// overrides only GetExternalState, to report Locked.
	/// </summary>
	internal class CStateSecurityLocked : CStateConfiguringSecurity
	{
		private static CStateSecurityLocked _Instance = null;
		public static CStateSecurityLocked Instance { get { return _Instance; } }
		
		public static void Create()
		{
			_Instance = new CStateSecurityLocked();
		}
		
		public static void Delete()
		{
			_Instance = null;
		}

		
		public override SensorState GetExternalState()
		{
			return SensorState.Locked;
		}
	}


	internal class CStateSecurityCheckingPin : CStateConfiguringSecurity
	{
		private static CStateSecurityCheckingPin _Instance = null;
		public static CStateSecurityCheckingPin Instance { get { return _Instance; } }

		public static void Create()
		{
			_Instance = new CStateSecurityCheckingPin();
		}
		
		public static void Delete()
		{
			_Instance = null;
		}

		internal override void Do(StateMachineContext p_Context, object[] parameters)
		{
			CSensorImplementation Sensor = (CSensorImplementation)p_Context;
			CActionPin PinAction = (CActionPin)p_Context.GetAction((uint)EActionIdentifiers.Pin);
			SyncObject<Message> ServerSyncObj = (SyncObject<Message>)PinAction.GetServerSyncObj();
			
			try
			{
				EInterruptReason Result = p_Context.WaitOnActionDone(ServerSyncObj, WaitMask.ReplyOrException, Sensor.TcpTimeout);
				if (Result == EInterruptReason.ActionsDone)
				{
					// Unlike the status query, this reply is not added to the command result; it
					// is only logged when it is an error.
					Response r = Sensor.CommandInterpreter.Translate(ServerSyncObj);
					PinAction.Done();
					if (r.IsError)
					{
						Sensor.Logger.Warn(string.Format("\"pin {0} {1}\" failed with error @E{2:0000}", (char)(byte)PinAction.PinAction, PinAction.Pin, r.ErrorCode));
					}
					// Pin is reset to -1 and the action turned into a Status query before it is
					// passed on, so the device's status is read again after both accepted and
					// rejected PINs.
					PinAction.Pin = -1;
					PinAction.PinAction = EPinAction.Status;
					p_Context.ChangeState(CStateSecurityGettingPinStatus.Instance, PinAction);
				}
				else if (Result == EInterruptReason.Timeout)
				{
					Sensor.Logger.Error(string.Format("\"pin {0} {1}\" timed out after {2}ms", (char)(byte)PinAction.PinAction, PinAction.Pin, Sensor.TcpTimeout));
					throw new ExceptionTimeout();
				}
			}
			catch (Alrinor.Disto.Api.CommandInterface.ExceptionCommandInterface cie)
			{
				Sensor.Logger.Error("pin check failed due to bad reply", cie);
				PinAction.Done();
				throw new ExceptionCleanupStop(cie);
			}
			catch (Exception e)
			{
				Sensor.Logger.Error("pin check failed", e);
				PinAction.Done();
				Sensor.CommandInterpreter.Abort();
				throw new ExceptionCleanupInitialize(e);
			}
		}
	}
}
