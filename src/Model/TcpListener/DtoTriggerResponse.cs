/*
 * Reply to a trigger: a response code plus text.
 */
using bnNETElasticSearchManagementService.Model.TcpListener.Enums;

namespace bnNETElasticSearchManagementService.Model.TcpListener
{
    public class DtoTriggerResponse
    {
        public ResponseCode Code { get; set; }
        public string Response { get; set; }
    }
}
