/*
 * Holds states the sensor uses outside measuring: recovering from an off-level condition,
 * answering a ping on the command channel, and pinging the event channel during configuration.
 * CStateOffLevel defines no Do here. It reacts to inclination and system events by moving to
 * CStateGettingLevelStatus once the device counts as level, or by re-entering itself. Its
 * Disconnect stops monitoring and then moves to one of two disconnect states. The two ping states
 * follow the shared wait pattern: wait on the action's sync object for up to TcpTimeout, call Done
 * on each handled path, and wrap failures in cleanup exceptions.
 */
namespace Alrinor.Disto.Api.SystemInterface
{
    using System;
    using Alrinor.Disto.Api.AsyncSubsystem;
    using Alrinor.Disto.Api.Communication;
    using Alrinor.Disto.Api.CommandInterface;
    using Alrinor.Disto.Api.GeoMath;
    using Alrinor.Disto.Api.Helper;
    using Alrinor.Disto.Api.EventInterface;
    using Alrinor.Disto.Api.HardwareInterface;

    /// <summary>
    /// Entered while the device is not level; leaves once the device reports it is level again.
    /// </summary>
    internal class CStateOffLevel : CStateProcessing
    {
        /// <summary>
        /// Singleton instance, null before Create and after Delete, so transitions into this state
        /// need Create first.
        /// </summary>
        private static CStateOffLevel _Instance;
        public static CStateOffLevel Instance
        {
            get { return _Instance; }
        }

        public static void Create()
        {
            _Instance = new CStateOffLevel();
        }
        public static void Delete()
        {
            _Instance = null;
        }

        /// <summary>
        /// Handles a disconnect request that arrives while the device is off level. The state
        /// chosen here depends on whether the UDP client is running.
        /// </summary>
        public override void Disconnect(StateMachineContext p_Context)
        {
            CSensorImplementation instance = (CSensorImplementation)p_Context;
            // Monitoring stops before the channels close, so no further events arrive during
            // teardown.
            instance.StopDataMonitoring();
            instance.StopChannelMonitoring();
            // With a running live image stream, the image mode is switched off first; otherwise
            // the session is ended directly.
            if (instance.IsUdpClientRunning())
            {
                instance.StopUdpClient();
                // SetImageMode is a shared action that is reconfigured in place. ImageMode is set
                // before the action is passed to the terminating state, which receives it as its
                // parameter.
                CActionSetImageMode action = (CActionSetImageMode)p_Context.GetAction((uint)EActionIdentifiers.SetImageMode);
                action.ImageMode = ImageMode.LiveImageDisabled;
                p_Context.ChangeState(CStateTerminatingProcessing.Instance, action);
            }
            else
            {
                // Without a running UDP client, the command channel disconnect action is passed
                // straight to its state.
                p_Context.ChangeState(CStateDisconnectingCommandChannel.Instance, p_Context.GetAction((uint)EActionIdentifiers.DisconnectCommandChannel));
            }
        }
        /// <summary>
        /// Event handler that records the new plane state on the sensor before checking it, so the
        /// stored state is updated whichever branch follows.
        /// </summary>
        public override bool InclinationLevelChanged(StateMachineContext p_Context, SensorEventInclinationPlaneChanged p_Event)
        {
            CSensorImplementation instance = (CSensorImplementation)p_Context;
            instance.UpdateInclinationPlaneState(p_Event);
            // Only the Identical plane state is taken as level again; the level status is then
            // read afresh.
            if (p_Event.State == InclinationPlaneState.Identical)
            {
                p_Context.ChangeState(CStateGettingLevelStatus.Instance);
            }
            else
            {
                // The state value is written into the warning so an unexpected plane state can be
                // identified in the log.
                instance.Logger.Warn(string.Format("unhandled level event (state={0}) processed in state StateOffLevel", p_Event.State.ToString()));
                // Re-entering this state keeps waiting for another event.
                p_Context.ChangeState(this);
            }
            // Returns false in both branches, so this handler never reports completing a command.
            return false;
        }
        /// <summary>
        /// Event handler that updates the stored system message first; the branch below then reads
        /// the sensor data that this update changed.
        /// </summary>
        public override bool SystemMessage(StateMachineContext p_Context, SensorEventSystemMessage p_Event)
        {
            CSensorImplementation instance = (CSensorImplementation)p_Context;
            SensorInterface sif = (SensorInterface)instance.GetInterface();
            instance.UpdateSystemMessage(p_Event);
            // The off-level warning bit, updated just above, decides whether to leave the state.
            if (!sif.SensorData.IsSet(ESystemWarning.OffLevel))
            {
                p_Context.ChangeState(CStateGettingLevelStatus.Instance);
            }
            else
            {
                // The log records the message set, type and bit number of the event that did not
                // clear the off-level warning.
                instance.Logger.Warn(string.Format("unhandled system event (state={0} type={1} bit={2}) processed in state StateOffLevel", p_Event.MessageSet.ToString(), p_Event.MessageType.ToString(), p_Event.BitNumber));
                p_Context.ChangeState(this);
            }
            // As in the inclination handler, false is returned in both branches.
            return false;
        }
        /// <summary>
        /// Reports OffLevel to outside callers for as long as the machine stays in this state.
        /// </summary>
        public override SensorState GetExternalState()
        {
            return SensorState.OffLevel;
        }
    }

