/*
 * Defines the commands a sensor state machine runs: each command stores its arguments at
 * construction, and Execute casts the current SubsystemState to CStateSensor and calls the
 * matching operation, passing the command's context. CCommandSensor supplies the shared result
 * plumbing: CreateCommandSyncObjects puts one SyncObject<Response> into the inherited
 * _SyncObjArray, AssembleResult stores each arriving Response, and SignalCompletion hands the
 * array to four engine Clear methods before completing every entry it still holds with the stored
 * result. Commands whose outcome arrives later register with CSensorImplementation before acting.
 * Positioning moves retain a client sync object, level-mode changes retain a level-changed or
 * calibration one, and a motor-stopped event gathers stop sync objects from the engine. The Clear
 * calls in SignalCompletion are the counterparts of those registrations.
 */
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// Base for all sensor commands here; subclasses add arguments and Execute, and some override
    /// AssembleResult.
    /// </summary>
    internal abstract class CCommandSensor : Command
    {
        /// <summary>
        /// Latest assembled result, or null before any response; it is given to every sync object
        /// on completion and then reset.
        /// </summary>
        private object _Result = null;
        /// <summary>
        /// Also held in _SyncObjArray, so SignalCompletion signals it with the rest; it stays null
        /// until CreateCommandSyncObjects runs.
        /// </summary>
        private SyncObject<Response> _ResultSyncObject;

        protected object Result { get { return _Result; } }

        protected CCommandSensor(StateMachineContext p_Context)
            : base(p_Context)
        {
        }

        #region Command

        /// <summary>
        /// The four Clear calls come first so that retained level-changed, calibration, stop and
        /// client entries are dealt with by the engine before the loop runs. The loop then signals
        /// whatever _SyncObjArray still holds. Each entry receives the stored result when there is
        /// one, otherwise a plain completion with no value.
        /// </summary>
        public override void SignalCompletion()
        {
            var engine = (CSensorStateMachineEngine)_Context.GetStateMachineEngine();
            engine.ClearLevelChangedSyncObj(_SyncObjArray);
            engine.ClearCalibrationSyncObj(_SyncObjArray);
            engine.ClearStopSyncObjs(_SyncObjArray);
            engine.ClearClientSyncObj(_SyncObjArray);
            foreach (SyncObject syncObj in _SyncObjArray)
            {
                if (_Result != null)
                {
                    syncObj.SignalCompletion(_Result);
                }
                else
                {
                    syncObj.SignalCompletion();
                }
            }
            // Resetting means a later AssembleResult on this instance treats its response as the
            // first one.
            _Result = null;
        }

        #endregion

        /// <summary>
        /// The new response always replaces the stored one, but an earlier error is carried
        /// forward. If the stored result is an error Response and the new one is not, the new one
        /// takes the old ErrorCode. Example: a first response with IsError set and error code E,
        /// followed by a successful response, leaves the successful response stored but carrying E.
        /// When both are errors, the newer error's code is kept. p_Response.IsError is only read
        /// when an error was already stored.
        /// </summary>
        public virtual void AssembleResult(Response p_Response)
        {
            if (_Result != null)
            {
                
                // The as cast gives null for a stored result that is not a Response, which skips
                // the carry-over instead of throwing.
                Response old_Response = _Result as Response;
                if (old_Response != null)
                {
                    if (old_Response.IsError)
                    {
                        if (p_Response.IsError == false)
                        {
                            // next response was positive, copy error code from old response to new response:
                            p_Response.ErrorCode = old_Response.ErrorCode;
                        }
                    }
                }
            }
            _Result = p_Response;
        }

        /// <summary>
        /// Creates exactly one result sync object per call and adds it to the shared array, which
        /// is how it later receives the assembled result in SignalCompletion.
        /// </summary>
        protected override void CreateCommandSyncObjects()
        {
            _ResultSyncObject = new SyncObject<Response>();
            _SyncObjArray.Add(_ResultSyncObject);
        }

        /// <summary>
        /// Returns the object created by CreateCommandSyncObjects, or null if that has not run yet.
        /// </summary>
        public SyncObject<Response> GetResultSyncObject()
        {
            return _ResultSyncObject;
        }
    }

    /// <summary>
    /// Opens a connection to the sensor at the address given at construction; the string is stored
    /// and passed on unchanged.
    /// </summary>
    internal class CommandConnect : CCommandSensor
    {
        private readonly string _sensorIp;
        public string SensorIp
        {
            get { return _sensorIp; }
        }

        public CommandConnect(StateMachineContext p_Context, string sensorIp)
            : base(p_Context)
        {
            _sensorIp = sensorIp;
        }

        #region Command

        /// <summary>
        /// Returns true whatever Connect does; exceptions from the cast or from Connect propagate
        /// to the caller.
        /// </summary>
        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;
            sensor.Connect(_Context, _sensorIp);
            return true;
        }

        #endregion
    }

    /// <summary>
    /// Forwards a disconnect request to the current state.
    /// </summary>
    internal class CommandDisconnect : CCommandSensor
    {
        public CommandDisconnect(StateMachineContext p_Context)
            : base(p_Context)
        {
        }

        #region Command

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;
            sensor.Disconnect(_Context);
            return true;
        }

        #endregion
    }

    /// <summary>
    /// Starts an angle measurement; the outcome arrives later through AssembleResult, not through
    /// this return value.
    /// </summary>
    internal class CommandMeasureAngle : CCommandSensor
    {
        public CommandMeasureAngle(StateMachineContext p_Context)
            : base(p_Context)
        {
        }

        #region Command

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;
            sensor.MeasureAngle(_Context);
            return true;
        }

        #endregion
    }

    /// <summary>
    /// Starts a polar measurement on the current state.
    /// </summary>
    internal class CommandMeasurePolar : CCommandSensor
    {
        public CommandMeasurePolar(StateMachineContext p_Context)
            : base(p_Context)
        {
        }

        #region Command

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;
            sensor.MeasurePolar(_Context);
            return true;
        }

        #endregion
    }

    /// <summary>
    /// Starts the speed variant of the polar measurement.
    /// </summary>
    internal class CommandMeasurePolarSpeed : CCommandSensor
    {
        public CommandMeasurePolarSpeed(StateMachineContext p_Context)
            : base(p_Context)
        {
        }

        #region Command

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;
            sensor.MeasurePolarSpeed(_Context);
            return true;
        }

        #endregion
    }

    /// <summary>
    /// Changes the level mode and, depending on the mode, registers this command so the engine can
    /// signal it later.
    /// </summary>
    internal class CommandSetLevelMode : CCommandSensor
    {
        private readonly LevelMode _LevelMode;
        public LevelMode LevelMode
        {
            get { return _LevelMode; }
        }

        public CommandSetLevelMode(StateMachineContext p_Context, LevelMode p_LevelMode)
            : base(p_Context)
        {
            _LevelMode = p_LevelMode;
        }

        #region Command

        /// <summary>
        /// Registration happens before SetLevelMode, so the command is already retained when the
        /// state acts. Calibrate is retained through RetainCalibrationSyncObj; Enabled, Disabled
        /// and Immediate through RetainLevelChangedSyncObj; any other mode is not retained. Unlike
        /// most commands here, the state's own boolean is returned instead of a fixed true.
        /// </summary>
        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensorImpl = (CSensorImplementation)_Context;
            var sensor = (CStateSensor)p_CurrentState;

            if (_LevelMode == LevelMode.Calibrate)
            {
                sensorImpl.RetainCalibrationSyncObj(this);
            }
            else if (_LevelMode == LevelMode.Enabled ||
                     _LevelMode == LevelMode.Disabled ||
                     _LevelMode == LevelMode.Immediate)
            {
                sensorImpl.RetainLevelChangedSyncObj(this);
            }

            bool retVal = sensor.SetLevelMode(_Context, _LevelMode);

            return retVal;
        }

        #endregion
    }

    /// <summary>
    /// Forwards a laser mode to the state; no sync object is retained and Execute returns true.
    /// </summary>
    internal class CommandSetLaserMode : CCommandSensor
    {
        private readonly LaserMode _LaserMode;
        public LaserMode LaserMode
        {
            get { return _LaserMode; }
        }

        public CommandSetLaserMode(StateMachineContext p_Context, LaserMode p_LaserMode)
            : base(p_Context)
        {
            _LaserMode = p_LaserMode;
        }

        #region Command

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;

            sensor.SetLaserMode(_Context, _LaserMode);

            return true;
        }

        #endregion
    }

    /// <summary>
    /// Forwards an image mode to the state; no sync object is retained and Execute returns true.
    /// </summary>
    internal class CommandSetImageMode : CCommandSensor
    {
        private readonly ImageMode _ImageMode;
        public ImageMode ImageMode
        {
            get { return _ImageMode; }
        }

        public CommandSetImageMode(StateMachineContext p_Context, ImageMode p_ImageMode)
            : base(p_Context)
        {
            _ImageMode = p_ImageMode;
        }

        #region Command

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;

            sensor.SetImageMode(_Context, _ImageMode);

            return true;
        }

        #endregion
    }

    /// <summary>
    /// Shared base for single-axis commands; the axis is fixed at construction and read through
    /// Axis.
    /// </summary>
    internal abstract class CCommandPosition : CCommandSensor
    {
        private readonly PositioningAxis _Axis;
        public PositioningAxis Axis
        {
            get { return _Axis; }
        }

        protected CCommandPosition(StateMachineContext p_Context, PositioningAxis p_Axis)
            : base(p_Context)
        {
            _Axis = p_Axis;
        }
    }

    /// <summary>
    /// Sets the velocity for one axis; the integer is passed through without range checks.
    /// </summary>
    internal class CommandSetPositionVelocity : CCommandPosition
    {
        private readonly int _Velocity;
        public int Velocity
        {
            get { return _Velocity; }
        }

        public CommandSetPositionVelocity(StateMachineContext p_Context, PositioningAxis p_Axis, int p_Velocity)
            : base(p_Context, p_Axis)
        {
            _Velocity = p_Velocity;
        }

        #region Command

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;

            sensor.SetPositionVelocity(_Context, Axis, Velocity);

            return true;
        }

        #endregion
    }

    /// <summary>
    /// Sets the direction for one axis.
    /// </summary>
    internal class CommandSetPositionDirection : CCommandPosition
    {
        private readonly PositioningDirection _Direction;
        public PositioningDirection Direction
        {
            get { return _Direction; }
        }

        public CommandSetPositionDirection(StateMachineContext p_Context, PositioningAxis p_Axis, PositioningDirection p_Direction)
            : base(p_Context, p_Axis)
        {
            _Direction = p_Direction;
        }

        #region Command

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;

            sensor.SetPositionDirection(_Context, Axis, Direction);

            return true;
        }

        #endregion
    }

    /// <summary>
    /// Moves one axis to an absolute angle, with _AngleType passed along to tell the state how
    /// _Angle is given.
    /// </summary>
    internal class CommandPositionAbsolute : CCommandPosition
    {
        private readonly double _Angle;
        private readonly PositioningAngle _AngleType;

        public CommandPositionAbsolute(StateMachineContext p_Context, PositioningAxis p_Axis, double p_Angle, PositioningAngle p_AngleType)
            : base(p_Context, p_Axis)
        {
            _Angle = p_Angle;
            _AngleType = p_AngleType;
        }

        #region Command

        /// <summary>
        /// Retains this command through RetainClientSyncObj before starting the move and returns
        /// false, unlike the immediate commands that return true. ClearClientSyncObj in
        /// SignalCompletion is the counterpart of this registration.
        /// </summary>
        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensorImpl = (CSensorImplementation)_Context;
            var sensor = (CStateSensor)p_CurrentState;

            sensorImpl.RetainClientSyncObj(this);

            sensor.PositionAbsolute(_Context, Axis, _Angle, _AngleType);

            return false;
        }

        #endregion
    }

    /// <summary>
    /// Relative single-axis move, handled like the absolute move: retained as a client sync object
    /// first, then started, then false.
    /// </summary>
    internal class CommandPositionRelative : CCommandPosition
    {
        private readonly double _Angle;
        private readonly PositioningAngle _AngleType;

        public CommandPositionRelative(StateMachineContext p_Context, PositioningAxis p_Axis, double p_Angle, PositioningAngle p_AngleType)
            : base(p_Context, p_Axis)
        {
            _Angle = p_Angle;
            _AngleType = p_AngleType;
        }

        #region Command

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensorImpl = (CSensorImplementation)_Context;
            var sensor = (CStateSensor)p_CurrentState;

            sensorImpl.RetainClientSyncObj(this);

            sensor.PositionRelative(_Context, Axis, _Angle, _AngleType);

            return false;
        }

        #endregion
    }

    /// <summary>
    /// Forwards an image brightness setting; no sync object is retained.
    /// </summary>
    internal class CommandSetImageBrightness : CCommandSensor
    {
        private readonly ImageBrightness _ImageBrightness;
        public ImageBrightness ImageBrightness
        {
            get { return _ImageBrightness; }
        }

        public CommandSetImageBrightness(StateMachineContext p_Context, ImageBrightness p_ImageBrightness)
            : base(p_Context)
        {
            _ImageBrightness = p_ImageBrightness;
        }

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;

            sensor.SetImageBrightness(_Context, _ImageBrightness);

            return true;
        }
    }

    /// <summary>
    /// Forwards an image zoom setting; no sync object is retained.
    /// </summary>
    internal class CommandSetImageZoom : CCommandSensor
    {
        private readonly ImageZoom _ImageZoom;
        public ImageZoom ImageZoom
        {
            get { return _ImageZoom; }
        }

        public CommandSetImageZoom(StateMachineContext p_Context, ImageZoom p_ImageZoom)
            : base(p_Context)
        {
            _ImageZoom = p_ImageZoom;
        }

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;

            sensor.SetImageZoom(_Context, _ImageZoom);

            return true;
        }
    }

    /// <summary>
    /// Drives one axis at a velocity in a direction.
    /// </summary>
    internal class CommandPositionAccelerate : CCommandPosition
    {
        private readonly PositioningDirection _Direction;
        public PositioningDirection Direction { get { return _Direction; } }

        private readonly int _Velocity;
        public int Velocity { get { return _Velocity; } }

        public CommandPositionAccelerate(StateMachineContext p_Context, PositioningAxis p_Axis, int p_Velocity, PositioningDirection p_Direction)
            : base(p_Context, p_Axis)
        {
            _Velocity = p_Velocity;
            _Direction = p_Direction;
        }

        /// <summary>
        /// Unlike the absolute and relative moves, this one retains nothing and returns true.
        /// </summary>
        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;

            sensor.PositionAccelerate(_Context, Axis, Velocity, Direction);

            return true;
        }
    }

    /// <summary>
    /// Starts an incline measurement on the current state.
    /// </summary>
    internal class CommandMeasureIncline : CCommandSensor
    {
        public CommandMeasureIncline(StateMachineContext p_Context)
            : base(p_Context)
        {
        }

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;

            sensor.MeasureIncline(_Context);

            return true;
        }
    }

    /// <summary>
    /// Takes a snapshot at the requested resolution, and attaches a sensor direction that arrives
    /// as a later response.
    /// </summary>
    internal class CommandImageSnap : CCommandSensor
    {

        private readonly ImageResolution _ImageResolution;
        public ImageResolution ImageResolution
        {
            get { return _ImageResolution; }
        }


        public CommandImageSnap(StateMachineContext p_Context, ImageResolution p_Resolution)
            : base(p_Context)
        {
            _ImageResolution = p_Resolution;
        }

        #region Command

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;

            sensor.ImageSnap(_Context, _ImageResolution);

            return true;
        }

        /// <summary>
        /// The first response goes through the base method and becomes the stored result. Every
        /// later response is treated as carrying a GeoMath.SensorDirection, which is written into
        /// the Direction of the SnapshotImage inside the stored response. For those later responses
        /// the stored result is not replaced and no error code is carried over. Either cast throws
        /// InvalidCastException if its payload has another type.
        /// </summary>
        public override void AssembleResult(Response p_Response)
        {
            if (Result != null)
            {
                Response old_Response = (Response)Result;
                CommandInterface.SnapshotImage image = (CommandInterface.SnapshotImage)old_Response.Result;
                GeoMath.SensorDirection dir = (Alrinor.Disto.Api.GeoMath.SensorDirection)p_Response.Result;
                image.Direction = dir;
            }
            else
            {
                base.AssembleResult(p_Response);
            }
        }

        #endregion
    }

    /// <summary>
    /// Moves both axes in one command, so it derives from CCommandSensor and has no Axis;
    /// _AngleType applies to both angles.
    /// </summary>
    internal class CommandPositionAbsoluteHzV : CCommandSensor
    {

        private readonly double _HzAngle;
        private readonly double _VAngle;
        private readonly PositioningAngle _AngleType;

        public CommandPositionAbsoluteHzV(StateMachineContext p_Context, double p_HzAngle, double p_VAngle,
                                          PositioningAngle p_AngleType)
            : base(p_Context)
        {
            _HzAngle = p_HzAngle;
            _VAngle = p_VAngle;
            _AngleType = p_AngleType;
        }

        #region Command

        /// <summary>
        /// Like the single-axis absolute move, it retains a client sync object before acting and
        /// returns false.
        /// </summary>
        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensorImpl = (CSensorImplementation)_Context;
            var sensor = (CStateSensor)p_CurrentState;

            sensorImpl.RetainClientSyncObj(this);

            sensor.PositionAbsolute(_Context, _HzAngle, _VAngle, _AngleType);

            return false;
        }

        #endregion
    }

    /// <summary>
    /// Forwards a power-off request; Execute returns true regardless of the outcome.
    /// </summary>
    internal class CommandPowerOff : CCommandSensor
    {
        public CommandPowerOff(StateMachineContext p_Context)
            : base(p_Context)
        {
        }

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;

            sensor.PowerOff(_Context);

            return true;
        }
    }

    /// <summary>
    /// Reads one data item, selected by the identifier fixed at construction.
    /// </summary>
    internal class CommandGetValue : CCommandSensor
    {

        private readonly EDataIdentifier _Id;
        public EDataIdentifier ID { get { return _Id; } }


        public CommandGetValue(StateMachineContext p_Context, EDataIdentifier p_Id)
            : base(p_Context)
        {
            _Id = p_Id;
        }

        #region Command

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;

            sensor.GetValue(_Context, ID);

            return true;
        }

        #endregion
    }

    /// <summary>
    /// Writes one data item; T is passed through to CStateSensor.SetValue&lt;T&gt;, and nothing
    /// here restricts which types are accepted.
    /// </summary>
    internal class CommandSetValue<T> : CCommandSensor
    {

        private readonly EDataIdentifier _Id;
        public EDataIdentifier ID { get { return _Id; } }

        private readonly T _Value;
        public T Value { get { return _Value; } }

        public CommandSetValue(StateMachineContext p_Context, EDataIdentifier p_Id, T p_Value)
            : base(p_Context)
        {
            _Id = p_Id;
            _Value = p_Value;
        }

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;

            sensor.SetValue<T>(_Context, ID, Value);

            return true;
        }
    }

    /// <summary>
    /// Relative move on both axes, with the same retain-then-act order and false return as the
    /// absolute variant.
    /// </summary>
    internal class CommandPositionRelativeHzV : CCommandSensor
    {

        private readonly double _HzAngle;
        private readonly double _VAngle;
        private readonly PositioningAngle _AngleType;

        public CommandPositionRelativeHzV(StateMachineContext p_Context, double p_HzAngle, double p_VAngle, PositioningAngle p_AngleType)
            : base(p_Context)
        {
            _HzAngle = p_HzAngle;
            _VAngle = p_VAngle;
            _AngleType = p_AngleType;
        }

        #region Command

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensorImpl = (CSensorImplementation)_Context;
            var sensor = (CStateSensor)p_CurrentState;

            sensorImpl.RetainClientSyncObj(this);

            sensor.PositionRelative(_Context, _HzAngle, _VAngle, _AngleType);

            return false;
        }

        #endregion
    }

    /// <summary>
    /// Queries the sensor face through the current state.
    /// </summary>
    internal class CommandGetFace : CCommandSensor
    {
        public CommandGetFace(StateMachineContext p_Context)
            : base(p_Context)
        {
        }

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;

            sensor.GetFace(_Context);

            return true;
        }
    }

    /// <summary>
    /// Sends a ping through the current state; Execute returns true regardless of the reply.
    /// </summary>
    internal class CommandPing : CCommandSensor
    {
        public CommandPing(StateMachineContext p_Context)
            : base(p_Context)
        {
        }

        #region Command

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;

            sensor.Ping(_Context);

            return true;
        }

        #endregion
    }


    /// <summary>
    /// Forwards a PIN action and number to the state, both fixed at construction.
    /// </summary>
    internal class CommandPin : CCommandSensor
    {

        private readonly HardwareInterface.EPinAction _Action;
        private readonly int _Pin;

        public CommandPin(StateMachineContext p_Context,
                            HardwareInterface.EPinAction p_Action,
                            int p_Pin)
            : base(p_Context)
        {
            _Action = p_Action;
            _Pin = p_Pin;
        }

        #region Command

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;

            sensor.Pin(_Context, _Action, _Pin);

            return true;
        }

        #endregion
    }

    /// <summary>
    /// Forwards a PUK action and number to the state, both fixed at construction.
    /// </summary>
    internal class CommandPuk : CCommandSensor
    {

        private readonly HardwareInterface.EPukAction _Action;
        private readonly int _Puk;

        public CommandPuk(StateMachineContext p_Context,
                            HardwareInterface.EPukAction p_Action,
                            int p_Puk)
            : base(p_Context)
        {
            _Action = p_Action;
            _Puk = p_Puk;
        }

        #region Command

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;

            sensor.Puk(_Context, _Action, _Puk);

            return true;
        }

        #endregion
    }

    /// <summary>
    /// Built from a motor-stopped event. The axis is read from the event inside the base call, so a
    /// null event throws NullReferenceException before the constructor body runs.
    /// </summary>
    internal class CCommandMotorStopped : CCommandPosition
    {
        private readonly EventInterface.SensorEventMotorStopped _Event;
        public EventInterface.SensorEventMotorStopped Event { get { return _Event; } }

        public CCommandMotorStopped(StateMachineContext p_Context, EventInterface.SensorEventMotorStopped p_Event)
            : base(p_Context, p_Event.Axis)
        {
            _Event = p_Event;
        }

        #region Command

        public override bool Execute(SubsystemState p_CurrentState)
        {
            var sensor = (CStateSensor)p_CurrentState;
            var sensorImpl = (CSensorImplementation)_Context;
            var syncObjEngine = (CSensorStateMachineEngine)sensorImpl.GetStateMachineEngine();

            // Passing _SyncObjArray by ref lets the engine add to or replace this command's list
            // with the stop sync objects for the stopped axis. This happens before the state
            // reacts, so SignalCompletion later works on that list.
            syncObjEngine.GetStopSyncObjsToSignal(_Event.Axis, ref _SyncObjArray);

            // The state's boolean for the event is returned unchanged.
            bool retVal = sensor.MotorStopped(_Context, _Event);

            return retVal;
        }

        #endregion
    }
}
