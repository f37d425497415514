/*
 * Waits, up to the sensor's TCP timeout, for the reply to the PIN status query.
 * CStateProcessingPin and CStateProcessingPuk set up that query on the shared PIN action. A valid
 * reply updates the sensor's pin status, and the state then returns to CStateReady. An error reply
 * is logged, the stored status is left untouched, and the state still returns to Ready. Timeouts
 * and exceptions become cleanup exceptions, as in the other processing states.
 */
using System;

using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    internal class CStateProcessingPinStatus : CStateProcessing
    {
        private static CStateProcessingPinStatus _Instance;

        public static CStateProcessingPinStatus Instance
        {
            get
            {
                return _Instance;
            }
        } // Instance

        public static void Create()
        {
            _Instance = new CStateProcessingPinStatus();
        } // Create

        public static void Delete()
        {
            _Instance = null;
        } // Delete

        internal override void Do(StateMachineContext p_Context, object[] parameters)
        {
            CSensorImplementation context = (CSensorImplementation)p_Context;

            // In the shown callers this is the action already rewritten to Pin -1 and PinAction
            // Status.
            CActionPin action = (CActionPin)p_Context.GetAction((uint)EActionIdentifiers.Pin);

            SyncObject<Message> syncObj = (SyncObject<Message>)action.GetServerSyncObj();

            try
            {
                EInterruptReason interrupt = p_Context.WaitOnActionDone(syncObj, WaitMask.ReplyOrException, context.TcpTimeout);

                if (interrupt == EInterruptReason.ActionsDone)
                {
                    // Unlike the PIN and PUK states, this state assembles no command result; the
                    // reply only updates sensor state.
                    Response response = context.CommandInterpreter.Translate(syncObj);

                    // Done comes before Result is read, so the action is already released if the
                    // cast below throws; the general handler then calls Done a second time.
                    action.Done();

                    if (!response.IsError)
                    {
                        // Result must be a boxed int. Any other type or null throws, and the
                        // general handler turns that into ExceptionCleanupInitialize.
                        int pinStatus = (int)response.Result;

                        context.UpdatePinStatus(pinStatus);
                    }
                    else
                    {
                        context.Logger.Warn(String.Format("\"pin {0}\" failed with error @E{1:0000}",
                                                          (char)action.PinAction, response.ErrorCode));
                    }

                    p_Context.ChangeState(CStateReady.Instance);
                }
                else if (interrupt == EInterruptReason.Timeout)
                {
                    // The pin number is left out of this message because the status query carries
                    // -1.
                    context.Logger.Error(String.Format("\"pin {0}\" timed out after {1}ms",
                                                       (char)action.PinAction, context.TcpTimeout));

                    // Caught by one of the handlers below, so it leaves this method wrapped in a
                    // cleanup exception.
                    throw new ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface e)
            {
                context.Logger.Error("pin status failed due to bad reply", e);
                action.Done();
                throw new ExceptionCleanupStop(e);
            }
            catch (Exception e)
            {
                context.Logger.Error("pin status failed", e);
                action.Done();
                context.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            } 
        } // Do
    }
}
