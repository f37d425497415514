using System;
using System.Reflection;

namespace Alrinor.Disto.Api.SystemInterface
{
    using AsyncSubsystem;
    using CommandInterface;
    using Configuration;
    using HardwareInterface;

    /// <summary>
    /// Implementation of the distometer sensor system.
    /// </summary>
    /// <remarks>
    /// Provides the interface to the remote distometer access functions.
    /// An object of this class can be instantiated through the class SensorInterfaceFactory.
    /// </remarks>
    /// <seealso>Alrinor.Disto.Api.SystemInterface.SensorInterfaceFactory</seealso>
    public class SensorInterface : Subsystem, ISensorEvents
    {
        /// <summary>
        /// Instantiates a new instance of the SensorInterface class.
        /// </summary>
        /// <remarks>
        /// Purpose of this constructor is to allow the instantiation of a mockup
        /// SensorInterface object by the test system.
        /// </remarks>
        public SensorInterface() : this("Alrinor.Disto.Api", String.Empty)
        {
        }

        /// <inheritdoc />
        public override void InitInstance()
        {
            // The implementation must exist before base.InitInstance runs, because every command
            // and the model checks cast _Implementation to CSensorImplementation. A command sent
            // before InitInstance has no implementation to run on.
            _Implementation = new CSensorImplementation(this);
            _liveImage = new LiveImage();
            base.InitInstance();
        }

        /// <inheritdoc />
        public override void ExitInstance()
        {
            // The base subsystem is shut down first, so no queued command is still running when
            // the live image is disposed and cleared. After ExitInstance, LiveImage returns null.
            base.ExitInstance();
            _liveImage.Dispose();
            _liveImage = null;
        }

        /// <summary>
        /// This guard is used by the PIN, PUK, face and motor-positioning commands. It reads the
        /// device type held by the implementation, so the result depends on what that type is when
        /// the call is made.
        /// </summary>
        private void ThrowExceptionWhenDistoLd5Plus()
        {
            var impl = (CSensorImplementation)_Implementation;
            if (impl.DeviceType == EDeviceType.DistoLd5Plus)
            {
                // The exception is thrown on the calling thread before anything is queued, so no
                // request reaches the device.
                throw new ExceptionUnsupportedCommand();
            }
        }

        /// <summary>
        /// This is the reverse guard, for commands that only the LD5Plus supports. Any other device
        /// type, including one not yet determined, is rejected.
        /// </summary>
        private void ThrowExceptionWhenNotDistoLd5Plus()
        {
            var impl = (CSensorImplementation)_Implementation;
            if (impl.DeviceType != EDeviceType.DistoLd5Plus)
            {
                throw new ExceptionUnsupportedCommand();
            }
        }

        /// <summary>
        /// Connects to the DISTO device.
        /// </summary>
        /// <remarks>
        /// Establish a TCP socket connection to the DISTO.
        /// </remarks>
        /// <param name="sensorIp">IP address of the DISTO.</param>
        /// <returns>response code</returns>
        public SyncObject<Response> Connect(string sensorIp)
        {
            return ExecuteSensorCommand(new CommandConnect(_Implementation, sensorIp));
        }

        /// <summary>
        /// Disconnects the DISTO.
        /// </summary>
        /// <remarks>
        /// Terminates the server application, close socket and releases memory.
        /// </remarks>
        /// <returns>response code</returns>
        public SyncObject<Response> Disconnect()
        {
            return ExecuteSensorCommand(new CommandDisconnect(_Implementation));
        }

        /// <summary>
        /// Sends a request to DISTO, that expects a response from DISTO.
        /// </summary>
        /// <returns>response code</returns>
        public SyncObject<Response> Ping()
        {
            return ExecuteSensorCommand(new CommandPing(_Implementation));
        }

