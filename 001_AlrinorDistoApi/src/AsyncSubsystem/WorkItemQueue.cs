using Alrinor.Disto.Api.GeoMath;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.Logging;
using System;
using System.Threading;

namespace Alrinor.Disto.Api.AsyncSubsystem
{
    #region delegates
    /// <summary>
    /// Handler for errors
    /// </summary>
    public delegate void ErrorCallbackDelegate(string p_Name, Exception p_Exception);
    #endregion delegates

    #region enums
    /// <summary>
    /// Members take implicit values from 0 up, so WakeUpLastItem is 6. Inserting a member anywhere
    /// before it renumbers every member after it.
    /// </summary>
    public enum EAsyncThreadWakeUpReason
    {
        WakeUpTerminateThread = 0,
        WakeUpCommandNormal,
        WakeUpCommandAboveNormal,
        WakeUpCommandHigh,
        WakeUpImplEvent,
        WakeUpTimeout,
        WakeUpLastItem
    }

    /// <summary>
    /// Values are implicit, 0 to 3. Reordering members changes the numbers behind them.
    /// </summary>
    public enum EInterruptReason
    {
        ActionsDone,
        CommandAboveNormal,
        CommandHigh,
        Timeout
    }
    #endregion enums


    /// <summary>
    /// A queue that runs named work items. RunningItemName belongs together with IsWorkItemRunning.
    /// </summary>
    internal interface IWorkItemQueue
    {
        bool IsWorkItemRunning
        {
            get;
        }

        string RunningItemName
        {
            get;
        }

        /// <summary>
        /// p_Name labels the item and is what RunningItemName reports; p_Parameter is passed to
        /// p_Callback as its single argument.
        /// </summary>
        void QueueWorkItem(string p_Name, WaitCallback p_Callback, object p_Parameter);

        void Flush();

        void Shutdown();
    }
}
