/*
 * Gives every sensor state one virtual entry point per command and per incoming sensor event, each
 * of which by default throws ExceptionInvalidState. A concrete state overrides only the calls it
 * accepts, so a call the current state does not handle fails at once instead of being ignored.
 * Each state must also report the SensorState that the engine publishes on every transition.
 */
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.EventInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// The engine casts each current state to this type, so every state it builds has to derive
    /// from it.
    /// </summary>
    internal abstract class CStateSensor : SubsystemState
    {
        public virtual void Connect(StateMachineContext p_Context, string targetIp)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void Disconnect(StateMachineContext p_Context)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void ImageSnap(StateMachineContext p_Context, ImageResolution p_Resolution)
        {
            throw new ExceptionInvalidState();
        }
        
        public virtual void MeasureIncline(StateMachineContext p_Context)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void MeasureAngle(StateMachineContext p_Context)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void MeasurePolar(StateMachineContext p_Context)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void MeasurePolarSpeed(StateMachineContext p_Context)
        {
            throw new ExceptionInvalidState();
        }

        /// <summary>
        /// SetLevelMode, PositionStop, MotorStopped, SystemMessage, InclinationLevelChanged and
        /// CalibrationFinished return a bool that overriding states supply. In these defaults, the
        /// throw comes before any return.
        /// </summary>
        public virtual bool SetLevelMode(StateMachineContext p_Context, LevelMode p_LevelMode)
        {
            throw new ExceptionInvalidState();
        }
        
        public virtual void SetLaserMode(StateMachineContext p_Context, LaserMode p_LaserMode)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void SetImageMode(StateMachineContext p_Context, ImageMode p_ImageMode)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void SetImageBrightness(StateMachineContext p_Context, ImageBrightness p_ImageBrightness)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void SetImageZoom(StateMachineContext p_Context, ImageZoom p_ImageZoom)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void SetPositionVelocity(StateMachineContext p_Context, PositioningAxis p_Axis, int p_Velocity)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void SetPositionDirection(StateMachineContext p_Context, PositioningAxis p_Axis, PositioningDirection p_Direction)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void PositionGo(StateMachineContext p_Context, PositioningAxis p_Axis)
        {
            throw new ExceptionInvalidState();
        }

        public virtual bool PositionStop(StateMachineContext p_Context, PositioningAxis p_Axis)
        {
            throw new ExceptionInvalidState();
        }

        /// <summary>
        /// Two overloads exist: this one targets a single axis with one angle, while the next takes
        /// p_Hz and p_V together. Both take the same angle type.
        /// </summary>
        public virtual void PositionAbsolute(StateMachineContext p_Context, PositioningAxis p_Axis, double p_Angle, PositioningAngle p_AngleType)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void PositionAbsolute(StateMachineContext p_Context, double p_Hz, double p_V, PositioningAngle p_AngleType)
        {
            throw new ExceptionInvalidState();
        }

        /// <summary>
        /// Relative counterparts of the two PositionAbsolute overloads; compared with them, the
        /// pair is declared in swapped order.
        /// </summary>
        public virtual void PositionRelative(StateMachineContext p_Context, double p_Hz, double p_V, PositioningAngle p_AngleType)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void PositionRelative(StateMachineContext p_Context, PositioningAxis p_Axis, double p_Angle, PositioningAngle p_AngleType)
        {
            throw new ExceptionInvalidState();
        }

        /// <summary>
        /// Takes axis, velocity and direction in one call, whereas SetPositionVelocity and
        /// SetPositionDirection set them one at a time.
        /// </summary>
        public virtual void PositionAccelerate(StateMachineContext p_Context, PositioningAxis p_Axis, int p_Velocity, PositioningDirection p_Direction)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void PowerOff(StateMachineContext p_Context)
        {
            throw new ExceptionInvalidState();
        }

        /// <summary>
        /// Generic, so a single entry point covers the separate int, double and string setting
        /// states that the engine creates.
        /// </summary>
        public virtual void SetValue<T>(StateMachineContext p_Context, EDataIdentifier p_Id, T p_Value)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void GetValue(StateMachineContext p_Context, EDataIdentifier p_Id)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void GetFace(StateMachineContext p_Context)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void GetMotorStatus(StateMachineContext p_Context, PositioningAxis p_Axis)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void Ping(StateMachineContext p_Context)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void Pin(StateMachineContext p_Context, EPinAction p_Action, int p_Pin)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void Puk(StateMachineContext p_Context, EPukAction p_Action, int p_Puk)
        {
            throw new ExceptionInvalidState();
        }

        /// <summary>
        /// From here on, the handlers receive sensor events rather than commands. A handler throws
        /// in every state that does not override it, so an event arriving in such a state surfaces
        /// as ExceptionInvalidState to the code that delivers it.
        /// </summary>
        public virtual bool MotorStopped(StateMachineContext p_Context, SensorEventMotorStopped p_Event)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void BatteryStateChanged(StateMachineContext p_Context, SensorEventBatteryStateChanged p_Event)
        {
            throw new ExceptionInvalidState();
        }

        public virtual bool SystemMessage(StateMachineContext p_Context, SensorEventSystemMessage p_Event)
        {
            throw new ExceptionInvalidState();
        }

        public virtual bool InclinationLevelChanged(StateMachineContext p_Context, SensorEventInclinationPlaneChanged p_Event)
        {
            throw new ExceptionInvalidState();
        }

        public virtual bool CalibrationFinished(StateMachineContext p_Context, SensorEventCalibration p_Event)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void GetBatteryState(StateMachineContext p_Context)
        {
            throw new ExceptionInvalidState();
        }

        public virtual void GetTemperatures(StateMachineContext p_Context)
        {
            throw new ExceptionInvalidState();
        }

        /// <summary>
        /// Abstract rather than throwing, so every concrete state must map itself to a public
        /// SensorState. The engine writes this value to the sensor data on each transition.
        /// </summary>
        public abstract SensorState GetExternalState();
    }
}
