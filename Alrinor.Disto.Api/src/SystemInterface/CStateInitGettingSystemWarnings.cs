/////////////////////////////////////////////////////////////////////////
//  Class:            CStateInitGettingSystemWarnings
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
    internal class CStateInitGettingSystemWarnings : CStateInitializing
    {
        /// <summary>
        /// Holds null until Create runs and again after Delete.
        /// </summary>
        private static CStateInitGettingSystemWarnings _Instance;

        /// <summary> singleton instance </summary>
        public static CStateInitGettingSystemWarnings Instance
        {
            get { return _Instance; }
        }

        /// <summary> create singleton </summary>
        public static void Create()
        {
            _Instance = new CStateInitGettingSystemWarnings();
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
            CActionGetValue action = (CActionGetValue) p_Context.GetAction((uint)EActionIdentifiers.GetValue);
            var serverSyncObj = (AsyncSubsystem.SyncObject<Message>) action.GetServerSyncObj();

            try
            {
                AsyncSubsystem.EInterruptReason reason =
                    p_Context.WaitOnActionDone(serverSyncObj,
                                               AsyncSubsystem.WaitMask.ReplyOrException, impl.TcpTimeout);
                // Only the received or exception event counts as a reply; a timeout throws, and
                // other reasons leave the state unchanged.
                if (reason == AsyncSubsystem.EInterruptReason.ActionsDone)
                {
                    // successfully got response of sensor
                    Response response = impl.CommandInterpreter.Translate(serverSyncObj);
                    // A failed read is logged but still counts as registered, so initialization
                    // continues without warning flags.
                    if (!response.IsError)
                    {
                        switch (action.ID)
                        {
                            case EDataIdentifier.LedW:
                                // parameter is system warnings
                                impl.UpdateSystemWarnings((ushort)response.Result);
                                break;
                        }
                    }
                    else
                    {
                        impl.Logger.Warn(String.Format("get value {0} failed with error @E{1:0000}",
                                                       action.ID.ToString(), response.ErrorCode));
                    }

                    // value is registered
                    action.Done();

                    // Hands over a different action, GetBatteryState, so the shared get-value
                    // action is not reused by the next step.
                    p_Context.ChangeState(CStateInitGettingBatteryState.Instance, p_Context.GetAction((uint)EActionIdentifiers.GetBatteryState));
                }
                else if (reason == AsyncSubsystem.EInterruptReason.Timeout)
                {
                    impl.Logger.Error(String.Format("get value {0} timed out after {1}ms",
                                                    action.ID.ToString(), impl.TcpTimeout));
                    // Caught by the general handler below and turned into a cleanup-initialize
                    // exception after the interpreter is aborted.
                    throw new AsyncSubsystem.ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface ex)
            {
                // this should not happen because
                // we don't use CommandInterface
                action.Done();
                // Done is called first so the action does not stay pending when the machine stops.
                throw new AsyncSubsystem.ExceptionCleanupStop(ex);
            }
            catch (Exception ex)
            {
                impl.Logger.Error(String.Format("get value {0} failed", action.ID.ToString()), ex);
                action.Done();
                // Aborting drops the outstanding command so a stale reply cannot feed a later
                // state.
                impl.CommandInterpreter.Abort();
                throw new AsyncSubsystem.ExceptionCleanupInitialize(ex);
            }
        }
    }
}