    /// <summary>
    /// Waits for a ping reply on the command channel and returns it to the caller.
    /// </summary>
    internal class CStatePinging : CStateProcessing
    {
        private static CStatePinging _Instance;
        public static CStatePinging Instance
        {
            get { return _Instance; }
        }
        public static void Create()
        {
            _Instance = new CStatePinging();
        }
        public static void Delete()
        {
            _Instance = null;
        }

        /// <summary>
        /// Waits for the ping reply for up to TcpTimeout milliseconds, then hands it back through
        /// the command context.
        /// </summary>
        internal override void Do(StateMachineContext p_Context, params object[] parameters)
        {
            CSensorImplementation instance = (CSensorImplementation)p_Context;
            CActionPing action = (CActionPing)instance.GetAction((uint)EActionIdentifiers.Ping);
            var syncObj = (SyncObject<Message>)action.GetServerSyncObj();
            CCommandSensor cmdCtx = (CCommandSensor)p_Context.GetCurrentCommandContext();
            try
            {
                EInterruptReason interruptReason = p_Context.WaitOnActionDone(syncObj,
                                                                              WaitMask.ReplyOrException,
                                                                              instance.TcpTimeout);
                // On a reply, the translated Response goes to the command context unchanged. Error
                // replies are returned to the caller but not logged here.
                if ((interruptReason == EInterruptReason.ActionsDone))
                {
                    Response response = instance.CommandInterpreter.Translate(syncObj);
                    cmdCtx.AssembleResult(response);
                    action.Done();
                    p_Context.ChangeState(CStateReady.Instance);
                }
                else if (interruptReason == EInterruptReason.Timeout)
                {
                    instance.Logger.Error(string.Format("ping timed out after {0}ms", instance.TcpTimeout));
                    // Thrown inside the try, so the catch blocks still call Done and wrap the
                    // timeout.
                    throw new ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface e)
            {
                // Unlike the measuring states, a bad reply to the ping is logged before it is
                // wrapped for a cleanup stop.
                instance.Logger.Error("bad response from sensor upon ping", e);
                action.Done();
                throw new ExceptionCleanupStop(e);
            }
            catch (Exception e)
            {
                instance.Logger.Error("ping failed", e);
                action.Done();
                instance.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            }
        }
    }

    /// <summary>
    /// Ping on the event channel during configuration; success continues with the device type
    /// query.
    /// </summary>
    internal class CStatePingingEventChannel : CStateConfiguring
    {
        private static CStatePingingEventChannel _Instance;
        public static CStatePingingEventChannel Instance
        {
            get { return _Instance; }
        }

        public static void Create()
        {
            _Instance = new CStatePingingEventChannel();
        }
        public static void Delete()
        {
            _Instance = null;
        }

        /// <summary>
        /// Waits for the reply to the event channel ping during configuration; a reply moves on to
        /// the device query.
        /// </summary>
        internal override void Do(StateMachineContext p_Context, params object[] parameters)
        {
            CSensorImplementation instance = (CSensorImplementation)p_Context;
            CActionPingEventChannel action = (CActionPingEventChannel)instance.GetAction((uint)EActionIdentifiers.PingEventChannel);
            var syncObj = (SyncObject<Message>)action.GetServerSyncObj();
            CCommandSensor cmdCtx = (CCommandSensor)p_Context.GetCurrentCommandContext();
            try
            {
                EInterruptReason interruptReason = p_Context.WaitOnActionDone(syncObj,
                                                                              WaitMask.ReplyOrException,
                                                                              instance.TcpTimeout);
                // The reply is not translated, so only its arrival counts here.
                if ((interruptReason == EInterruptReason.ActionsDone))
                {
                    // Done runs before the shared GetValue action is fetched and reconfigured for
                    // the next state.
                    action.Done();
                    CActionGetValue actionGet = (CActionGetValue)instance.GetAction((uint)EActionIdentifiers.GetValue);
                    // GetValue is a shared action. Its ID is set to Device and the action is then
                    // passed as the parameter to CStateGettingBrand.
                    actionGet.ID = EDataIdentifier.Device;
                    p_Context.ChangeState(CStateGettingBrand.Instance, actionGet);
                }
                else if (interruptReason == EInterruptReason.Timeout)
                {
                    // A timeout is thrown inside the try, so it reaches the catch blocks below.
                    instance.Logger.Error(string.Format("ping on event channel timed out after {0}ms", instance.TcpTimeout));
                    throw new ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface e)
            {
                instance.Logger.Error("bad response from sensor upon ping on event channel", e);
                action.Done();
                throw new ExceptionCleanupStop(e);
            }
            catch (Exception e)
            {
                // The general path logs and calls Done before aborting the interpreter and
                // throwing the cleanup-initialize exception.
                instance.Logger.Error("ping on event channel failed", e);
                action.Done();
                // Unlike the other states, the event interpreter is aborted, because this request
                // runs on the event channel.
                instance.EventInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            }
        }
    }
}
