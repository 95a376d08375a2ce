namespace bnNETElasticSearchManagementService.Model.TcpListener.Enums
{
    /// <summary>
    /// Rückantwort des TCP-Listeners
    /// </summary>
    public enum ResponseCode
    {
        /// <summary>
        /// Reply sent by the TCP listener.
        /// </summary>
        Success,
        Error
    }
}
