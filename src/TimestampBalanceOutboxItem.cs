namespace Fenlalio.Communication.Library.TimestampServicesDispatcherAgent
{
    using Fenlalio.CommonLibrary.Entities;
    using Fenlalio.CommonLibrary.Entities.Communications;
    using Fenlalio.Communication.Library.DispatcherAgent;

    /// <summary>
    /// Deserialized from OutboxItem.ContentData by the balance agent. The property names form the
    /// XML contract.
    /// </summary>
    [System.Serializable]
    public class TimestampBalanceOutboxItem 
    {
        /// <summary>
        /// Gets or sets a value indicating whether certificate authentication method is used.
        /// </summary>
        /// <value><c>true</c> if [use certificate authentication]; otherwise, <c>false</c>.</value>
        public bool UseCertificateAuthentication { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether JSON communication is used.
        /// </summary>
        /// <value><c>true</c> if [use json communication]; otherwise, <c>false</c>.</value>
        public bool UseJsonCommunication { get; set; }

        /// <summary>
        /// Gets or sets the URL of the timestamp provider service.
        /// </summary>
        /// <value>The provider service URL.</value>
        public string ProviderServiceUrl { get; set; }

        /// <summary>
        /// Gets or sets the certificate path.
        /// </summary>
        /// <value>The certificate path.</value>
        public string CertificatePath { get; set; }

        /// <summary>
        /// Gets or sets the certificate password.
        /// </summary>
        /// <value>The certificate password.</value>
        public string CertificatePassword { get; set; }

       
    }

    /// <summary>
    /// TimestampsOwned is -1 when the balance is unknown and int.MaxValue when it is unlimited.
    /// </summary>
    public class TimestampBalanceDeliveryReport : DeliveryReport
    {
        /// <summary>
        /// Gets or sets the timestamps owned.
        /// </summary>
        /// <value>The timestamps owned.</value>
        public int TimestampsOwned { get; set; }

        /// <summary>
        /// Gets or sets the type of the error.
        /// </summary>
        /// <value>The type of the error.</value>
        public TimestampBalanceDeliveryReportErrorEnum ErrorType { get; set; }
    }
}
