using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml.Serialization;

namespace Fenlalio.CommonLibrary.Entities
{
    /// <summary>
    /// None comes first so that a report without an acknowledgement never reads as delivered.
    /// </summary>
    public enum AcknowledgeTypeEnum
    {
        None,
        Delivered
    }
}

namespace Fenlalio.CommonLibrary.Entities.Communications
{
    /// <summary>
    /// The outcome of sending an item to one recipient.
    /// </summary>
    public class DeliveryReport
    {
        public CommunicationAddress Recipient { get; set; }

        public bool HasErrors { get; set; }

        public string ErrorMessage { get; set; }

        public AcknowledgeTypeEnum AcknowledgeType { get; set; }
    }

    /// <summary>
    /// A recipient, described by named fields.
    /// </summary>
    public class CommunicationAddress
    {
        public Dictionary<string, string> Fields { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// An item waiting to be sent. Persist writes it as XML to the OutboxFolder setting's folder.
    /// </summary>
    public class OutboxItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string ContentData { get; set; }

        public string InternalId { get; set; }

        public string ExternalId { get; set; }

        public string EventDescription { get; set; }

        public void Persist()
        {
            var folder = ConfigurationManager.AppSettings["OutboxFolder"];
            Directory.CreateDirectory(folder);

            using (var stream = File.Create(Path.Combine(folder, this.Id + ".xml")))
            {
                new XmlSerializer(typeof(OutboxItem)).Serialize(stream, this);
            }
        }
    }
}
