/*
 * Runs the sensor connection as a state machine whose state and action objects are built once,
 * bound to one shared context and torn down again in mirror order. On each transition, the new
 * state is logged and published to the public sensor interface as an external state. Alongside the
 * machine, the engine keeps five pending waiters, guarded by lock(this): one for a level change,
 * one for calibration, and three for a motor stop on the horizontal axis, the vertical axis or
 * both. Event handling first fills a SyncObjArray with the waiters that are due, then signals
 * them. Afterwards it removes only those same objects from their fields, so a waiter registered in
 * the meantime survives.
 */
using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.EventInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// The class calls _StepSyncObj, AttachException and AddClientSyncObjToSignal without defining
    /// them, so they come from the StateMachineEngine base.
    /// </summary>
    internal class CSensorStateMachineEngine : StateMachineEngine
    {
        #region members

        /// <summary>
        /// Pending waiter for a level change, or null when none is registered.
        /// </summary>
        private SyncObject _LevelChangedSyncObj;
        public SyncObject LevelChangedSyncObj
        {
            get
            {
                lock (this)
                {
                    return _LevelChangedSyncObj;
                }
            }
            set // implementation complies with parameterization rules of library design guidelines for member attributes (CA1044).
            {
                lock (this)
                {
                    if (null != _LevelChangedSyncObj) // if existent, previous sync object must be cleared to avoid lock
                    {
                        // The replaced waiter is completed with ExceptionSensorInterface instead
                        // of normally. Only this setter does that; the four other setters just
                        // overwrite the old waiter.
                        _LevelChangedSyncObj.AttachException(new ExceptionSensorInterface());
                        _LevelChangedSyncObj = null;
                    }

                    _LevelChangedSyncObj = value;
                }
            }
        }

        /// <summary>
        /// Pending calibration waiter, released through GetCalibrationFinishedSyncObjToSignal.
        /// </summary>
        private SyncObject _CalibrationSyncObj;
        public SyncObject CalibrationSyncObj
        {
            get
            {
                lock (this)
                {
                    return _CalibrationSyncObj;
                }
            }
            set // implementation complies with parameterization rules of library design guidelines for member attributes (CA1044).
            {
                lock (this)
                {
                    _CalibrationSyncObj = value; // previous sync object (if existent) is cleared by this 
                }
            }
        }

        /// <summary>
        /// _StopHSyncObj, _StopVSyncObj and _StopBSyncObj wait for a stop of the horizontal axis,
        /// the vertical axis or both. AddStopSyncObjsToSignal decides which of them a stop event
        /// releases.
        /// </summary>
        private SyncObject _StopHSyncObj;
        public SyncObject StopHSyncObj
        {
            get
            {
                lock (this)
                {
                    return _StopHSyncObj;
                }
            }
            set // implementation complies with parameterization rules of library design guidelines for member attributes (CA1044).
            {
                lock (this)
                {
                    _StopHSyncObj = value; // previous sync object (if existent) is cleared by this 
                }
            }
        }

        private SyncObject _StopVSyncObj;
        public SyncObject StopVSyncObj
        {
            get
            {
                lock (this)
                {
                    return _StopVSyncObj;
                }
            }
            set // implementation complies with parameterization rules of library design guidelines for member attributes (CA1044).
            {
                lock (this)
                {
                    _StopVSyncObj = value; // previous sync object (if existent) is cleared by this 
                }
            }
        }

        private SyncObject _StopBSyncObj;
        public SyncObject StopBSyncObj
        {
            get
            {
                lock (this)
                {
                    return _StopBSyncObj;
                }
            }
            set // implementation complies with parameterization rules of library design guidelines for member attributes (CA1044).
            {
                lock (this)
                {
                    _StopBSyncObj = value; // previous sync object (if existent) is cleared by this 
                }
            }
        }

        #endregion

        #region construction/destruction
        /// <summary>
        /// The context is later cast to CSensorImplementation in OnStateChange and
        /// AddStopSyncObjsToSignal, so it must be one.
        /// </summary>
        public CSensorStateMachineEngine(StateMachineContext context)
            : base(context)
        {
        }

        /// <summary>
        /// Each state class keeps a static singleton that Create builds, and the machine starts in
        /// CStateCreated through its Instance. Every state created here is deleted again in
        /// DeleteStateMachine, which follows the same list.
        /// </summary>
        protected override State BuildStateMachine()
        {
            CStateCreated.Create();
            CStateTerminated.Create();
            CStateDisconnected.Create();
            CStateDisconnectingCommandChannel.Create();
            CStateConnectingCommandChannel.Create();
            CStateDisconnectingEventChannel.Create();
            CStateConnectingEventChannel.Create();
            CStatePingingEventChannel.Create();
            
            CStateGettingBrand.Create();
            CStateGettingDeviceType.Create();
            CStateSecurityGettingPinStatus.Create();
            CStateSecurityPinRequired.Create();
            CStateSecurityPukRequired.Create();
            CStateSecurityLocked.Create();
            CStateSecurityCheckingPin.Create();
            CStateSecurityCheckingPuk.Create();

            CStateInitSettingMotorPolling.Create();
            CStateInitGettingSerialNumber.Create();
            CStateInitGettingEquipmentNumber.Create();
            CStateInitGettingWlanChannelNumber.Create();
            CStateInitGettingOperationHours.Create();
            CStateInitGettingSystemErrors.Create();
            CStateInitGettingSystemWarnings.Create();
            CStateInitGettingLevelSensitivity.Create();
            CStateInitGettingBatteryState.Create();
            CStateInitSettingLaserMode.Create();
            CStateInitSettingImageMode.Create();
            CStateInitSettingImageBrightness.Create();
            CStateInitSettingImageZoom.Create();
            CStateInitUnlockingCompensator.Create();
            CStateInitMeasuringAngle.Create();
            CStateInitialized.Create();
            CStateReady.Create();
            CStateProcessingPin.Create();
            CStateProcessingPuk.Create();
            CStateProcessingPinStatus.Create();
            CStateSettingLevelMode.Create();
            CStateCalibratingLevelSensor.Create();
            CStateOffLevel.Create();
            CStatePinging.Create();
            CStateSettingImageMode.Create();
            CStateSettingLaserMode.Create();
            CStateGettingLevelStatus.Create();
            CStateMeasuringIncline.Create();
            CStateMeasuringAngle.Create();
            CStateMeasuringPolar.Create();
            CStateMeasuringPolarSpeed.Create();
            CStateTerminatingProcessing.Create();
            CStateSettingPositionVelocity.Create();
            CStateSettingPositionDirection.Create();
            CStatePCSettingDirection.Create();
            CStatePCSettingVelocity.Create();
            CStatePCMoving.Create();
            CStatePCStopping.Create();
            CStatePCAccelerating.Create();
            CStateMoving.Create();
            CStateStopping.Create();
            CStatePAAccelerating.Create();
            CStatePRAccelerating.Create();
            CStateGettingFace.Create();
            CStateGettingMotorStatus.Create();
            CStateGettingTemperatures.Create();
            CStateGettingBatteryState.Create();
            CStateSettingImageZoom.Create();
            CStateSettingImageBrightness.Create();
            CStateGettingImageSnap.Create();

            CStatePrePoweringOff.Create();
            CStatePoweringOff.Create();

            CStateGettingValue.Create();
            // Static members of a generic class exist once per type argument, so the int, double
            // and string setting states are three separate singletons and each needs its own
            // Create.
            CStateSettingValue<int>.Create();
            CStateSettingValue<double>.Create();
            CStateSettingValue<string>.Create();

            return CStateCreated.Instance;
        }

        protected override Action[] CreateActions()
        {
            // One action object per command, all sharing the context. The three set-value actions
            // also receive the identifier that separates their int, double and string variants.
            Action[] ret = new Action[] {
                new CActionConnectCommandChannel(_Context),
                new CActionDisconnectCommandChannel(_Context),
                new CActionConnectEventChannel(_Context),
                new CActionPingEventChannel(_Context),
                new CActionDisconnectEventChannel(_Context),

                new CActionPing(_Context),
                new CActionPin(_Context),
                new CActionPuk(_Context),

                new CActionImageSnap(_Context),
                new CActionSetImageMode(_Context),
                new CActionSetImageBrightness(_Context),
                new CActionSetImageZoom(_Context),

                new CActionMeasureIncline(_Context),
                new CActionMeasureAngle(_Context),
                new CActionMeasurePolar(_Context),
                new CActionMeasurePolarSpeed(_Context),

                new CActionSetLevelMode(_Context),
                new CActionSetLaserMode(_Context),

                new CActionSetPositionVelocity(_Context),
                new CActionSetPositionDirection(_Context),
                
                new CActionPositionAbsolute(_Context),
                new CActionPositionRelative(_Context),
                new CActionPositionGo(_Context),
                new CActionPositionStop(_Context),

                new CActionGetMotorStatus(_Context),
                new CActionGetTemperature(_Context),
                new CActionGetBatteryState(_Context),
                new CActionGetFace(_Context),
                new CActionPowerOff(_Context),

                new CActionGetValue(_Context),
                new CActionSetValue<int>(CActionSetValue<int>.ActionIntegerID, _Context),
                new CActionSetValue<double>(CActionSetValue<double>.ActionDoubleID, _Context),
                new CActionSetValue<string>(CActionSetValue<string>.ActionStringID, _Context),
            };
            return ret;
        }

        /// <summary>
        /// After every singleton is deleted, the inherited step sync object is completed and then
        /// synchronized on before the method returns.
        /// </summary>
        public override void DeleteStateMachine()
        {
            CStateCreated.Delete();
            CStateTerminated.Delete();
            CStateDisconnected.Delete();
            CStateDisconnectingCommandChannel.Delete();
            CStateConnectingCommandChannel.Delete();
            CStateDisconnectingEventChannel.Delete();
            CStateConnectingEventChannel.Delete();
            CStatePingingEventChannel.Delete();
            
            CStateGettingBrand.Delete();
            CStateGettingDeviceType.Delete();
            CStateSecurityGettingPinStatus.Delete();
            CStateSecurityPinRequired.Delete();
            CStateSecurityPukRequired.Delete();
            CStateSecurityLocked.Delete();
            CStateSecurityCheckingPin.Delete();
            CStateSecurityCheckingPuk.Delete();

            CStateInitSettingMotorPolling.Delete();
            CStateInitGettingSerialNumber.Delete();
            CStateInitGettingEquipmentNumber.Delete();
            CStateInitGettingWlanChannelNumber.Delete();
            CStateInitGettingOperationHours.Delete();
            CStateInitGettingSystemErrors.Delete();
            CStateInitGettingSystemWarnings.Delete();
            CStateInitGettingLevelSensitivity.Delete();
            CStateInitGettingBatteryState.Delete();
            CStateInitSettingLaserMode.Delete();
            CStateInitSettingImageMode.Delete();
            CStateInitSettingImageBrightness.Delete();
            CStateInitSettingImageZoom.Delete();
            CStateInitUnlockingCompensator.Delete();
            CStateInitMeasuringAngle.Delete();
            CStateInitialized.Delete();
            CStateReady.Delete();
            CStateProcessingPin.Delete();
            CStateProcessingPuk.Delete();
            CStateProcessingPinStatus.Delete();
            CStateSettingLevelMode.Delete();
            CStateCalibratingLevelSensor.Delete();
            CStateOffLevel.Delete();
            CStatePinging.Delete();
            CStateSettingImageMode.Delete();
            CStateSettingLaserMode.Delete();
            CStateGettingLevelStatus.Delete();
            CStateMeasuringIncline.Delete();
            CStateMeasuringAngle.Delete();
            CStateMeasuringPolar.Delete();
            CStateMeasuringPolarSpeed.Delete();
            CStateTerminatingProcessing.Delete();
            CStateSettingPositionVelocity.Delete();
            CStateSettingPositionDirection.Delete();
            CStatePCSettingDirection.Delete();
            CStatePCSettingVelocity.Delete();
            CStatePCMoving.Delete();
            CStatePCStopping.Delete();
            CStatePCAccelerating.Delete();
            CStateMoving.Delete();
            CStateStopping.Delete();
            CStatePAAccelerating.Delete();
            CStatePRAccelerating.Delete();
            CStateGettingFace.Delete();
            CStateGettingMotorStatus.Delete();
            CStateGettingTemperatures.Delete();
            CStateGettingBatteryState.Delete();
            CStateSettingImageZoom.Delete();
            CStateSettingImageBrightness.Delete();
            CStateGettingImageSnap.Delete();

            CStatePrePoweringOff.Delete();
            CStatePoweringOff.Delete();

            CStateGettingValue.Delete();
            CStateSettingValue<int>.Delete();
            CStateSettingValue<double>.Delete();
            CStateSettingValue<string>.Delete();

            _StepSyncObj.SignalCompletion();
            _StepSyncObj.Synchronize();
        }
        #endregion

        /// <summary>
        /// Logs the new state and publishes its external SensorState on the interface's sensor
        /// data. The casts require the context to be a CSensorImplementation whose GetInterface
        /// returns a SensorInterface, and every state to derive from CStateSensor; otherwise they
        /// throw InvalidCastException.
        /// </summary>
        protected override void OnStateChange(State p_State, object[] p_Parameters)
        {
            CSensorImplementation context = (CSensorImplementation)_Context;
            SensorInterface sensorApi = (SensorInterface)context.GetInterface();

            context.Logger.Debug("StateChange: " + p_State.ToString());

            CStateSensor sensorState = (CStateSensor)p_State;
            sensorApi.AccessibleSensorData.State = sensorState.GetExternalState();
        }

        /// <summary>
        /// After the base cleanup, hands the cleanup exception to each of the five waiters. Passing
        /// the fields by ref lets the helper also replace or reset the field itself.
        /// </summary>
        public override void Cleanup(ExceptionCleanup p_Exception)
        {
            base.Cleanup(p_Exception);

            AttachException(ref _LevelChangedSyncObj, p_Exception);
            AttachException(ref _CalibrationSyncObj, p_Exception);
            AttachException(ref _StopBSyncObj, p_Exception);
            AttachException(ref _StopHSyncObj, p_Exception);
            AttachException(ref _StopVSyncObj, p_Exception);
        }

        /// <summary>
        /// Reuses one array across events: whatever it still holds from the previous round is
        /// signalled and synchronized first, then the array is emptied and refilled. Example: an
        /// array still holding waiter A releases A and is left holding only the current level
        /// waiter B, or nothing if none is set.
        /// </summary>
        internal void GetLevelChangedSyncObjToSignal(ref SyncObjArray p_SyncObjArray)
        {
            p_SyncObjArray.SignalCompletion();
            p_SyncObjArray.Synchronize();
            p_SyncObjArray.Clear();
            AddLevelChangedSyncObjToSignal(ref p_SyncObjArray); 
        }

        /// <summary>
        /// Same signal-then-refill pattern for the calibration waiter.
        /// AddCalibrationSyncObjToSignal is private, so outside the class this is the only way to
        /// collect that waiter.
        /// </summary>
        internal void GetCalibrationFinishedSyncObjToSignal(ref SyncObjArray p_SyncObjArray)
        {
            p_SyncObjArray.SignalCompletion();
            p_SyncObjArray.Synchronize();
            p_SyncObjArray.Clear();
            AddCalibrationSyncObjToSignal(ref p_SyncObjArray);
        }

        /// <summary>
        /// The null test and the Add run under the same lock the setter takes, so the field cannot
        /// be swapped between them. When no waiter is set, nothing is added.
        /// </summary>
        internal void AddLevelChangedSyncObjToSignal(ref SyncObjArray p_SyncObjArray)
        {
            lock (this)
            {
                if (null != _LevelChangedSyncObj) p_SyncObjArray.Add(_LevelChangedSyncObj);
            }
        }

        private void AddCalibrationSyncObjToSignal(ref SyncObjArray p_SyncObjArray)
        {
            lock (this)
            {
                if (null != _CalibrationSyncObj) p_SyncObjArray.Add(_CalibrationSyncObj);
            }
        }

        /// <summary>
        /// Same signal-then-refill pattern, this time for the stop waiters of the given axis.
        /// </summary>
        internal void GetStopSyncObjsToSignal(PositioningAxis p_Axis, ref SyncObjArray p_SyncObjArray)
        {
            p_SyncObjArray.SignalCompletion();
            p_SyncObjArray.Synchronize();
            p_SyncObjArray.Clear();
            AddStopSyncObjsToSignal(p_Axis, ref p_SyncObjArray);
        }

        /// <summary>
        /// The client sync object is added only once both axes count as stopped. A Both stop always
        /// qualifies, while a single-axis stop needs the other axis already in AxisState.Stopped.
        /// Example: a Horizontal stop with Vertical still moving adds only an axis waiter; with
        /// Vertical stopped, it also adds the client one.
        /// </summary>
        internal void AddStopSyncObjsToSignal(PositioningAxis p_Axis, ref SyncObjArray p_SyncObjArray)
        {
            CSensorImplementation sensorImpl = (CSensorImplementation)_Context;
            lock (this)
            {
                bool bothAxesStopped = (p_Axis == PositioningAxis.Both)
                    || (p_Axis == PositioningAxis.Vertical && sensorImpl.IsAxisInState(PositioningAxis.Horizontal, AxisState.Stopped))
                    || (p_Axis == PositioningAxis.Horizontal && sensorImpl.IsAxisInState(PositioningAxis.Vertical, AxisState.Stopped));
                if (bothAxesStopped) AddClientSyncObjToSignal(ref p_SyncObjArray);

                switch (p_Axis)
                {
                    // An axis-specific waiter takes precedence, and the Both waiter is added for a
                    // single-axis stop only when the axis waiter is unset. A Both stop never adds
                    // the H or V waiter.
                    case PositioningAxis.Horizontal:
                        if (null != _StopHSyncObj)      p_SyncObjArray.Add(_StopHSyncObj);
                        else if (null != _StopBSyncObj) p_SyncObjArray.Add(_StopBSyncObj);
                        break;
                    case PositioningAxis.Vertical:
                        if (null != _StopVSyncObj)      p_SyncObjArray.Add(_StopVSyncObj);
                        else if (null != _StopBSyncObj) p_SyncObjArray.Add(_StopBSyncObj);
                        break;
                    case PositioningAxis.Both:
                        if (null != _StopBSyncObj)      p_SyncObjArray.Add(_StopBSyncObj);
                        break;
                }
            }
        }

        /// <summary>
        /// Drops each stop waiter that was just signalled, comparing by reference; a waiter set
        /// after the array was filled is kept. These Clear methods take the lock the setters take.
        /// </summary>
        internal void ClearStopSyncObjs(SyncObjArray p_SyncObjArray)
        {
            lock (this)
            {
                foreach (SyncObject syncObj in p_SyncObjArray)
                {
                    // Each signalled object clears at most one field, tested in B, H, V order. If
                    // one object sits in two fields, only the first of them in that order is
                    // cleared.
                    if (syncObj == _StopBSyncObj)       _StopBSyncObj = null;
                    else if (syncObj == _StopHSyncObj)  _StopHSyncObj = null;
                    else if (syncObj == _StopVSyncObj)  _StopVSyncObj = null;
                }
            }
        }

        /// <summary>
        /// Nulls the level waiter only when the array holds that exact object. An array filled
        /// before the setter swapped in a new waiter therefore leaves the new waiter in place.
        /// </summary>
        internal void ClearLevelChangedSyncObj(SyncObjArray p_SyncObjArray)
        {
            lock (this)
            {
                foreach (SyncObject syncObj in p_SyncObjArray)
                {
                    if (syncObj == _LevelChangedSyncObj) _LevelChangedSyncObj = null;
                }
            }
        }

        /// <summary>
        /// Same by-reference removal for the calibration waiter.
        /// </summary>
        internal void ClearCalibrationSyncObj(SyncObjArray p_SyncObjArray)
        {
            lock (this)
            {
                foreach (SyncObject syncObj in p_SyncObjArray)
                {
                    if (syncObj == _CalibrationSyncObj) _CalibrationSyncObj = null;
                }
            }
        }
    }
}