        /// <summary>
        /// Enters a PIN.
        /// </summary>
        /// <remarks>
        /// Sends a request to DISTO to compare the PIN with the one stored in the device.
        /// Only supported by DISTO D510 and DISTO A6.
        /// Throws ExceptionUnsupportedCommand when called with DISTO LD5Plus.
        /// </remarks>
        /// <param name="pin">The PIN to send.</param>
        /// <returns>response code</returns>
        public SyncObject<Response> EnterPin(int pin)
        {
            ThrowExceptionWhenDistoLd5Plus();
            return ExecuteSensorCommand(new CommandPin(_Implementation, EPinAction.Check, pin));
        }

        /// <summary>
        /// Sets a new PIN.
        /// </summary>
        /// <remarks>
        /// Sends a request to DISTO to set a new PIN. An initial PIN must be known.
        /// Only supported by DISTO D510 and DISTO A6.
        /// Throws ExceptionUnsupportedCommand when called with DISTO LD5Plus.
        /// </remarks>
        /// <param name="pin">The new PIN to set.</param>
        /// <returns>response code</returns>
        public SyncObject<Response> SetPin(int pin)
        {
            ThrowExceptionWhenDistoLd5Plus();
            return ExecuteSensorCommand(new CommandPin(_Implementation, EPinAction.Set, pin));
        }

        /// <summary>
        /// Enters a PUK.
        /// </summary>
        /// <remarks>
        /// Sends a request to DISTO to compare the PUK with the one stored in the device.
        /// Only supported by DISTO D510 and DISTO A6.
        /// Throws ExceptionUnsupportedCommand when called with DISTO LD5Plus.
        /// </remarks>
        /// <param name="puk">The PUK to send.</param>
        /// <returns>response code</returns>
        public SyncObject<Response> EnterPuk(int puk)
        {
            ThrowExceptionWhenDistoLd5Plus();
            return ExecuteSensorCommand(new CommandPuk(_Implementation, EPukAction.Check, puk));
        }

        /// <summary>
        /// Requests DISTO's actual face.
        /// </summary>
        /// <remarks>
        /// Sends a request to DISTO to get the DISTOs current position.
        /// Only supported by DISTO D510 and DISTO A6.
        /// Throws ExceptionUnsupportedCommand when called with DISTO LD5Plus.
        /// </remarks>
        /// <returns>
        ///     <value>response contains value of face variable</value>
        /// </returns>
        public SyncObject<Response> GetFace()
        {
            ThrowExceptionWhenDistoLd5Plus();
            return ExecuteSensorCommand(new CommandGetFace(_Implementation));
        }

        /// <summary>
        /// Requests the WLAN channel.
        /// </summary>
        /// <remarks>
        /// Sends a request to DISTO to get the basic WLAN channel.
        /// </remarks>
        /// <returns>
        ///     <value>response contains current WLAN channel</value>
        /// </returns>
        public SyncObject<Response> GetWlanChannel()
        {
            return GetValue(EDataIdentifier.WlanChn);
        }

        /// <summary>
        /// Sets the WLAN channel.
        /// </summary>
        /// <remarks>
        /// Sends a request to DISTO to set the WLAN channel.
        /// </remarks>
        /// <param name="channel">WLAN channel</param>
        /// <param name="appendChannelToEssid">true if WLAN channel should be appended to SSID, false otherwise</param>
        /// <returns>response code</returns>
        public SyncObject<Response> SetWlanChannel(int channel, bool appendChannelToEssid)
        {
            // The two data identifiers choose whether the device appends the channel to the SSID.
            // The channel value is sent unchanged, with no range check here.
            return SetValue(appendChannelToEssid ? EDataIdentifier.WlanChn : EDataIdentifier.WlanChannel, channel);
        }

        /// <summary>
        /// Requests the WLAN frequency.
        /// </summary>
        /// <returns>
        ///     <value>response contains current WLAN frequency.</value>
        /// </returns>
        public SyncObject<Response> GetWlanFreq()
        {
            return GetValue(EDataIdentifier.WlanFreq);
        }

