namespace Alrinor.Disto.Api.AsyncSubsystem
{
    /// <summary>
    /// Provides high-priority queuing for async calls.
    /// 
    /// Queue priority: High &gt; AboveNormal &gt; Normal
    /// </summary>
    public enum EAsyncCallQueue
    {
        QueueHigh,
        QueueAboveNormal,
        QueueNormal,
        /// <summary>
        /// Takes the count of real queues, 3, as its value, so it can size arrays indexed by queue.
        /// </summary>
        QueueLastItem  // must be last element, contains the difference between the enumeration elements
    }
}
