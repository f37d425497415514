/*
 * Waits for the reply to an image brightness command, without the timeout and mask the PIN and PUK
 * states use. It hands the reply to the current sensor command's result and then returns to
 * CStateReady. Only when the device reports no error is the requested brightness copied into the
 * sensor interface's accessible data, so a rejected value is not stored there. Error replies are
 * only logged. Exceptions become cleanup exceptions after the action is marked done.
 */
using System;

using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    internal class CStateSettingImageBrightness : CStateProcessing
    {
        private static CStateSettingImageBrightness _Instance;

        public static CStateSettingImageBrightness Instance
        {
            get
            {
                return _Instance;
            }
        }

        public static void Create()
        {
            _Instance = new CStateSettingImageBrightness();
        }

        public static void Delete()
        {
            _Instance = null;
        }

        internal override void Do(StateMachineContext p_Context, object[] parameters)
        {
            CSensorImplementation context = (CSensorImplementation)p_Context;

            CActionSetImageBrightness action = (CActionSetImageBrightness)p_Context.GetAction((uint)EActionIdentifiers.SetImageBrightness);

            SyncObject<Message> syncObj = (SyncObject<Message>)action.GetServerSyncObj();

            // This cast runs outside the try, so a wrong command type escapes as
            // InvalidCastException.
            CCommandSensor command = (CCommandSensor)p_Context.GetCurrentCommandContext();

            // On any interrupt other than ActionsDone the state does not change and the action stays
            // pending.
            try
            {
                if (p_Context.WaitOnActionDone(syncObj) == EInterruptReason.ActionsDone)
                {				
                    Response response = context.CommandInterpreter.Translate(syncObj);
                    // The result is assembled before the error check, so error replies reach the
                    // command too.
                    command.AssembleResult(response);

                    if (!response.IsError)
                    {
                        // GetInterface must return a SensorInterface. This runs inside the try, so
                        // a failure here goes through the general handler.
                        SensorInterface sensorInterface = (SensorInterface)context.GetInterface();
                        sensorInterface.AccessibleSensorData.ImageBrightness = action.ImageBrightness;
                    }
                    else
                    {
                        // ErrorCode 5, for example, is shown as @E0005.
                        context.Logger.Warn(String.Format("image brightness {0} failed with error @E{1:0000}",
                                                           action.ImageBrightness.ToString(), response.ErrorCode));
                    }

                    // Done follows the data update, so the stored brightness is already set when
                    // the action counts as finished.
                    action.Done();

                    p_Context.ChangeState(CStateReady.Instance);
                }
            }
            catch (ExceptionCommandInterface e)
            {
                // A bad reply is neither logged nor followed by an interpreter abort, unlike the
                // failures handled below.
                action.Done();
                throw new ExceptionCleanupStop(e);
            }
            catch (Exception e)
            {
                context.Logger.Error(String.Format("image brightness {0} failed", action.ImageBrightness.ToString()), e);
                action.Done();
                // Other failures abort the interpreter after the action is released.
                context.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            }
        }
    }
}