        /// <summary>
        /// Requests the WLAN SSID.
        /// </summary>
        /// <remarks>
        /// Sends a request to DISTO to get the WLAN SSID.
        /// </remarks>
        /// <returns>
        ///     <value>response contains current WLAN SSID.</value>
        /// </returns>
        public SyncObject<Response> GetWlanEssid()
        {
            return GetValue(EDataIdentifier.WlanEssid);
        }

        /// <summary>
        /// Requests the serial number.
        /// </summary>
        /// <returns>
        ///     <value>response contains the serial number of DISTO.</value>
        /// </returns>
        public SyncObject<Response> GetSerialNumber()
        {
            return GetValue(EDataIdentifier.SN);
        }

        /// <summary>
        /// Requests the software version.
        /// </summary>
        /// <remarks>
        /// Sends a request to DISTO to get the software version.
        /// </remarks>
        /// <returns>
        ///     <value>response contains the software version.</value>
        /// </returns>
        public SyncObject<Response> GetSoftwareVersion()
        {
            return GetValue(EDataIdentifier.SwVers);
        }

        /// <summary>
        /// Indicates if a system error occurred.
        /// </summary>
        /// <remarks>
        /// Sends a request to DISTO to get the information, if a system error occurred.
        /// </remarks>
        /// <returns>
        ///     <value>response contains "0" if no system error occurred, "1" otherwise.</value>
        /// </returns>
        public SyncObject<Response> GetLedSyserror()
        {
            return GetValue(EDataIdentifier.LedSe);
        }

        /// <summary>
        /// Indicates if a warning occurred.
        /// </summary>
        /// <remarks>
        /// Sends a request to DISTO to get the information, if a warning occurred.
        /// </remarks>
        /// <returns>
        ///     <value>response contains "0" if no warning occurred, "1" otherwise.</value>
        /// </returns>
        public SyncObject<Response> GetLedWarning()
        {
            return GetValue(EDataIdentifier.LedW);
        }

        /// <summary>
        /// Requests the tilt sensitivity.
        /// </summary>
        /// <remarks>
        /// Sends a request to DISTO to retrieve the tilt sensitivity.
        /// </remarks>
        /// <returns>
        ///     <value>response contains "0" for default, "1" for low, "2" for high.</value>
        /// </returns>
        public SyncObject<Response> GetTiltSensitivity()
        {
            return GetValue(EDataIdentifier.TiltSensitivityMode);
        }

        /// <summary>
        /// Sets the tilt sensitivity.
        /// </summary>
        /// <remarks>
        /// Sends a request to DISTO to set the tilt sensitivity.
        /// </remarks>
        /// <param name="mode">0 for default, 1 for low, 2 for high.</param>
        /// <returns>response code</returns>
        public SyncObject<Response> SetTiltSensitivity(TiltSensorMode mode)
        {
            // The mode is sent as its integer value, so the numbers of TiltSensorMode must match
            // the 0, 1 and 2 codes the device expects.
            return SetValue(EDataIdentifier.TiltSensitivityMode, (int)mode);
        }

        /// <summary>
        /// Generates and transmits a snapshot.
        /// </summary>
        /// <remarks>
        /// Sends a request to DISTO to get the Laserdot.
        /// </remarks>
        /// <param name="resolution">image resolution</param>
        /// <returns>response code (indicating if image acquisition was started)</returns>
        public SyncObject<Response> Snapshot(ImageResolution resolution)
        {
            return ExecuteSensorCommand(new CommandImageSnap(_Implementation, resolution));
        }

        /// <summary>
        /// Requests an angle measurement.
        /// </summary>
        /// <returns>response code</returns>
        public SyncObject<Response> MeasureAngle()
        {
            return ExecuteSensorCommand(new CommandMeasureAngle(_Implementation));
        }

