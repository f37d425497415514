/*
 * Waits for the device's reply to the image-mode request held in the shared SetImageMode action.
 * When the reply arrives, the action is released and the state moves to CStatePoweringOff with the
 * PowerOff action. A single instance is kept in a static field that Create fills and Delete
 * clears, so Create must run before Ready.PowerOff can switch here. Failures end in one of two
 * ways: a command-interface fault becomes a cleanup-stop exception, and any other exception also
 * aborts the command interpreter and asks for reinitialisation.
 */
using System;

using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// Runs after Ready.PowerOff stopped the UDP client: it turns live images off, then hands over
    /// to CStatePoweringOff.
    /// </summary>
    internal class CStatePrePoweringOff : CStateProcessing
    {
        /// <summary>
        /// Null until Create runs and again after Delete; Instance hands out this value unchecked.
        /// </summary>
        private static CStatePrePoweringOff _Instance;

        public static CStatePrePoweringOff Instance
        {
            get
            {
                return _Instance;
            }
        }

        public static void Create()
        {
            _Instance = new CStatePrePoweringOff();
        }

        public static void Delete()
        {
            _Instance = null;
        }

        internal override void Do(StateMachineContext p_Context, object[] parameters)
        {
            CSensorImplementation context = (CSensorImplementation)p_Context;

            CActionSetImageMode action = (CActionSetImageMode)p_Context.GetAction((uint)EActionIdentifiers.SetImageMode);

            SyncObject<Message> syncObj = (SyncObject<Message>)action.GetServerSyncObj();

            try
            {
                // No timeout is passed here, unlike the pin states. Any result other than
                // ActionsDone leaves the state unchanged and the action not marked done.
                if (p_Context.WaitOnActionDone(syncObj) == EInterruptReason.ActionsDone)
                {
                    Response response = context.CommandInterpreter.Translate(syncObj);

                    // The cached image mode changes only on success, so after a failure it still shows
                    // the old mode.
                    if (!response.IsError)
                    {
                        context.UpdateImageMode(ImageMode.LiveImageDisabled);
                    }
                    else
                    {
                        // just a warning - power-off nevertheless...
                        context.Logger.Warn(String.Format("set image mode to {0} failed with error @E{1:0000}",
                                                          action.ImageMode.ToString(), response.ErrorCode));
                    }

                    // The image-mode action is released before ChangeState, so it is already
                    // finished when the power-off action is taken up.
                    action.Done();

                    p_Context.ChangeState(CStatePoweringOff.Instance,
                                          p_Context.GetAction((uint)EActionIdentifiers.PowerOff));
                }
            }
            catch (ExceptionCommandInterface e)
            {
                // Command-interface faults skip the interpreter abort that the generic path below
                // performs.
                action.Done();
                throw new ExceptionCleanupStop(e);
            }
            catch (Exception e)
            {
                // ImageMode in this message is the value Ready.PowerOff wrote into the action,
                // which is LiveImageDisabled.
                context.Logger.Error(String.Format("set image mode to {0} failed", action.ImageMode.ToString()), e);
                action.Done();
                context.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            }
        }
    }
}
