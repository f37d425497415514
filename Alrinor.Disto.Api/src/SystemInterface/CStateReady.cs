/*
 * Handles requests while the sensor is idle. Each request fetches the action object kept under its
 * identifier, overwrites that action's fields with the call's arguments, and calls ChangeState
 * with the processing state that later waits on that same action. Because these actions are shared
 * and reused, fields that a request does not set keep whatever the previous request wrote.
 * Disconnect and PowerOff first stop data and channel monitoring. If UDP streaming is running,
 * they pass through a state that switches live images off. MotorStopped is the only member here
 * that hands a result to the caller through AssembleResult.
 */
using System;

using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.EventInterface;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.CommandInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// Idle state: each request writes its arguments into the shared action for the target state
    /// and then switches to it.
    /// </summary>
    internal class CStateReady : CStateProcessing
    {
        /// <summary>
        /// Null until Create runs and after Delete; other states switch back through Instance, so
        /// Create must run first.
        /// </summary>
        private static CStateReady _Instance;

        public static CStateReady Instance
        {
            get
            {
                return _Instance;
            }
        }

        public static void Create()
        {
            _Instance = new CStateReady();
        }

        public static void Delete()
        {
            _Instance = null;
        }

        /// <summary>
        /// Both branches leave Ready, and monitoring stays stopped on either path.
        /// </summary>
        public override void Disconnect(StateMachineContext p_Context)
        {
            CSensorImplementation context = (CSensorImplementation)p_Context;

            // Monitoring stops first so no data or channel events arrive while the connection is
            // torn down.
            context.StopDataMonitoring();
            context.StopChannelMonitoring();
            
            // With streaming active, live images are switched off first through
            // CStateTerminatingProcessing; otherwise the command channel is closed at once.
            if (context.IsUdpClientRunning())
            {
                // stop UDP image streaming before disconnecting command channel
                context.StopUdpClient();

                // stop image streaming
                CActionSetImageMode actionSetImageMode = (CActionSetImageMode)p_Context.GetAction((uint)EActionIdentifiers.SetImageMode);
                // Written before the state change because the target state takes the mode from
                // this shared action.
                actionSetImageMode.ImageMode = ImageMode.LiveImageDisabled;
                p_Context.ChangeState(CStateTerminatingProcessing.Instance, actionSetImageMode);
            }
            else
            {
                // No image-mode request is sent on this path, because nothing is streaming.
                p_Context.ChangeState(CStateDisconnectingCommandChannel.Instance,
                                      p_Context.GetAction((uint)EActionIdentifiers.DisconnectCommandChannel));
            }
        }

        /// <summary>
        /// The resolution from the previous snap request is overwritten before the state change.
        /// </summary>
        public override void ImageSnap(StateMachineContext p_Context, ImageResolution p_Resolution)
        {
            CActionImageSnap actionImageSnap = (CActionImageSnap)p_Context.GetAction((uint)EActionIdentifiers.ImageSnap);
            actionImageSnap.ImageResolution = p_Resolution;
            p_Context.ChangeState(CStateGettingImageSnap.Instance, actionImageSnap);
        }

        /// <summary>
        /// The measure requests take no arguments, so their actions are passed on exactly as
        /// fetched.
        /// </summary>
        public override void MeasureIncline(StateMachineContext p_Context)
        {
            p_Context.ChangeState(CStateMeasuringIncline.Instance,
                                  p_Context.GetAction((uint)EActionIdentifiers.MeasureIncline));
        }

        public override void MeasureAngle(StateMachineContext p_Context)
        {
            p_Context.ChangeState(CStateMeasuringAngle.Instance,
                                  p_Context.GetAction((uint)EActionIdentifiers.MeasureAngle));
        }

        public override void MeasurePolar(StateMachineContext p_Context)
        {
            p_Context.ChangeState(CStateMeasuringPolar.Instance,
                                  p_Context.GetAction((uint)EActionIdentifiers.MeasurePolar));
        }

        public override void MeasurePolarSpeed(StateMachineContext p_Context)
        {
            p_Context.ChangeState(CStateMeasuringPolarSpeed.Instance,
                                  p_Context.GetAction((uint)EActionIdentifiers.MeasurePolarSpeed));
        }

        /// <summary>
        /// Reported to the outside while idle, whatever the internal details are.
        /// </summary>
        public override SensorState GetExternalState()
        {
            return SensorState.Ready;
        }

        /// <summary>
        /// A motor stop event in Ready is answered as a PositionStop with code 0, and the state is
        /// re-entered instead of reporting an error.
        /// </summary>
        public override bool MotorStopped(StateMachineContext p_Context,
                                          SensorEventMotorStopped p_Event)
        {
            CSensorImplementation context = (CSensorImplementation)p_Context;

            CCommandSensor command = (CCommandSensor)p_Context.GetCurrentCommandContext();

            // The event's axis and error code are only logged and are not passed on to the caller.
            context.Logger.Warn(String.Format("CStateReady::MotorStopped: axis={0} errorcode={1}",
                                                                         p_Event.Axis.ToString(),
                                                                         p_Event.ErrorCode));

            // Built with 0 whatever p_Event.ErrorCode holds; for example, an event with error 5
            // still yields PositionStop with 0.
            Response response = new Response(ECommand.PositionStop, 0);
            command.AssembleResult(response);            
            // Re-entering Ready keeps the state machine where it is after the result has been
            // handed on.
            p_Context.ChangeState(this);

            // true marks the event as handled here.
            return true;
        }

        /// <summary>
        /// Example: Vertical with 30.0 sets VAngle to 30.0 and leaves HzAngle at the earlier
        /// target.
        /// </summary>
        public override void PositionAbsolute(StateMachineContext p_Context,
                                              PositioningAxis p_Axis, double p_Angle,
                                              PositioningAngle p_AngleType)
        {
            CSensorImplementation context = (CSensorImplementation)p_Context;

            CActionPositionAbsolute action = (CActionPositionAbsolute)p_Context.GetAction((uint)EActionIdentifiers.PositionAbsolute);
            action.Axis = p_Axis;
            action.AngleType = p_AngleType;
            
            // Only the chosen axis angle is set; the other angle keeps its value from the last
            // absolute move.
            if (p_Axis == PositioningAxis.Horizontal)
            {
                action.HzAngle = p_Angle;
            }
            else if (p_Axis == PositioningAxis.Vertical)
            {
                action.VAngle = p_Angle;
            }
            else
            {
                // Reached for any axis other than Horizontal or Vertical, such as Both; the one
                // angle then goes to both axes.
                context.Logger.Warn(String.Format("trying to position absolute Hz and V by the same angle {0}", p_Angle));
                action.HzAngle = action.VAngle = p_Angle;
            }

            p_Context.ChangeState(CStatePAAccelerating.Instance, action);
        }

        /// <summary>
        /// This overload writes all four fields, so nothing from an earlier absolute move carries
        /// over.
        /// </summary>
        public override void PositionAbsolute(StateMachineContext p_Context,
                                              double p_HzAngle, double p_VAngle,
                                              PositioningAngle p_AngleType)
        {
            CActionPositionAbsolute action = (CActionPositionAbsolute)p_Context.GetAction((uint)EActionIdentifiers.PositionAbsolute);
            action.Axis = PositioningAxis.Both;
            action.HzAngle = p_HzAngle;
            action.VAngle = p_VAngle;
            action.AngleType = p_AngleType;
            p_Context.ChangeState(CStatePAAccelerating.Instance, action);
        }

        /// <summary>
        /// Only the axis is stored; the go state takes everything else from the action as it
        /// stands.
        /// </summary>
        public override void PositionGo(StateMachineContext p_Context,
                                        PositioningAxis p_Axis)
        {
            CActionPositionGo action = (CActionPositionGo)p_Context.GetAction((uint)EActionIdentifiers.PositionGo);
            action.Axis = p_Axis;
            p_Context.ChangeState(CStatePCAccelerating.Instance, action);
        }

        public override void PositionAccelerate(StateMachineContext p_Context,
                                                PositioningAxis p_Axis, int p_Velocity,
                                                PositioningDirection p_Direction)
        {
            // This is the same action object that SetPositionDirection uses, so the two requests
            // overwrite each other's axis and direction.
            CActionSetPositionDirection action = (CActionSetPositionDirection)p_Context.GetAction((uint)EActionIdentifiers.SetPositionDirection);
            action.Axis = p_Axis;
            action.Direction = p_Direction;
            // Acceleration first sets direction; p_Velocity is not stored in the action here. The
            // third argument is passed on to ChangeState.
            p_Context.ChangeState(CStatePCSettingDirection.Instance, action, true);
        }

        /// <summary>
        /// Example: Horizontal with 10.0 gives HzAngle 10.0 and VAngle 0.0.
        /// </summary>
        public override void PositionRelative(StateMachineContext p_Context,
                                              PositioningAxis p_Axis, double p_Angle,
                                              PositioningAngle p_AngleType)
        {
            CSensorImplementation context = (CSensorImplementation)p_Context;

            CActionPositionRelative action = (CActionPositionRelative)p_Context.GetAction((uint)EActionIdentifiers.PositionRelative);
            action.Axis = p_Axis;
            action.AngleType = p_AngleType;
            
            // Unlike absolute moves, relative moves set the other axis to 0.0 so a stale offset
            // never moves it.
            if (p_Axis == PositioningAxis.Horizontal)
            {
                action.HzAngle = p_Angle;
                action.VAngle  = 0.0;
            }
            else if (p_Axis == PositioningAxis.Vertical)
            {
                action.HzAngle = 0.0;
                action.VAngle  = p_Angle;
            }
            else
            {
                // Any other axis value, such as Both, moves both axes by the same angle, and the
                // call is logged as a warning.
                context.Logger.Warn(String.Format("trying to position relative Hz and V by the same angle {0}", p_Angle));
                action.HzAngle = action.VAngle = p_Angle;
            }

            p_Context.ChangeState(CStatePRAccelerating.Instance, action);
        }

        public override void PositionRelative(StateMachineContext p_Context,
                                              double p_HzAngle, double p_VAngle,
                                              PositioningAngle p_AngleType)
        {
            // This overload writes both angles and sets Axis to Both, so every field is replaced.
            CActionPositionRelative action = (CActionPositionRelative)p_Context.GetAction((uint)EActionIdentifiers.PositionRelative);
            action.Axis = PositioningAxis.Both;
            action.HzAngle = p_HzAngle;
            action.VAngle = p_VAngle;
            action.AngleType = p_AngleType;
            p_Context.ChangeState(CStatePRAccelerating.Instance, action);
        }

        /// <summary>
        /// Uses the same action as PositionAccelerate but goes to a different state and passes no
        /// third argument.
        /// </summary>
        public override void SetPositionDirection(StateMachineContext p_Context,
                                                  PositioningAxis p_Axis, PositioningDirection p_Direction)
        {
            CActionSetPositionDirection action = (CActionSetPositionDirection)p_Context.GetAction((uint)EActionIdentifiers.SetPositionDirection);
            action.Axis = p_Axis;
            action.Direction = p_Direction;
            p_Context.ChangeState(CStateSettingPositionDirection.Instance, action);
        }

        public override void SetPositionVelocity(StateMachineContext p_Context,
                                                 PositioningAxis p_Axis, int p_Velocity)
        {
            CSensorImplementation context = (CSensorImplementation)p_Context;
            // context is p_Context cast to CSensorImplementation, so this fetches from the same
            // action store as the other methods.
            CActionSetPositionVelocity action = (CActionSetPositionVelocity)context.GetAction((uint)EActionIdentifiers.SetPositionVelocity);
            action.Axis = p_Axis;
            action.Velocity = p_Velocity;
            p_Context.ChangeState(CStateSettingPositionVelocity.Instance, action);
        }

        public override void SetImageBrightness(StateMachineContext p_Context,
                                                ImageBrightness p_ImageBrightness)
        {
            CActionSetImageBrightness action = (CActionSetImageBrightness)p_Context.GetAction((uint)EActionIdentifiers.SetImageBrightness);
            action.ImageBrightness = p_ImageBrightness;
            p_Context.ChangeState(CStateSettingImageBrightness.Instance, action);
        }

        /// <summary>
        /// Unlike the other setters, this one leaves filling the action and changing state to
        /// _SetImageZoom.
        /// </summary>
        public override void SetImageZoom(StateMachineContext p_Context,
                                          ImageZoom p_ImageZoom)
        {
            _SetImageZoom(p_Context, p_ImageZoom);
        }

        /// <summary>
        /// Both branches leave Ready. Monitoring is stopped even if the power-off request later
        /// fails.
        /// </summary>
        public override void PowerOff(StateMachineContext p_Context)
        {
            CSensorImplementation context = (CSensorImplementation)p_Context;

            // Same teardown order as Disconnect: live images off through CStatePrePoweringOff
            // before the power-off command when streaming runs.
            context.StopDataMonitoring();
            context.StopChannelMonitoring();
            
            if (context.IsUdpClientRunning())
            {
                // stop UDP image streaming before disconnecting command channel
                context.StopUdpClient();

                CActionSetImageMode actionSetImageMode = (CActionSetImageMode)p_Context.GetAction((uint)EActionIdentifiers.SetImageMode);
                actionSetImageMode.ImageMode = ImageMode.LiveImageDisabled;
                // CStatePrePoweringOff waits on this image-mode action, then passes on to
                // CStatePoweringOff.
                p_Context.ChangeState(CStatePrePoweringOff.Instance, actionSetImageMode);
            }
            else
            {
                // Without streaming, the image-mode step is skipped and the power-off request goes
                // first.
                p_Context.ChangeState(CStatePoweringOff.Instance,
                                      p_Context.GetAction((uint)EActionIdentifiers.PowerOff));
            }
        }

        /// <summary>
        /// Example: SetValue(ctx, id, 42) picks the SetIntegerValue action, stores id and 42 in it,
        /// and switches to CStateSettingValue&lt;int&gt;.
        /// </summary>
        public override void SetValue<T>(StateMachineContext p_Context,
                                         EDataIdentifier p_Id, T p_Value)
        {
            CActionSetValue<T> action;

            // The action is picked by the runtime type of the value; int, double and string are
            // the only types, and any other type throws before any state change.
            if (p_Value is int)
            {
                action = (CActionSetValue<T>)p_Context.GetAction((uint)EActionIdentifiers.SetIntegerValue);
            }
            else if (p_Value is double)
            {
                action = (CActionSetValue<T>)p_Context.GetAction((uint)EActionIdentifiers.SetDoubleValue);
            }
            else if (p_Value is string)
            {
                // A null string fails every is test, so it falls through to the
                // NotSupportedException below.
                action = (CActionSetValue<T>)p_Context.GetAction((uint)EActionIdentifiers.SetStringValue);
            }
            else
            {
                // For an id that is not defined in EDataIdentifier, Enum.GetName returns null and
                // the message ends with no name.
                throw new NotSupportedException("invalid data type for " + Enum.GetName(typeof(EDataIdentifier), p_Id));
            }

            action.DataID = p_Id;
            action.Value = p_Value;

            p_Context.ChangeState(CStateSettingValue<T>.Instance, action);
        }

        /// <summary>
        /// GetFace, Ping and GetTemperatures carry no arguments and pass their actions on
        /// unchanged.
        /// </summary>
        public override void GetFace(StateMachineContext p_Context)
        {
            p_Context.ChangeState(CStateGettingFace.Instance,
                p_Context.GetAction((uint)EActionIdentifiers.GetFace));
        }

        public override void GetMotorStatus(StateMachineContext p_Context, PositioningAxis p_Axis)
        {
            CActionGetMotorStatus action = (CActionGetMotorStatus)p_Context.GetAction((uint)EActionIdentifiers.GetMotorStatus);
            action.Axis = p_Axis;
            p_Context.ChangeState(CStateGettingMotorStatus.Instance, action);
        }

        public override void Ping(StateMachineContext p_Context)
        {
            p_Context.ChangeState(CStatePinging.Instance,
                p_Context.GetAction((uint)EActionIdentifiers.Ping));
        }

        /// <summary>
        /// The pin value is written unchecked; CStateProcessingPin then changes it to -1 for the
        /// status query that follows.
        /// </summary>
        public override void Pin(StateMachineContext p_Context, EPinAction p_Action, int p_Pin)
        {
            // Any Status request with -1 left in this action from an earlier status query is
            // overwritten here.
            CActionPin cActionPin = (CActionPin)p_Context.GetAction((uint)EActionIdentifiers.Pin);
            cActionPin.PinAction = p_Action;
            cActionPin.Pin = p_Pin;
            p_Context.ChangeState(CStateProcessingPin.Instance, cActionPin);
        }

        public override void Puk(StateMachineContext p_Context, EPukAction p_Action, int p_Puk)
        {
            // Only the puk action is filled here; CStateProcessingPuk fills the pin action later
            // for the status query that follows.
            CActionPuk cActionPuk = (CActionPuk)p_Context.GetAction((uint)EActionIdentifiers.Puk);
            cActionPuk.PukAction = p_Action;
            cActionPuk.Puk = p_Puk;
            p_Context.ChangeState(CStateProcessingPuk.Instance, cActionPuk);
        }

        public override void GetTemperatures(StateMachineContext p_Context)
        {
            p_Context.ChangeState(CStateGettingTemperatures.Instance,
                p_Context.GetAction((uint)EActionIdentifiers.GetTemperatures));
        }
    }
}
