/*
 * Handles the power-off step of the sensor state machine. It waits for the reply to the power-off
 * action, translates it, marks the action done and moves on to disconnecting the command channel.
 * An error reply is only logged, so disconnection still follows. Exceptions reach the caller as
 * cleanup exceptions. One shared instance is available through Instance between Create and Delete.
 */
using System;

using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.CommandInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    internal class CStatePoweringOff : CStateProcessing
    {
        private static CStatePoweringOff _Instance;

        public static CStatePoweringOff Instance
        {
            get
            {
                return _Instance;
            }
        }

        public static void Create()
        {
            _Instance = new CStatePoweringOff();
        }

        public static void Delete()
        {
            _Instance = null;
        }

        internal override void Do(StateMachineContext p_Context, object[] parameters)
        {
            // The context must be a CSensorImplementation; this cast runs before the try, so a
            // mismatch escapes as InvalidCastException rather than a cleanup exception.
            CSensorImplementation context = (CSensorImplementation)p_Context;

            CActionPowerOff action = (CActionPowerOff)p_Context.GetAction((uint)EActionIdentifiers.PowerOff);

            SyncObject<Message> syncObj = (SyncObject<Message>)action.GetServerSyncObj();

            // Any result other than ActionsDone leaves the state unchanged and the action not marked
            // done.
            try
            {
                if (p_Context.WaitOnActionDone(syncObj) == EInterruptReason.ActionsDone)
                {
                    Response response = context.CommandInterpreter.Translate(syncObj);

                    // An ErrorCode of 42, for example, is logged as @E0042.
                    if (response.IsError)
                    {
                        // just a warning - continue with power-off...
                        context.Logger.Warn(String.Format("power off failed with error @E{0:0000}", response.ErrorCode));
                    }

                    action.Done();

                    // The disconnect action is looked up from the same context and handed to the
                    // next state.
                    p_Context.ChangeState(CStateDisconnectingCommandChannel.Instance,
                                          p_Context.GetAction((uint)EActionIdentifiers.DisconnectCommandChannel));
                }
            }
            catch (ExceptionCommandInterface e)
            {
                // A bad reply ends in a cleanup-stop without logging here and without aborting the
                // command interpreter.
                action.Done();
                throw new ExceptionCleanupStop(e);
            }
            catch (Exception e)
            {
                context.Logger.Error("power off failed", e);
                // Both handlers call Done before rethrowing. Only this path for other failures
                // also aborts the interpreter.
                action.Done();
                context.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            }
        }
    }
}
