using Alrinor.Disto.Api.GeoMath;


namespace Alrinor.Disto.Api.HardwareInterface
{
    #region delegates
    /// <summary>
    /// Indicates a sensor event
    /// </summary>
    public delegate bool EventReceivedHandler(SystemInterface.SensorInterface p_Sensor, ISensorEvent p_Event);

    /// <summary>
    /// Indicates new live image data
    /// </summary>
    public delegate void LiveImageChangedHandler(ILiveImage imageSender, SensorDirection direction);

    /// <summary>
    /// Indicates changed sensor data
    /// </summary>
    public delegate void SensorDataChangedHandler(object sender, SensorState newState);
    #endregion delegates
}
