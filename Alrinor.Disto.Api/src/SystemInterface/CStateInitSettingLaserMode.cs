/////////////////////////////////////////////////////////////////////////
//  Class:            CStateInitSettingLaserMode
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
    internal class CStateInitSettingLaserMode : CStateInitializing
    {
        /// <summary>
        /// Holds null until Create runs and again after Delete.
        /// </summary>
        private static CStateInitSettingLaserMode _Instance;

        /// <summary> singleton instance </summary>
        public static CStateInitSettingLaserMode Instance
        {
            get { return _Instance; }
        }

        /// <summary> create singleton </summary>
        public static void Create()
        {
            _Instance = new CStateInitSettingLaserMode();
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

            CActionSetLaserMode action = (CActionSetLaserMode) p_Context.GetAction((uint)EActionIdentifiers.SetLaserMode);
            var serverSyncObj = (AsyncSubsystem.SyncObject<Message>) action.GetServerSyncObj();

            try
            {
                AsyncSubsystem.EInterruptReason reason =
                    p_Context.WaitOnActionDone(serverSyncObj,
                                               AsyncSubsystem.WaitMask.ReplyOrException, impl.TcpTimeout);
                // Only a reply or exception event proceeds; a timeout throws below.
                if (reason == AsyncSubsystem.EInterruptReason.ActionsDone)
                {
                    // successfully got response of sensor
                    Response response = impl.CommandInterpreter.Translate(serverSyncObj);
                    // The laser mode is recorded only on success; failure is logged and the chain
                    // goes on.
                    if (!response.IsError)
                    {
                        impl.UpdateLaserMode(action.LaserMode);
                    }
                    else
                    {
                        impl.Logger.Warn(String.Format("laser mode {0} failed with error @E{1:0000}",
                                                       action.LaserMode.ToString(), response.ErrorCode));
                    }

                    // action value changed
                    action.Done();

                    //
                    // disable live image
                    //
                    if (impl.IsUdpClientRunning())
                    {
                        impl.StopUdpClient();
                    }

                    // next action to send is set image mode
                    CActionSetImageMode actionSetImageMode = (CActionSetImageMode) p_Context.GetAction((uint)EActionIdentifiers.SetImageMode);
                    // LiveImageDisabled matches the stopped UDP client; the image-mode state sends
                    // the value set here.
                    actionSetImageMode.ImageMode = ImageMode.LiveImageDisabled;

                    // value is registered
                    p_Context.ChangeState(CStateInitSettingImageMode.Instance, actionSetImageMode);
                }
                else if (reason == AsyncSubsystem.EInterruptReason.Timeout)
                {
                    impl.Logger.Error(String.Format("laser mode {0} timed out after {1}ms",
                                                    action.LaserMode.ToString(), impl.TcpTimeout));
                    // Caught by the general handler below and wrapped after Abort.
                    throw new AsyncSubsystem.ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface ex)
            {
                // this should not happen because
                // we don't use CommandInterface
                action.Done();
                // Done releases the laser action before stopping.
                throw new AsyncSubsystem.ExceptionCleanupStop(ex);
            }
            catch (Exception ex)
            {
                impl.Logger.Error(String.Format("laser mode {0} failed", action.LaserMode.ToString()), ex);
                action.Done();
                // Abort drops the pending command before cleanup.
                impl.CommandInterpreter.Abort();
                throw new AsyncSubsystem.ExceptionCleanupInitialize(ex);
            }
        }
    }
}
