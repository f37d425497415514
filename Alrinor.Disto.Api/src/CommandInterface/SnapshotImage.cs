using Alrinor.Disto.Api.GeoMath;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.CommandInterface
{
    /// <summary>
    /// A camera snapshot: the JPEG data and the crosshair position in the image. The direction is
    /// measured after the snapshot and set afterwards.
    /// </summary>
    public class SnapshotImage : ISnapImage
    {
        #region attributes
        private readonly byte[] _JpgData;
        private readonly Point _Crosshair;
        private SensorDirection _Direction;
        #endregion

        #region Constructors
        public SnapshotImage(byte[] p_JpgData, Point p_Crosshair)
        {
            _JpgData = p_JpgData;
            _Crosshair = p_Crosshair;
        }
        #endregion

        #region Properties
        public byte[] Data
        {
            get { return _JpgData; }
        }

        /// <summary>
        /// Null until the direction has been set.
        /// </summary>
        public SensorDirection Direction
        {
            get { return _Direction; }
            set { _Direction = value; }
        }

        public Point Crosshair
        {
            get { return _Crosshair; }
        }
        #endregion
    }
}
