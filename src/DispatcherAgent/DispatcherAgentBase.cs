using System.Collections.Generic;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Communications;

namespace Fenlalio.Communication.Library.DispatcherAgent
{
    /// <summary>
    /// Base of every dispatcher agent: the host hands an outbox item and its recipients to SendItem
    /// and gets one delivery report per outcome back.
    /// </summary>
    public abstract class DispatcherAgentBase
    {
        public abstract IEnumerable<DeliveryReport> SendItem(
            OutboxItem item,
            IEnumerable<CommunicationAddress> targetRecipients,
            bool isAsyncCall);

        protected void AddErrorsToDeliveryReportList(List<DeliveryReport> reports, CommunicationAddress recipient, string message)
        {
            reports.Add(new DeliveryReport { Recipient = recipient, HasErrors = true, ErrorMessage = message });
        }

        protected void AddSuccessToDeliveryReportList(List<DeliveryReport> reports, CommunicationAddress recipient, AcknowledgeTypeEnum acknowledgeType)
        {
            reports.Add(new DeliveryReport { Recipient = recipient, AcknowledgeType = acknowledgeType });
        }
    }
}
