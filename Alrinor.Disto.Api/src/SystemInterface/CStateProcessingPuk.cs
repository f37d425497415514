/*
 * Waits, bounded by the sensor's TCP timeout, for the reply to a PUK command. It adds the reply to
 * the current sensor command's result and marks the PUK action done. It then takes the separate
 * PIN action, turns it into a status query and moves to CStateProcessingPinStatus, so PIN status
 * is refreshed after a PUK just as after a PIN command. Timeouts and exceptions become cleanup
 * exceptions. Only failures other than a bad reply abort the command interpreter.
 */
using System;

using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    internal class CStateProcessingPuk : CStateProcessing
    {
        private static CStateProcessingPuk _Instance;

        public static CStateProcessingPuk Instance
        {
            get
            {
                return _Instance;
            }
        } // Instance

        public static void Create()
        {
            _Instance = new CStateProcessingPuk();
        } // Create

        public static void Delete()
        {
            _Instance = null;
        } // Delete

        internal override void Do(StateMachineContext p_Context, object[] parameters)
        {
            CSensorImplementation context = (CSensorImplementation)p_Context;

            CActionPuk action = (CActionPuk)p_Context.GetAction((uint)EActionIdentifiers.Puk);            

            SyncObject<Message> syncObj = (SyncObject<Message>)action.GetServerSyncObj();

            // The casts above and this one run outside the try, so a type mismatch escapes as
            // InvalidCastException instead of a cleanup exception.
            CCommandSensor command = (CCommandSensor)p_Context.GetCurrentCommandContext();

            try
            {
                EInterruptReason interrupt = p_Context.WaitOnActionDone(syncObj, WaitMask.ReplyOrException, context.TcpTimeout);

                if (interrupt == EInterruptReason.ActionsDone)
                {
                    Response response = context.CommandInterpreter.Translate(syncObj);

                    if (response.IsError)
                    {
                        // The (char) cast prints PukAction as its character. ErrorCode 123 prints
                        // as @E0123.
                        context.Logger.Warn(String.Format("\"puk {0} {1}\" failed with error @E{2:0000}",
                                                          (char)action.PukAction, action.Puk, response.ErrorCode));
                    }

                    // Error replies are passed to AssembleResult as well, not only successful
                    // ones.
                    command.AssembleResult(response);

                    action.Done();

                    // The PIN action is passed on, not the PUK action. The next state fetches it
                    // by identifier, waits on its sync object and logs its PinAction.
                    CActionPin pinAction = (CActionPin)p_Context.GetAction((uint)EActionIdentifiers.Pin);
                    pinAction.Pin = -1;
                    pinAction.PinAction = EPinAction.Status;
                    p_Context.ChangeState(CStateProcessingPinStatus.Instance, pinAction);                    
                }
                else if (interrupt == EInterruptReason.Timeout)
                {
                    context.Logger.Error(String.Format("\"puk {0} {1}\" timed out after {2}ms",
                                                       (char)action.PukAction, action.Puk, context.TcpTimeout));

                    // Caught by one of the handlers below, so callers see it wrapped in a cleanup
                    // exception.
                    throw new ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface e)
            {
                context.Logger.Error("\"puk\" failed due to bad reply", e);
                action.Done();
                throw new ExceptionCleanupStop(e);
            }
            catch (Exception e)
            {
                context.Logger.Error("\"puk\" failed", e);
                // Every catch path calls Done on the PUK action before rethrowing. This path for
                // other failures also aborts the interpreter.
                action.Done();
                context.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            } 
        } // Do
    }
}