        /// <summary>
        /// Requests an polar measurement.
        /// </summary>
        /// <returns>response code</returns>
        public SyncObject<Response> MeasurePolar()
        {
            return ExecuteSensorCommand(new CommandMeasurePolar(_Implementation));
        }

        /// <summary>
        /// Requests an polar measurement with speed.
        /// </summary>
        /// <returns>response code</returns>
        /// <remarks>
        /// The result is send back through an event.
        /// </remarks>
        public SyncObject<Response> MeasurePolarSpeed()
        {
            // Polar measurement with speed is the one command restricted to the LD5Plus. The plain
            // MeasurePolar has no device check.
            ThrowExceptionWhenNotDistoLd5Plus();
            return ExecuteSensorCommand(new CommandMeasurePolarSpeed(_Implementation));
        }

        /// <summary>
        /// Requests to set a new measurement mode.
        /// </summary>
        /// <remarks>
        /// Sends a request to DISTO to set a new measurement mode. New modes of existing measurements
        /// will get the same result. If a new measurement starts before DISTO indicates that the
        /// previous one is completed, the previous will interrupted.
        /// </remarks>
        /// <param name="levelMode">The measure mode.</param>
        /// <returns>response code</returns>
        public SyncObject<Response> SetLevelMode(LevelMode levelMode)
        {
            // Calibrate is a member of LevelMode but is refused on the public path. The
            // ArgumentException is thrown before anything is queued.
            if (levelMode == LevelMode.Calibrate)
            {
                throw new ArgumentException("LevelMode.Calibrate is for internal use only.");
            }
            return ExecuteSensorCommand(new CommandSetLevelMode(_Implementation, levelMode));
        }

        /// <summary>
        /// Requests to set a new laser mode.
        /// </summary>
        /// <remarks>
        /// Sends a request to DISTO to set a new laser mode.
        /// </remarks>
        /// <param name="laserMode">The laser mode.</param>
        /// <returns>response code</returns>
        public SyncObject<Response> SetLaserMode(LaserMode laserMode)
        {
            return ExecuteSensorCommand(new CommandSetLaserMode(_Implementation, laserMode));
        }

        /// <summary>
        /// Enables the live imaging function.
        /// </summary>
        /// <remarks>
        /// Sends a request to DISTO to enable the transmission of live images.
        /// </remarks>
        /// <returns>response code</returns>
        public SyncObject<Response> EnableLiveImage()
        {
            var impl = (CSensorImplementation)_Implementation;
            // The image period is refreshed from the system settings on both enable and disable,
            // so a changed interval setting takes effect at the next mode switch. It is set on the
            // implementation before the command is queued.
            impl.ImagePeriod = SystemSettings.GetImageInterval;
            return ExecuteSensorCommand(new CommandSetImageMode(_Implementation, ImageMode.LiveImageEnabled));
        }

        /// <summary>
        /// Disables the live imaging function.
        /// </summary>
        /// <returns>response code</returns>
        /// <remarks>
        /// Sends a request to DISTO to disable the transmission of live images.
        /// </remarks>
        public SyncObject<Response> DisableLiveImage()
        {
            var impl = (CSensorImplementation)_Implementation;
            // This sets the same period as in EnableLiveImage, so both paths leave the
            // implementation with the current configured interval.
            impl.ImagePeriod = SystemSettings.GetImageInterval;
            return ExecuteSensorCommand(new CommandSetImageMode(_Implementation, ImageMode.LiveImageDisabled));
        }

        /// <summary>
        /// Sets the positioning velocity.
        /// </summary>
        /// <param name="axis">Horizontal or Vertical axis.</param>
        /// <param name="velocity">Velocity in % of max. velocity, range from -100 to 100.</param>
        /// <remarks>
        /// The velocity is only valid in duration of just one command.
        /// </remarks>
        /// <returns>response code</returns>
        public SyncObject<Response> SetPositioningVelocity(PositioningAxis axis, int velocity)
        {
            ThrowExceptionWhenDistoLd5Plus();
            // Velocity is passed through without checking the documented range of -100 to 100.
            // Checking the range, if any is done, is left to the command or the device.
            return ExecuteSensorCommand(new CommandSetPositionVelocity(_Implementation, axis, velocity));
        }

