using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.EventInterface
{
  /// <summary>
  /// This event class represents a remote control key event
  /// </summary>
  public class SensorEventRemoteControlKeyPressed : SensorEvent
  {
    //*****************************************************************************
    // Members
    //*****************************************************************************
    #region CLASS Members

    //=============================================================================
    /// <summary>
    /// Key
    /// </summary>
    private RemoteControlKey _Key;

    /// <summary>
    /// Action
    /// </summary>
    private ERemoteControlKeyAction _Action;

    #endregion

    //*****************************************************************************
    // Properties
    //*****************************************************************************
    #region CLASS Properties
    //=============================================================================
    /// <summary>
    /// Get property for the key
    /// </summary>
    public RemoteControlKey Key
    {
      get
      {
        return _Key;
      }
    }

    //=============================================================================
    /// <summary>
    /// Get property for the action
    /// </summary>
    public ERemoteControlKeyAction Action
    {
      get
      {
        return _Action;
      }
    }
    //=============================================================================
    #endregion

    //*****************************************************************************
    // Methods
    //*****************************************************************************
    #region CLASS Methods

    //=============================================================================
    /// <summary>
    /// Creates a new instance of the <see cref="SensorEventRemoteControlKeyPressed"/> class.
    /// </summary>
    /// <param name="p_Key">Remote control key event</param>
    /// <param name="p_Action">Action</param>
    internal SensorEventRemoteControlKeyPressed(RemoteControlKey p_Key, ERemoteControlKeyAction p_Action)
      : base(EEvent.RemoteControlKeyPressed, 0, SensorState.Undefined)
    {
      // The key and action are stored as given; a null key is not rejected here, so readers of Key
      // must allow for it.
      _Key = p_Key;
      _Action = p_Action;
    }
    //=============================================================================
    #endregion
  }
}
