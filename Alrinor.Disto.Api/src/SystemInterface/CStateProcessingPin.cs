/*
 * Waits for the reply to a PIN command, bounded by the sensor's TCP timeout, and passes it into
 * the current sensor command's result. After a reply it marks the PIN action done, turns that same
 * action into a status query and hands it to CStateProcessingPinStatus. A completed PIN command is
 * therefore followed by a PIN status step. A timeout or any exception ends in a cleanup exception.
 * A bad reply stops, and other failures also abort the command interpreter. The single instance
 * exists between Create and Delete.
 */
using System;

using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    internal class CStateProcessingPin : CStateProcessing
    {
        private static CStateProcessingPin _Instance;

        public static CStateProcessingPin Instance
        {
            get
            {
                return _Instance;
            }
        } // Instance

        public static void Create()
        {
            _Instance = new CStateProcessingPin();
        } // Create

        public static void Delete()
        {
            _Instance = null;
        } // Delete

        internal override void Do(StateMachineContext p_Context, object[] parameters)
        {
            CSensorImplementation context = (CSensorImplementation)p_Context;

            CActionPin action = (CActionPin)p_Context.GetAction((uint)EActionIdentifiers.Pin);

            SyncObject<Message> syncObj = (SyncObject<Message>)action.GetServerSyncObj();

            // This must be a CCommandSensor. It receives the translated response even when that
            // response is an error.
            CCommandSensor command = (CCommandSensor)p_Context.GetCurrentCommandContext();

            try
            {
                // Interrupts other than ActionsDone and Timeout match neither branch below, so the
                // state is left unchanged.
                EInterruptReason interrupt = p_Context.WaitOnActionDone(syncObj, WaitMask.ReplyOrException, context.TcpTimeout);

                if (interrupt == EInterruptReason.ActionsDone)
                {
                    Response response = context.CommandInterpreter.Translate(syncObj);

                    if (response.IsError)
                    {
                        // The (char) cast prints the PinAction enum as a character. An ErrorCode
                        // of 7 appears as @E0007.
                        context.Logger.Warn(String.Format("\"pin {0} {1}\" failed with error @E{2:0000}",
                                                          (char)action.PinAction, action.Pin, response.ErrorCode));
                    }

                    command.AssembleResult(response);

                    action.Done();                    

                    // Pin -1 with Status rewrites this action into a status query.
                    // CStateProcessingPinStatus looks the action up again by its identifier.
                    action.Pin = -1;
                    action.PinAction = EPinAction.Status;
                    p_Context.ChangeState(CStateProcessingPinStatus.Instance, action);
                }
                else if (interrupt == EInterruptReason.Timeout)
                {
                    context.Logger.Error(String.Format("\"pin {0} {1}\" timed out after {2}ms",
                                                       (char)action.PinAction, action.Pin, context.TcpTimeout));

                    // Thrown inside the try, so one of the handlers below catches it; callers
                    // receive it wrapped in a cleanup exception rather than as ExceptionTimeout.
                    throw new ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface e)
            {
                context.Logger.Error("\"pin\" failed due to bad reply", e);
                // A bad reply is logged and the action released, but the interpreter is not
                // aborted.
                action.Done();
                throw new ExceptionCleanupStop(e);
            }
            catch (Exception e)
            {
                context.Logger.Error("\"pin\" failed", e);
                action.Done();
                // Any other failure also aborts the command interpreter before
                // ExceptionCleanupInitialize is thrown.
                context.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            } 
        } // Do
    }
}
