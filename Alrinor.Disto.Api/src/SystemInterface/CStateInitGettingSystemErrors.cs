/////////////////////////////////////////////////////////////////////////
//  Class:            CStateInitGettingSystemErrors
/////////////////////////////////////////////////////////////////////////

using System;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// Singleton state class used for sensor initialization.
    /// </summary>
    internal class CStateInitGettingSystemErrors : CStateInitializing
    {
        /// <summary>
        /// Holds null until Create runs and again after Delete, so Instance used outside that
        /// window hands a null state to ChangeState.
        /// </summary>
        private static CStateInitGettingSystemErrors _Instance;

        /// <summary> singleton instance </summary>
        public static CStateInitGettingSystemErrors Instance
        {
            get { return _Instance; }
        }

        /// <summary> create singleton </summary>
        public static void Create()
        {
            _Instance = new CStateInitGettingSystemErrors();
        }

        /// <summary> delete singleton </summary>
        public static void Delete()
        {
            _Instance = null;
        }

        /// <summary>
        /// Invokes the entry function of the state.
        /// </summary>
        /// <param name="p_Context">
        ///		Context of state machine.
        /// </param>
        /// <param name="parameters">
        ///		This param is reserved and is currently not used.
        /// </param>
        internal override void Do(AsyncSubsystem.StateMachineContext p_Context, object[] parameters)
        {
            CSensorImplementation impl = (CSensorImplementation) p_Context;
            // The same GetValue action is reused across the get-value states; its ID
            // names the value this step waits for.
            CActionGetValue action = (CActionGetValue) p_Context.GetAction((uint)EActionIdentifiers.GetValue);
            var serverSyncObj = (AsyncSubsystem.SyncObject<Message>) action.GetServerSyncObj();

            try
            {
                // Wakes on a received reply, a communication exception or the TCP timeout; any
                // other reason falls through with no state change.
                AsyncSubsystem.EInterruptReason reason =
                    p_Context.WaitOnActionDone(serverSyncObj,
                                               AsyncSubsystem.WaitMask.ReplyOrException, impl.TcpTimeout);
                if (reason == AsyncSubsystem.EInterruptReason.ActionsDone)
                {
                    // successfully got response of sensor
                    Response response = impl.CommandInterpreter.Translate(serverSyncObj);
                    // An error reply is only logged, and initialization still goes on to the
                    // warnings step with the errors left unset.
                    if (!response.IsError)
                    {
                        var sensor = (SensorInterface) impl.GetInterface();

                        switch (action.ID)
                        {
                            // Any ID other than LedSe is acknowledged without storing anything.
                            case EDataIdentifier.LedSe:
                                // parameter is system error
                                sensor.AccessibleSensorData.SetErrors((ushort)  response.Result);
                                break;
                        }
                    }
                    else
                    {
                        impl.Logger.Warn(String.Format("get value {0} failed with error @E{1:0000}", action.ID, response.ErrorCode));
                    }

                    // value is registered
                    action.Done();

                    // get new value
                    action.ID = EDataIdentifier.LedW;
                    // Action ID must be set to LedW before this change, because the warnings state
                    // only stores a result whose ID is LedW.
                    p_Context.ChangeState(CStateInitGettingSystemWarnings.Instance, action);
                }
                else if (reason == AsyncSubsystem.EInterruptReason.Timeout)
                {
                    impl.Logger.Error(String.Format("get value {0} timed out after {1}ms", action.ID, impl.TcpTimeout));
                    // Thrown inside the try, so the general catch below logs it, aborts the
                    // interpreter and rethrows it wrapped as a cleanup-initialize exception.
                    throw new AsyncSubsystem.ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface ex)
            {
                // this should not happen because
                // we don't use CommandInterface
                action.Done();
                // Done is called before rethrowing so the action is released even when the state
                // machine stops.
                throw new AsyncSubsystem.ExceptionCleanupStop(ex);
            }
            catch (Exception ex)
            {
                impl.Logger.Error(String.Format("get value {0} failed", action.ID.ToString()), ex);
                action.Done();
                // Aborting the interpreter discards the pending command, so a late reply cannot
                // complete a later step.
                impl.CommandInterpreter.Abort();
                throw new AsyncSubsystem.ExceptionCleanupInitialize(ex);
            }
        }
    }
}
