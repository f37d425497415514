/*
 * Names each action the system interface can carry out, and declares callbacks raised by
 * CUdpSender for received datagrams, errors and an idle time that is too small.
 */
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// Members count from zero in declaration order, so SetLevelMode is 0 and PingEventChannel is
    /// 34.
    /// </summary>
    internal enum EActionIdentifiers
    {
        SetLevelMode,
        SetLaserMode,
        MeasureIncline,
        MeasureAngle,
        MeasurePolar,
        MeasurePolarSpeed,
        SetImageBrightness,
        SetImageZoom,
        SetImageMode,
        ImageSnap,
        SetPositionVelocity,
        SetPositionDirection,
        PositionRelative,
        PositionAbsolute,
        PositionGo,
        PositionStop,
        GetMotorStatus,
        PowerOff,
        ConnectCommandChannel,
        DisconnectCommandChannel,
        ConnectEventChannel,
        DisconnectEventChannel,
        Ping,
        Pin,
        Puk,
        GetValue,
        SetIntegerValue,
        SetDoubleValue,
        SetStringValue,
        SaveUserCalibration,
        ResetUserCalibration,
        GetFace,
        GetTemperatures,
        GetBatteryState,
        PingEventChannel
    }
    /// <summary>
    /// p_Size is passed separately from the buffer and gives how many of its bytes belong to the
    /// datagram.
    /// </summary>
    internal delegate void DatagramReceivedHandler(CUdpSender p_Sender, byte[] p_Buffer, int p_Size);
    internal delegate void ErrorHandler(CUdpSender p_Sender, System.Exception p_Exception);
    internal delegate void IdleTimeTooSmallHandler(CUdpSender p_Sender);
}
