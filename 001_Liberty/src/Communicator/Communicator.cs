namespace Communicator
{
    /// <summary>
    /// Values shared by the engine communication classes.
    /// </summary>
    public static class Communicator
    {
        /// <summary>
        /// Returned by CommunicationController.SendCommand in place of an answer when a query or
        /// routine got no answer within its time-out, or could not be sent at all.
        /// </summary>
        public const string TimeoutMessage = "TIMEOUT: no answer from the engine";
    }
}
