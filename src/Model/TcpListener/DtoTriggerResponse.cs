namespace bnNETElasticSearchManagementService.Model.TcpListener
{
    /// <summary>
    /// Result code and text that the trigger listener returns.
    /// </summary>
    public class DtoTriggerResponse
    {
        public bnNETElasticSearchManagementService.Model.TcpListener.Enums.ResponseCode Code { get; set; }
        public string Response { get; set; }
    }
}