        /// <summary>
        /// Sets the positioning direction.
        /// </summary>
        /// <param name="axis">Horizontal or Vertical axis.</param>
        /// <param name="direction">Turning left or right for Hz axis, upwards or downwards for V axis.</param>
        /// <remarks>
        /// The direction is only valid in duration of just one command.
        /// </remarks>
        /// <returns>response code</returns>
        public SyncObject<Response> SetPositioningDirection(PositioningAxis axis, PositioningDirection direction)
        {
            ThrowExceptionWhenDistoLd5Plus();
            return ExecuteSensorCommand(new CommandSetPositionDirection(_Implementation, axis, direction));
        }

        /// <summary>
        /// Positions in relation to the zero-position without setting direction and velocity.
        /// </summary>
        /// <param name="axis">Horizontal or Vertical axis.</param>
        /// <param name="velocity">Velocity in % of max. velocity, range from -100 to 100.</param>
        /// <param name="direction">Turning left or right for Hz axis, upwards or downwards for V axis.</param>
        /// <returns>response code</returns>
        public SyncObject<Response> PositionAccelerate(PositioningAxis axis, int velocity,
                                                                          PositioningDirection direction)
        {
            ThrowExceptionWhenDistoLd5Plus();
            return ExecuteSensorCommand(new CommandPositionAccelerate(_Implementation, axis, velocity, direction));
        }

        /// <summary>
        /// Positions in relation to the zero-position using SetPositioning... functions.
        /// </summary>
        /// <param name="axis">Horizontal or Vertical axis.</param>
        /// <remarks>
        /// Positioning is done with the speed values set by SetPositioningVelocity
        /// and the direction values set by SetPositioningDirection.
        /// </remarks>
        /// <returns>response code</returns>
        public SyncObject<Response> StartPositioning(PositioningAxis axis)
        {
            ThrowExceptionWhenDistoLd5Plus();
            return ExecuteSensorCommand(new CommandPositionGo(_Implementation, axis));
        }

        /// <summary>
        /// Aborts the positioning.
        /// </summary>
        /// <param name="axis">Horizontal or Vertical axis.</param>
        /// <returns>response code</returns>
        public SyncObject<Response> StopPositioning(PositioningAxis axis)
        {
            ThrowExceptionWhenDistoLd5Plus();
            return ExecuteSensorCommand(new CommandPositionStop(_Implementation, axis));
        }

        /// <summary>
        /// Get motor status.
        /// </summary>
        /// <param name="axis">Horizontal or Vertical motor.</param>
        /// <remarks>
        /// Result must be 1 otherwise motor has stopped more than the specified tolerance.
        /// </remarks>
        /// <returns>response code</returns>
        public SyncObject<Response> GetMotorStatus(PositioningAxis axis)
        {
            ThrowExceptionWhenDistoLd5Plus();
            return ExecuteSensorCommand(new CommandGetMotorStatus(_Implementation, axis));
        }

        /// <summary>
        /// Positions absolute to given angle.
        /// </summary>
        /// <param name="axis">Horizontal or Vertical axis.</param>
        /// <param name="angle">Absolute angle.</param>
        /// <returns>response code</returns>
        /// <remarks>
        /// Angle is in 400gon: from 0 to 399.9999998.
        /// </remarks>
        public SyncObject<Response> PositionAbsolute(PositioningAxis axis, Double angle)
        {
            ThrowExceptionWhenDistoLd5Plus();
            // The corrected and NotCorrected (Ni) variants differ only in the PositioningAngle
            // flag passed to the command. The angle value is forwarded unchanged, with no check
            // against the 0 to 400 gon range.
            return ExecuteSensorCommand(new CommandPositionAbsolute(_Implementation, axis, angle, PositioningAngle.Corrected));
        }

