/*
 * Holds four states that each wait for the reply to one measurement request and pass the
 * translated Response to the current command context. Each Do fetches the shared action for its
 * identifier and waits on that action's server sync object with a reply-or-exception mask. On a
 * reply it translates the message, calls AssembleResult, calls action.Done and moves to the ready
 * state. A timeout is logged and thrown as ExceptionTimeout inside the try, so one of the two
 * catch blocks wraps it like any other failure, and each catch calls action.Done before
 * rethrowing.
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
    /// Common base for the measuring states. It adds no members, so any handler these states do not
    /// override comes from CStateProcessing or above.
    /// </summary>
    internal abstract class CStateMeasuring : CStateProcessing
    {
    }

    /// <summary>
    /// Waits for an angle reply, stores the direction on success, and always returns to ready.
    /// </summary>
    internal class CStateMeasuringAngle : CStateMeasuring
    {
        /// <summary>
        /// Single shared instance, set by Create and cleared by Delete. Instance returns null
        /// outside that window, so a transition into this state needs Create to have run first.
        /// </summary>
        private static CStateMeasuringAngle _Instance;
        public static CStateMeasuringAngle Instance
        {
            get { return _Instance; }
        }
        public static void Create()
        {
            _Instance = new CStateMeasuringAngle();
        }
        public static void Delete()
        {
            _Instance = null;
        }
        /// <summary>
        /// Runs on entry to the state and blocks the calling thread in WaitOnActionDone for up to
        /// TcpTimeout milliseconds.
        /// </summary>
        internal override void Do(StateMachineContext p_Context, params object[] parameters)
        {
            // These casts run before the try. A context or command of another type throws
            // InvalidCastException here, and neither Done nor Abort is called on that path.
            CSensorImplementation instance = (CSensorImplementation)p_Context;
            CActionMeasureAngle action = (CActionMeasureAngle)p_Context.GetAction((uint)EActionIdentifiers.MeasureAngle);
            var syncObj = (SyncObject<Message>)action.GetServerSyncObj();
            CCommandSensor cmdCtx = (CCommandSensor)p_Context.GetCurrentCommandContext();
            try
            {
                EInterruptReason interruptReason = p_Context.WaitOnActionDone(syncObj,
                                                                              WaitMask.ReplyOrException,
                                                                              instance.TcpTimeout);

                // Any interrupt reason other than ActionsDone or Timeout matches neither branch.
                // Do then returns without assembling a result, calling Done or changing state.
                if (EInterruptReason.ActionsDone == interruptReason)
                {
                    // Translate turns the message held by the sync object into a Response. Any
                    // exception it throws lands in the catch blocks below.
                    Response response = instance.CommandInterpreter.Translate(syncObj);
                    // Angles are updated only from a successful reply, so an error keeps the last
                    // known direction.
                    if (!response.IsError)
                    {
                        // On success Result is cast directly to SensorDirection, so any other
                        // result type throws InvalidCastException and takes the general catch
                        // path.
                        SensorDirection dir = (SensorDirection)response.Result;
                        instance.UpdateAngles(dir);
                    }
                    else
                    {
                        // The 0000 format pads a numeric code to four digits, so code 42 is logged
                        // as @E0042.
                        instance.Logger.Warn(string.Format("measure angle failed with error @E{0:0000}", response.ErrorCode));
                    }
                    // The result is handed to the caller's command context whether or not it is an
                    // error.
                    cmdCtx.AssembleResult(response);
                    // Done runs before ChangeState. Together with the catch blocks, the action is
                    // finished in every outcome except an unmatched interrupt reason.
                    action.Done();
                    p_Context.ChangeState(CStateReady.Instance);
                }
                else if (EInterruptReason.Timeout == interruptReason)
                {
                    // The message shows the configured wait; with a TcpTimeout of 5000 it reads
                    // "measure angle timed out after 5000ms".
                    instance.Logger.Error(string.Format("measure angle timed out after {0}ms", instance.TcpTimeout));
                    throw new ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface e)
            {
                action.Done();
                // A command-interface failure is wrapped for a cleanup stop without logging and
                // without aborting the command interpreter.
                throw new ExceptionCleanupStop(e);
            }
            catch (Exception e)
            {
                instance.Logger.Error("measure angle failed", e);
                action.Done();
                // Only this general path aborts the command interpreter, and it does so before
                // throwing the cleanup-initialize exception.
                instance.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            }
        }
    }

    /// <summary>
    /// Waits for a tilt reply and returns it to the command context; nothing is cached on the
    /// sensor.
    /// </summary>
    internal class CStateMeasuringIncline : CStateMeasuring
    {
        /// <summary>
        /// Singleton handled the same way as in the other states: it is null before Create and
        /// after Delete.
        /// </summary>
        private static CStateMeasuringIncline _Instance;
        public static CStateMeasuringIncline Instance
        {
            get { return _Instance; }
        }
        public static void Create()
        {
            _Instance = new CStateMeasuringIncline();
        }
        public static void Delete()
        {
            _Instance = null;
        }
        /// <summary>
        /// Same wait, translate, assemble and Done sequence as the angle state. The difference is
        /// that AssembleResult runs before the error is logged, and no cast is made on the result.
        /// </summary>
        internal override void Do(StateMachineContext p_Context, params object[] parameters)
        {
            CSensorImplementation instance = (CSensorImplementation)p_Context;
            CActionMeasureIncline action = (CActionMeasureIncline)p_Context.GetAction((uint)EActionIdentifiers.MeasureIncline);
            var syncObj = (SyncObject<Message>)action.GetServerSyncObj();
            CCommandSensor cmdCtx = (CCommandSensor)p_Context.GetCurrentCommandContext();
            try
            {
                EInterruptReason interruptReason = p_Context.WaitOnActionDone(syncObj,
                                                                              WaitMask.ReplyOrException,
                                                                              instance.TcpTimeout);

                if (EInterruptReason.ActionsDone == interruptReason)
                {
                    Response response = instance.CommandInterpreter.Translate(syncObj);
                    // The Response is passed on exactly as Translate produced it, so this path
                    // does not depend on what type Result holds.
                    cmdCtx.AssembleResult(response);
                    if (response.IsError)
                    {
                        instance.Logger.Warn(string.Format("measure inclinde failed with error @E{0:0000}", response.ErrorCode));
                    }
                    action.Done();
                    p_Context.ChangeState(CStateReady.Instance);
                }
                else if (EInterruptReason.Timeout == interruptReason)
                {
                    instance.Logger.Error(string.Format("measure incline timed out after {0}ms", instance.TcpTimeout));
                    // Thrown inside the try, so the catch blocks below still call Done and wrap
                    // it.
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
                instance.Logger.Error("measure incline failed", e);
                action.Done();
                instance.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            }
        }
    }

    /// <summary>
    /// Waits for a 3D point reply, tagging the point with the sensor serial number.
    /// </summary>
    internal class CStateMeasuringPolar : CStateMeasuring
    {
        /// <summary>
        /// Singleton instance, valid only between Create and Delete.
        /// </summary>
        private static CStateMeasuringPolar _Instance;
        public static CStateMeasuringPolar Instance
        {
            get { return _Instance; }
        }
        public static void Create()
        {
            _Instance = new CStateMeasuringPolar();
        }
        public static void Delete()
        {
            _Instance = null;
        }
        internal override void Do(StateMachineContext p_Context, params object[] parameters)
        {
            CSensorImplementation instance = (CSensorImplementation)p_Context;
            // The interface is fetched before the wait so the serial number can be read once a
            // point arrives. A failed cast here escapes without Done.
            SensorInterface sensorInterface = (SensorInterface)instance.GetInterface();
            CActionMeasurePolar action = (CActionMeasurePolar)p_Context.GetAction((uint)EActionIdentifiers.MeasurePolar);
            var syncObj = (SyncObject<Message>)action.GetServerSyncObj();
            CCommandSensor cmdCtx = (CCommandSensor)p_Context.GetCurrentCommandContext();
            // One device type gets its own, configurable polar timeout; all others use the general
            // TCP timeout.
            int measurePolarTimeout = (EDeviceType.DistoLd5Plus == instance.DeviceType ? instance.Ld5PlusMeasurePolarTimeout : instance.TcpTimeout);
            try
            {
                // The wait uses measurePolarTimeout, which is the device-specific value only when
                // DeviceType equals DistoLd5Plus.
                EInterruptReason interruptReason = p_Context.WaitOnActionDone(syncObj,
                                                                              WaitMask.ReplyOrException,
                                                                              measurePolarTimeout);

                if (EInterruptReason.ActionsDone == interruptReason)
                {
                    Response response = instance.CommandInterpreter.Translate(syncObj);
                    // Result may not be a point, for example on an error reply, so the serial
                    // number is set only when the cast succeeds.
                    SensorPoint sensorPoint = response.Result as SensorPoint;
                    if (sensorPoint != null)
                    {
                        // Tagging must happen before AssembleResult so the caller receives the
                        // serial number.
                        sensorPoint.SensorSerialNumber = sensorInterface.AccessibleSensorData.SerialNumber;
                    }
                    // An error reply still reaches the caller through AssembleResult; the warning
                    // below only adds a log entry.
                    cmdCtx.AssembleResult(response);
                    if (response.IsError)
                    {
                        instance.Logger.Warn(string.Format("measure polar failed with error @E{0:0000}", response.ErrorCode));
                    }
                    action.Done();
                    p_Context.ChangeState(CStateReady.Instance);
                }
                else if (EInterruptReason.Timeout == interruptReason)
                {
                    // Logs measurePolarTimeout rather than TcpTimeout, so the message matches the
                    // wait that actually ran.
                    instance.Logger.Error(string.Format("measure polar timed out after {0}ms", measurePolarTimeout));
                    throw new ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface e)
            {
                action.Done();
                // As in the other states, the command-interface path skips the interpreter abort
                // that the general catch performs.
                throw new ExceptionCleanupStop(e);
            }
            catch (Exception e)
            {
                instance.Logger.Error("measure polar failed", e);
                action.Done();
                instance.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            }
        }
    }

    /// <summary>
    /// Same as polar measurement but always uses the polar speed timeout, independent of device
    /// type.
    /// </summary>
    internal class CStateMeasuringPolarSpeed : CStateMeasuring
    {
        private static CStateMeasuringPolarSpeed _Instance;
        public static CStateMeasuringPolarSpeed Instance
        {
            get { return _Instance; }
        }
        public static void Create()
        {
            _Instance = new CStateMeasuringPolarSpeed();
        }
        public static void Delete()
        {
            _Instance = null;
        }
        /// <summary>
        /// The timeout is taken from Ld5PlusMeasurePolarSpeedTimeout for every device type, while
        /// the rest of the flow matches the polar state.
        /// </summary>
        internal override void Do(StateMachineContext p_Context, params object[] parameters)
        {
            CSensorImplementation instance = (CSensorImplementation)p_Context;
            SensorInterface sensorInterface = (SensorInterface)instance.GetInterface();
            CActionMeasurePolarSpeed action = (CActionMeasurePolarSpeed)p_Context.GetAction((uint)EActionIdentifiers.MeasurePolarSpeed);
            var syncObj = (SyncObject<Message>)action.GetServerSyncObj();
            CCommandSensor cmdCtx = (CCommandSensor)p_Context.GetCurrentCommandContext();
            // The timeout is read once so the wait and the log message report the same value.
            int measurePolarSpeedTimeout = instance.Ld5PlusMeasurePolarSpeedTimeout;
            try
            {
                EInterruptReason interruptReason = p_Context.WaitOnActionDone(syncObj,
                                                                              WaitMask.ReplyOrException,
                                                                              measurePolarSpeedTimeout);

                if (EInterruptReason.ActionsDone == interruptReason)
                {
                    Response response = instance.CommandInterpreter.Translate(syncObj);
                    // An error reply whose Result is not a SensorPoint skips tagging, and the
                    // response is still assembled below.
                    SensorPoint sensorPoint = response.Result as SensorPoint;
                    if (sensorPoint != null)
                    {
                        sensorPoint.SensorSerialNumber = sensorInterface.AccessibleSensorData.SerialNumber;
                    }
                    cmdCtx.AssembleResult(response);
                    if (response.IsError)
                    {
                        instance.Logger.Warn(string.Format("measure polar speed failed with error @E{0:0000}", response.ErrorCode));
                    }
                    action.Done();
                    p_Context.ChangeState(CStateReady.Instance);
                }
                else if (EInterruptReason.Timeout == interruptReason)
                {
                    // For example, a speed timeout of 8000 gives "measure polar speed timed out
                    // after 8000ms".
                    instance.Logger.Error(string.Format("measure polar speed timed out after {0}ms", measurePolarSpeedTimeout));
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
                instance.Logger.Error("measure polar speed failed", e);
                // Done runs before Abort here, the same order as in the other states' general
                // catch.
                action.Done();
                instance.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            }
        }
    }
}
