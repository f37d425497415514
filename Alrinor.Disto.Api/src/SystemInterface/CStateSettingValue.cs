/*
 * Completes a set-value request for one value type T, where T selects the action that carries the
 * request. Each closed type such as CStateSettingValue<int> has its own static _Instance, so
 * Create must run for every type in use. Do maps T to the SetIntegerValue, SetDoubleValue or
 * SetStringValue action, waits on its reply without a timeout, passes the translated reply to the
 * CommandSetValue<T> command, releases the action and returns to ready. A successful reply for the
 * TiltSensitivityMode data id is also pushed to the sensor; other ids need no follow-up here.
 */
using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    internal class CStateSettingValue<T> : CStateProcessing
    {
        #region Singleton
        /// <summary>
        /// One field per closed generic type, because static fields of a generic class are not
        /// shared between its instantiations.
        /// </summary>
        private static CStateSettingValue<T> _Instance;
        /// <summary>
        /// Set once in Create to typeof(T) and read by Do to pick the action id.
        /// </summary>
        private Type _ValueType;


        public static CStateSettingValue<T> Instance
        {
            get { return CStateSettingValue<T>._Instance; }
        }

        public new static void Create()
        {
            CStateSettingValue<T>._Instance = new CStateSettingValue<T>();
            CStateSettingValue<T>._Instance._ValueType = typeof(T);
        }

        public new static void Delete()
        {
            _Instance = null;
        }
        #endregion


        #region CState interface implementation

        /// <summary>
        /// Act in state.
        /// </summary>
        /// <param name="p_Context">environment the state is running in</param>
        internal override void Do(StateMachineContext p_Context, object[] parameters)
        {
            CSensorImplementation sensorImpl = (CSensorImplementation)p_Context;
            CActionSetValue<T> action;

            // Only int, double and string are supported; any other T throws NotSupportedException
            // before the try, so it reaches the caller unwrapped and no action is released.
            if (_ValueType == typeof(int))
            {
                action = (CActionSetValue<T>)p_Context.GetAction((uint)EActionIdentifiers.SetIntegerValue);
            }
            else if (_ValueType == typeof(double))
            {
                action = (CActionSetValue<T>)p_Context.GetAction((uint)EActionIdentifiers.SetDoubleValue);
            }
            else if (_ValueType == typeof(string))
            {
                action = (CActionSetValue<T>)p_Context.GetAction((uint)EActionIdentifiers.SetStringValue);
            }
            else
            {
                throw new NotSupportedException("invalid data type");
            }

            SyncObject<Message> actionSync = (SyncObject<Message>)action.GetServerSyncObj();
            // The command context must be a CommandSetValue<T> of the same T; the cast sits
            // outside the try, so a mismatch is not turned into a cleanup exception.
            CommandSetValue<T> command = (CommandSetValue<T>)p_Context.GetCurrentCommandContext();

            // This wait has no stop action and no timeout argument. A reply that cannot be
            // translated releases the action and leaves the state through a cleanup, as in the
            // other setting states.
            try
            {
                EInterruptReason reason = p_Context.WaitOnActionDone(actionSync);

                // For any reason other than ActionsDone the state stays unchanged and no action is released.
                if (reason == EInterruptReason.ActionsDone)
                {
                    Response response = sensorImpl.CommandInterpreter.Translate(actionSync);
                    command.AssembleResult(response);

                    // Released for every translated reply, before the error check, so both
                    // branches below run with the action already done.
                    action.Done();

                    if (!response.IsError)
                    {
                        EDataIdentifier dataId = action.DataID;

                        if (dataId == EDataIdentifier.TiltSensitivityMode)
                        {
                            // The cast through object is how C# converts a generic T to an enum;
                            // it only succeeds when the boxed value unboxes to TiltSensorMode,
                            // otherwise the catch below turns the InvalidCastException into a
                            // cleanup.
                            sensorImpl.UpdateTiltSensitivityMode((TiltSensorMode)(object)action.Value);
                        }
                    }
                    else
                    {
                        sensorImpl.Logger.Warn(string.Format("set value {0} failed with error @E{1:0000}", action.DataID.ToString(), response.ErrorCode));
                    }
                    // Success and error replies both go back to ready rather than restoring
                    // history.
                    p_Context.ChangeState(CStateReady.Instance);
                }
            }
            catch (ExceptionCommandInterface e)
            {
                action.Done();
                throw new ExceptionCleanupStop(e);
            }
            catch (Exception e)
            {
                sensorImpl.Logger.Error(string.Format("set value {0} failed", action.DataID.ToString()), e);
                action.Done();
                sensorImpl.CommandInterpreter.Abort();
                // Logs with the data id, releases the action and aborts the interpreter before
                // raising ExceptionCleanupInitialize.
                throw new ExceptionCleanupInitialize(e);
            }
        }

        #endregion
    }
}