        /// <summary>
        /// Positions absolute to given angle.
        /// </summary>
        /// <param name="axis">Horizontal or Vertical axis.</param>
        /// <param name="angleNi">Absolute angle.</param>
        /// <returns>response code</returns>
        /// <remarks>
        /// Angle is in 400gon: from 0 to 399.9999998.
        /// </remarks>
        public SyncObject<Response> PositionAbsoluteNi(PositioningAxis axis, Double angleNi)
        {
            ThrowExceptionWhenDistoLd5Plus();
            return ExecuteSensorCommand(new CommandPositionAbsolute(_Implementation, axis, angleNi, PositioningAngle.NotCorrected));
        }

        /// <summary>
        /// Positions absolute to given angles.
        /// </summary>
        /// <param name="horizontal">Horizontal angle.</param>
        /// <param name="vertical">Vertical angle.</param>
        /// <returns>response code</returns>
        /// <remarks>
        /// Angle is in 400gon: from 0 to 399.9999998.
        /// </remarks>
        public SyncObject<Response> PositionAbsolute(Double horizontal, Double vertical)
        {
            ThrowExceptionWhenDistoLd5Plus();
            return ExecuteSensorCommand(new CommandPositionAbsoluteHzV(_Implementation, horizontal, vertical, PositioningAngle.Corrected));
        }

        /// <summary>
        /// Positions absolute to given angles.
        /// </summary>
        /// <param name="horizontalNi">Horizontal angle</param>
        /// <param name="verticalNi">Vertical angle</param>
        /// <returns>response code</returns>
        /// <remarks>
        /// Angle is in 400gon: from 0 to 399.9999998.
        /// </remarks>
        public SyncObject<Response> PositionAbsoluteNi(Double horizontalNi, Double verticalNi)
        {
            ThrowExceptionWhenDistoLd5Plus();
            return ExecuteSensorCommand(new CommandPositionAbsoluteHzV(_Implementation, horizontalNi, verticalNi, PositioningAngle.NotCorrected));
        }

        /// <summary>
        /// Positions relative to given angle.
        /// </summary>
        /// <param name="axis">Horizontal or Vertical axis.</param>
        /// <param name="angle">Relative angle.</param>
        /// <returns>response code</returns>
        /// <remarks>
        /// Angle is in 400gon: from -400 to 400.
        /// </remarks>
        public SyncObject<Response> PositionRelative(PositioningAxis axis, Double angle)
        {
            ThrowExceptionWhenDistoLd5Plus();
            return ExecuteSensorCommand(new CommandPositionRelative(_Implementation, axis, angle, PositioningAngle.Corrected));
        }

        /// <summary>
        /// Positions relative to given angle.
        /// </summary>
        /// <param name="axis">Horizontal or Vertical axis.</param>
        /// <param name="angleNi">Relative angle.</param>
        /// <returns>response code</returns>
        /// <remarks>
        /// Angle is in 400gon: from -400 to 400.
        /// </remarks>
        public SyncObject<Response> PositionRelativeNi(PositioningAxis axis, Double angleNi)
        {
            ThrowExceptionWhenDistoLd5Plus();
            return ExecuteSensorCommand(new CommandPositionRelative(_Implementation, axis, angleNi, PositioningAngle.NotCorrected));
        }

