/*
 * TCP trigger message pairing a trigger type with its payload.
 */
using bnNETElasticSearchManagementService.Model.TcpListener.Enums;

namespace bnNETElasticSearchManagementService.Model.TcpListener
{
    public class DtoTrigger
    {
        public TriggerType TriggerType { get; set; }
        public DtoPayload Payload { get; set; }
    }
}
