namespace Alrinor.Disto.Api.GeoMath
{
  /// <summary>
  /// Base class for objects with a unique identity
  /// </summary>
  public abstract class IdentifiedObject
  {
    //*****************************************************************************
    // Members
    //*****************************************************************************
    #region CLASS Members

    //=============================================================================
    /// <summary>
    /// Unique id of this object
    /// </summary>
    private System.Guid _Id;

    #endregion

    //*****************************************************************************
    // Methods
    //*****************************************************************************
    #region CLASS Methods
    //=============================================================================
    /// <summary>
    /// Creates a new instance of the <see cref="IdentifiedObject"/> class with a new unique id
    /// </summary>
    public IdentifiedObject()
    {
      // Each instance gets a fresh id, so two objects with equal values never compare equal.
      _Id = System.Guid.NewGuid();
    }

    //=============================================================================
    /// <summary>
    /// Returns the hash code of the id
    /// </summary>
    /// <returns>Hash code</returns>
    public override int GetHashCode()
    {
      return _Id.GetHashCode();
    }

    //=============================================================================
    /// <summary>
    /// Indicates if the supplied object is equal to the current object.
    /// </summary>
    /// <param name="p_Obj">An object to compare with this object.</param>
    /// <returns>True if the supplied object has the same id; false otherwise.</returns>
    public override bool Equals(object p_Obj)
    {
      IdentifiedObject identifiedObject = p_Obj as IdentifiedObject;
      if (identifiedObject == null)
      {
        return false;
      }

      // Dispatches to the virtual typed overload, so derived classes overriding it also change
      // this method.
      return Equals(identifiedObject);
    }

    //=============================================================================
    /// <summary>
    /// Indicates if the supplied object has the same id as the current object.
    /// </summary>
    /// <param name="p_IdentifiedObject">An object to compare with this object.</param>
    /// <returns>True if the supplied object has the same id; false otherwise.</returns>
    public virtual bool Equals(IdentifiedObject p_IdentifiedObject)
    {
      return p_IdentifiedObject != null && _Id.Equals(p_IdentifiedObject._Id);
    }
    #endregion
  }
}