        /// <summary>
        /// Positions relative to given angles.
        /// </summary>
        /// <param name="horizontal">Horizontal angle.</param>
        /// <param name="vertical">Vertical angle.</param>
        /// <returns>response code</returns>
        /// <remarks>
        /// Angle is in 400gon: from -400 to 400.
        /// </remarks>
        public SyncObject<Response> PositionRelative(Double horizontal, Double vertical)
        {
            // The relative HzV overloads do reject the LD5Plus, unlike the absolute HzV pair
            // above.
            ThrowExceptionWhenDistoLd5Plus();
            return ExecuteSensorCommand(new CommandPositionRelativeHzV(_Implementation, horizontal, vertical, PositioningAngle.Corrected));
        }

        /// <summary>
        /// Positions relative to given angles.
        /// </summary>
        /// <param name="horizontalNi">Horizontal angle</param>
        /// <param name="verticalNi">Vertical angle</param>
        /// <returns>response code</returns>
        /// <remarks>
        /// Angle is in 400gon: from -400 to 400.
        /// </remarks>
        public SyncObject<Response> PositionRelativeNi(Double horizontalNi, Double verticalNi)
        {
            ThrowExceptionWhenDistoLd5Plus();
            return ExecuteSensorCommand(new CommandPositionRelativeHzV(_Implementation, horizontalNi, verticalNi, PositioningAngle.NotCorrected));
        }

        /// <summary>
        /// The image will be enlarged by the specified zoom factor.
        /// </summary>
        /// <param name="zoomFactor">Zoom factor between 1 and 5.</param>
        /// <returns>response code</returns>
        public SyncObject<Response> SetImageZoom(ImageZoom zoomFactor)
        {
            return ExecuteSensorCommand(new CommandSetImageZoom(_Implementation, zoomFactor));
        }

        /// <summary>
        /// Sets the brightness of the laser dot.
        /// </summary>
        /// <param name="p_ImageBrightness">The brightness, values between 5 and 255.</param>
        /// <returns>response code</returns>
        public SyncObject<Response> SetImageBrightness(ImageBrightness p_ImageBrightness)
        {
            return ExecuteSensorCommand(new CommandSetImageBrightness(_Implementation, p_ImageBrightness));
        }

        internal void SetResponse(string p_Response)
        {
            var impl = (CSensorImplementation)_Implementation;
            // This passes a raw response string straight to the command interpreter without going
            // through the device connection. It is internal, for use inside the assembly.
            impl.CommandInterpreter.SetResponse(p_Response);
        }

        /// <summary>
        /// Requests an incline measurement.
        /// </summary>
        /// <returns>response code</returns>
        public SyncObject<Response> MeasureIncline()
        {
            return ExecuteSensorCommand(new CommandMeasureIncline(_Implementation));
        }

        /// <summary>
        /// Powers off the DISTO.
        /// </summary>
        /// <returns>response code</returns>
        public SyncObject<Response> PowerOff()
        {
            return ExecuteSensorCommand(new CommandPowerOff(_Implementation));
        }

        /// <summary>
        /// Gets the tilt and laser temperatures.
        /// </summary>
        /// <remarks>
        /// Sends a request to DISTO to get the data.
        /// </remarks>
        /// <returns>response code</returns>
        public SyncObject<Response> GetTemperatures()
        {
            return ExecuteSensorCommand(new CommandGetTemperatures(_Implementation));
        }

        /// <summary>
        /// Gets the batery State.
        /// </summary>
        /// <remarks>
        /// Sends a request to DISTO to get the data.
        /// </remarks>
        /// <returns>response code</returns>
        public SyncObject<Response> GetBatteryState()
        {
            return ExecuteSensorCommand(new CommandGetBatteryState(_Implementation));
        }

        /// <summary>
        /// The sensor data object is created once in the constructor and is never replaced, so
        /// references that callers get from SensorData stay valid across Init and ExitInstance
        /// cycles.
        /// </summary>
        private SensorInterface(string p_SubsystemID, string p_InstanceInfo) : base(p_SubsystemID, p_InstanceInfo)
        {
            _sensorData = new SensorData();
        }

        internal SensorData AccessibleSensorData { get { return _sensorData; } }


