/*
 * Error categories a timestamp balance report records; None means no category applies.
 */
using Fenlalio.CommonLibrary.Entities;

namespace Fenlalio.Communication.Library.TimestampServicesDispatcherAgent
{
    public enum TimestampBalanceDeliveryReportErrorEnum
    {
        None,
        Communication,
        Unexpected,
        UseTSARules,
        Expired
    }
}
