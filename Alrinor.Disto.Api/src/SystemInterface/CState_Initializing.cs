/*
 * Two steps of the sensor's initialization sequence, each waiting up to the TCP timeout for the
 * reply to a queued action. An error reply is only logged, and the sequence goes on. The integer
 * set-value step primes the get-value action for the WLAN channel and passes it to the next state.
 * The level-mode step forwards its parameters to the initialized state. Timeouts and failures
 * release the action and are rethrown as cleanup exceptions, and failures outside the command
 * interface also abort the command interpreter.
 */
namespace Alrinor.Disto.Api.SystemInterface
{
    using System;
    using Alrinor.Disto.Api.AsyncSubsystem;
    using Alrinor.Disto.Api.Communication;
    using Alrinor.Disto.Api.CommandInterface;
    using Alrinor.Disto.Api.GeoMath;
    using Alrinor.Disto.Api.HardwareInterface;
    using Alrinor.Disto.Api.EventInterface;
    using Alrinor.Disto.Api.Helper;

    /// <summary>
    /// Handles the reply to a set-integer-value request and moves on to reading the WLAN channel.
    /// </summary>
    internal class CStateInitSettingMotorPolling : CStateInitializing
    {
        /// <summary>
        /// Shared instance, null until Create and again after Delete.
        /// </summary>
        private static CStateInitSettingMotorPolling _Instance;
        public static CStateInitSettingMotorPolling Instance
        {
            get { return _Instance; }
        }
        public static void Create()
        {
            _Instance = new CStateInitSettingMotorPolling();
        }
        public static void Delete()
        {
            _Instance = null;
        }

        /// <summary>
        /// The action and its server sync object are resolved before the try, so the catch blocks
        /// can log and release that same action.
        /// </summary>
        internal override void Do(StateMachineContext p_Context, params object[] parameters)
        {
            CSensorImplementation instance = (CSensorImplementation)p_Context;
            CActionSetValue<int> action = (CActionSetValue<int>)p_Context.GetAction((uint)EActionIdentifiers.SetIntegerValue);
            var syncObj = (SyncObject<Message>)action.GetServerSyncObj();
            try
            {
                EInterruptReason interruptReason = p_Context.WaitOnActionDone(syncObj,
                                                                              WaitMask.ReplyOrException,
                                                                              instance.TcpTimeout);
                if (interruptReason == EInterruptReason.ActionsDone)
                {
                    Response response = instance.CommandInterpreter.Translate(syncObj);
                    // An error reply does not stop initialization; it is logged and the next step
                    // runs anyway.
                    if (response.IsError)
                    {
                        // The {2:0000} format pads the code to four digits, so code 42 prints as
                        // @E0042.
                        instance.Logger.Error(string.Format("set value {0}:{1} failed with error @E{2:0000}", action.DataID, action.Value, response.ErrorCode));
                    }

                    action.Done();
                    // The shared get-value action is reused: its ID is set here before it is
                    // handed to the next state as its parameter.
                    CActionGetValue actionGet = (CActionGetValue)p_Context.GetAction((uint)EActionIdentifiers.GetValue);
                    actionGet.ID = EDataIdentifier.WlanChannel;
                    p_Context.ChangeState(CStateInitGettingWlanChannelNumber.Instance, actionGet);
                }
                else if (interruptReason == EInterruptReason.Timeout)
                {
                    instance.Logger.Error(string.Format("set value {0}:{1} timed out after {2}ms", action.DataID, action.Value, instance.TcpTimeout));
                    // Caught by one of the handlers below, so the action is released on timeout as
                    // well.
                    throw new ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface e)
            {
                // Command-interface failures become a cleanup-stop exception wrapping the
                // original, without aborting the interpreter.
                action.Done();
                throw new ExceptionCleanupStop(e);
            }
            catch (Exception e)
            {
                instance.Logger.Error(string.Format("set value {0}:{1} failed", action.DataID, action.Value), e);
                action.Done();
                // Other failures also abort the command interpreter before being rethrown as a
                // cleanup-initialize exception.
                instance.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            }
        }
    }

    /// <summary>
    /// Handles the reply to a level-mode request, which is the last step before the initialized
    /// state.
    /// </summary>
    internal class CStateInitUnlockingCompensator : CStateInitializing
    {
        /// <summary>
        /// Shared instance, null until Create and again after Delete.
        /// </summary>
        private static CStateInitUnlockingCompensator _Instance;
        public static CStateInitUnlockingCompensator Instance
        {
            get { return _Instance; }
        }
        public static void Create()
        {
            _Instance = new CStateInitUnlockingCompensator();
        }
        public static void Delete()
        {
            _Instance = null;
        }

        internal override void Do(StateMachineContext p_Context, params object[] parameters)
        {
            CSensorImplementation instance = (CSensorImplementation)p_Context;
            CActionSetLevelMode action = (CActionSetLevelMode)p_Context.GetAction((uint)EActionIdentifiers.SetLevelMode);
            var syncObj = (SyncObject<Message>)action.GetServerSyncObj();
            try
            {
                EInterruptReason interruptReason = p_Context.WaitOnActionDone(syncObj,
                                                                              WaitMask.ReplyOrException,
                                                                              instance.TcpTimeout);
                if (EInterruptReason.ActionsDone == interruptReason)
                {
                    Response response = instance.CommandInterpreter.Translate(syncObj);
                    // A refused level mode is only logged as a warning, while the set-value step
                    // logs its refusal as an error.
                    if (response.IsError)
                    {
                        instance.Logger.Warn(string.Format("level mode {0} failed with error @E{1:0000}", action.LevelMode.ToString(), response.ErrorCode));
                    }
                    action.Done();
                    // The parameters this state received are forwarded unchanged to the
                    // initialized state.
                    p_Context.ChangeState(CStateInitialized.Instance, parameters);
                }
                else if (interruptReason == EInterruptReason.Timeout)
                {
                    instance.Logger.Error(string.Format("level mode {0} timed out after {1}ms", action.LevelMode.ToString(), instance.TcpTimeout));
                    // As in the set-value step, this throw is caught below, so the action is still
                    // released.
                    throw new ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface e)
            {
                action.Done();
                throw new ExceptionCleanupStop(e);
            }
            catch (Exception e)
            {
                instance.Logger.Error(string.Format("level mode {0} failed", action.LevelMode.ToString()), e);
                action.Done();
                // As above, only failures outside the command interface abort the interpreter.
                instance.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            }
        }
    }
}