        internal SyncObject<Response> SetValue<T>(EDataIdentifier p_Id, T p_Value)
        {
            return ExecuteSensorCommand(new CommandSetValue<T>(_Implementation, p_Id, p_Value));
        }

        internal SyncObject<Response> GetValue(EDataIdentifier p_Id)
        {
            return ExecuteSensorCommand(new CommandGetValue(_Implementation, p_Id));
        }

        internal SyncObject<Response> GetPinStatus()
        {
            ThrowExceptionWhenDistoLd5Plus();
            // The status and get actions carry no PIN, so -1 is passed as a placeholder value.
            return ExecuteSensorCommand(new CommandPin(_Implementation, EPinAction.Status, -1));
        }
        internal SyncObject<Response> GetPin()
        {
            ThrowExceptionWhenDistoLd5Plus();
            return ExecuteSensorCommand(new CommandPin(_Implementation, EPinAction.Get, -1));
        }

        private readonly SensorData _sensorData;
        private LiveImage _liveImage;

        public ISensorData SensorData
        {
            get { return _sensorData; }
        }

        public ILiveImage LiveImage
        {
            get { return _liveImage; }
        }

        public Version ApiVersion
        {
            get
            {
                // This reports the version of the assembly that contains this class, not the
                // software version of the device. Use GetSoftwareVersion for the device's version.
                var execAssemblyName = Assembly.GetExecutingAssembly().GetName();
                return execAssemblyName.Version;
            }
        }
        #region Battery
        public event EventReceivedHandler BatteryStateChanged;

        internal void NotifyBatteryStateChanged(ISensorEvent p_Event)
        {
            // Each Notify method checks the event for null before raising it, so a notification
            // with no subscribers does nothing. Handlers run on the thread that calls Notify, and
            // an exception thrown by a handler passes back to that caller.
            if (BatteryStateChanged != null)
            {
                BatteryStateChanged(this, p_Event);
            }
        }
        #endregion

        #region RemoteControl
        public event EventReceivedHandler RemoteControlKeyPressed;

        internal void NotifyRemoteControlKeyPressed(ISensorEvent p_Event)
        {
            if (RemoteControlKeyPressed != null)
            {
                RemoteControlKeyPressed(this, p_Event);
            }
        }
        #endregion

        #region Measurement and MeasurePolar Event
        public event EventReceivedHandler MeasurePolarEvent;

        internal void NotifyMeasurePolarEvent(ISensorEvent p_Event)
        {
            if (MeasurePolarEvent != null)
            {
                MeasurePolarEvent(this, p_Event);
            }
        }
        #endregion

        #region InclinationPlaneChanged
        public event EventReceivedHandler InclinationPlaneChanged;

        internal void NotifyInclinationPlaneChanged(ISensorEvent p_Event)
        {
            if (InclinationPlaneChanged != null)
            {
                InclinationPlaneChanged(this, p_Event);
            }
        }
        #endregion

        public event EventReceivedHandler SystemMessageReceived;
        internal void NotifySystemMessageReceived(ISensorEvent p_Event)
        {
            if (SystemMessageReceived != null)
            {
                SystemMessageReceived(this, p_Event);
            }
        }

        /// <summary>
        /// Every device request goes through here. The sync object is taken from the command before
        /// the command is queued, so the caller always holds it even if the queue runs the command
        /// at once. Results arrive later through that object, so every public command method
        /// returns right away without waiting for the device.
        /// </summary>
        private SyncObject<Response> ExecuteSensorCommand(CCommandSensor command)
        {
            SyncObject<Response> syncObjectForCallee = command.GetResultSyncObject();
            // Commands share the normal queue of the subsystem and run in the order they are
            // added. A caller that needs one result before sending the next command must wait on
            // the returned sync object.
            _Implementation.AddCommand(command, EAsyncCallQueue.QueueNormal);
            return syncObjectForCallee;
        }


    }
}
