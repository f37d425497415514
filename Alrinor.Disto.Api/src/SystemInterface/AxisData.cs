/*
 * Holds the angle, second angle value, direction, velocity and state of one positioning axis for
 * an owning SensorData. Every property setter stores its value and then calls the owner's Notify,
 * so the owner learns of each change.
 */
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
  public class AxisData : IAxisData
  {
    /// <summary>
    /// Must not be null once an instance exists, because every setter calls Notify on it. The
    /// constructor writes the fields directly, so building an instance raises no notification.
    /// </summary>
    private SensorData _Owner = null;

    private double _Angle;
    private double _NiAngle;
    private PositioningAxis _Axis;
    private PositioningDirection _Direction;
    private int _Velocity;
    private AxisState _State;

    public PositioningAxis Axis
    {
      get { return _Axis; }
      set
      {
        _Axis = value; _Owner.Notify();
      }
    }

    public double Angle
    {
      get { return _Angle; }
      set
      {
        _Angle = value; _Owner.Notify();
      }
    }

    public double NiAngle
    {
      get { return _NiAngle; }
      set
      {
        _NiAngle = value; _Owner.Notify();
      }
    }

    public PositioningDirection Direction
    {
      get { return _Direction; }
      set
      {
        _Direction = value; _Owner.Notify();
      }
    }

    public int Velocity
    {
      get { return _Velocity; }
      set
      {
        _Velocity = value; _Owner.Notify();
      }
    }

    public AxisState State
    {
      get { return _State; }
      set
      {
        _State = value; _Owner.Notify();
      }
    }

    public AxisData(SensorData p_Owner, PositioningAxis p_Axis, double p_Angle, PositioningDirection p_Direction, int p_Velocity)
    {
      _Owner = p_Owner;
      _Axis = p_Axis;
      _Angle = p_Angle;
      // NiAngle starts equal to the given angle and changes only through its own setter.
      _NiAngle = _Angle;
      _Direction = p_Direction;
      _Velocity = p_Velocity;
      _State = AxisState.Stopped;
    }
  }
}
