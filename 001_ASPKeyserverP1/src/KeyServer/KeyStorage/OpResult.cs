namespace KeyServer.KeyStorage
{
    public enum OpResult
    {
        Success,
        /// <summary>
        /// The same result as Success.
        /// </summary>
        OK = Success,
        Forbidden,
        Error,
        TooMany,
        UnknownError,
        NotFound
    }
}
