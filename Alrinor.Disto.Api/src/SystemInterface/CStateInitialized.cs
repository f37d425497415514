/////////////////////////////////////////////////////////////////////////
//  Class:            CStateInitialized
/////////////////////////////////////////////////////////////////////////

using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// Singleton state class used for sensor initialization.
    /// </summary>
    internal class CStateInitialized : CStateInitializing
    {
        /// <summary>
        /// Holds null until Create runs and again after Delete.
        /// </summary>
        private static CStateInitialized _Instance;

        /// <summary> singleton instance </summary>
        public static CStateInitialized Instance
        {
            get { return _Instance; }
        }

        /// <summary> create singleton </summary>
        public static void Create()
        {
            _Instance = new CStateInitialized();
        }

        /// <summary> delete singleton </summary>
        public static void Delete()
        {
            _Instance = null;
        }

        /// <summary>
        /// Invokes the entry function of the state.
        /// </summary>
        /// <param name="p_Context">
        ///		Context of state machine.
        /// </param>
        /// <param name="parameters">
        ///		Optional error code of the preceding step as first element.
        /// </param>
        internal override void Do(StateMachineContext p_Context, object[] parameters)
        {
            CSensorImplementation impl = (CSensorImplementation) p_Context;
            SensorInterface sensor = (SensorInterface) impl.GetInterface();

            // With no parameter the code stays 0, so only the stored warning flags choose the next
            // state.
            int errorCode = 0;
            if ((parameters != null) && (parameters.Length > 0))
            {
                // Direct unbox; a first element that is not a boxed int throws
                // InvalidCastException.
                errorCode = (int) parameters[0];
            }

            // Monitoring starts before the branch, so every exit state runs with data monitoring
            // active.
            impl.StartDataMonitoring();

            // Off-level is checked first and wins over initializing or calibrating when several
            // flags are set at once.
            if (errorCode == SensorError.LevOutOfWorkingRange
                || sensor.SensorData.IsSet(ESystemWarning.OffLevel))
            {
                impl.UpdateLevelMode(LevelMode.Enabled);
                p_Context.ChangeState(CStateOffLevel.Instance);
            }
            else if (errorCode == SensorError.LevelSensorInitializing
                     || sensor.SensorData.IsSet(ESystemWarning.LevelSensorInitializing))
            {
                impl.UpdateLevelMode(LevelMode.Enabled);
                p_Context.ChangeState(CStateGettingLevelStatus.Instance);
            }
            else if (sensor.SensorData.IsSet(ESystemWarning.LevelSensorCalibrating))
            {
                impl.UpdateLevelMode(LevelMode.Enabled);
                p_Context.ChangeState(CStateCalibratingLevelSensor.Instance);
            }
            else
            {
                // Level mode is left as is here; only the three level branches force it to
                // Enabled.
                p_Context.ChangeState(CStateReady.Instance);
            }
        }
    }
}
