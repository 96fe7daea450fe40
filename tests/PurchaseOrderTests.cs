/*
 * Drives DSTimestampServicesDispatcherAgent against a one-shot TestProvider and checks three
 * things: the order query string it sends, the report it returns, and the ids and description it
 * writes onto the item. The first test also reads back the XML that Persist wrote to the
 * App.config OutboxFolder. The static constructor has to run before any HttpUtility call so that
 * this setting stays readable.
 */
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Util;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.Communication.Library.TimestampServicesDispatcherAgent;
using Xunit;

namespace Tests
{
    public class PurchaseOrderTests
    {
        /// <summary>
        /// This port differs from BalanceTests' 18086, so the listeners of the two classes do not
        /// clash when xUnit runs the classes in parallel.
        /// </summary>
        const string Prefix = "http://127.0.0.1:18085/";

        // Under Mono, the first HttpUtility call in a test app domain would otherwise load the web
        // configuration, and the appSettings of App.config would read as missing after it.
        static PurchaseOrderTests()
        {
            HttpEncoder.Current = new HttpEncoder();
        }

        /// <summary>
        /// ToArray consumes the reports inside the caller's using block, while the provider is
        /// still listening.
        /// </summary>
        static DeliveryReport[] Send(OutboxItem item, params CommunicationAddress[] recipients)
        {
            return new DSTimestampServicesDispatcherAgent().SendItem(item, recipients, false).ToArray();
        }

        [Fact]
        public void OrderIsSentInLatin1AndRecordedOnTheItem()
        {
            // The organization holds a non-ASCII letter and an escaped ampersand, which XML
            // reading turns into "&".
            var item = new OutboxItem
            {
                ContentData = "<data><order>ORD-7</order><value>100</value><product>TS100</product>" +
                              "<organization>Caçador &amp; Filhos</organization><nipc>500100200</nipc><email>a@b.pt</email>" +
                              "<city>Porto</city><telefone>220000000</telefone></data>"
            };
            // The expected URL shows Latin-1 encoding: ç becomes %e7 (UTF-8 would give %c3%a7), &
            // becomes %26, spaces become + and @ becomes %40. Element names map to ordRef, tsNIF,
            // tsCity and tsTel.
            const string query = "/order?ordRef=ORD-7&value=100&prodString=TS100&tsOrg=Ca%e7ador+%26+Filhos" +
                                 "&tsNIF=500100200&tsEmail=a%40b.pt&tsCity=Porto&tsTel=220000000";

            using (var provider = new TestProvider(Prefix, 200, "1 order 7"))
            {
                var report = Assert.Single(Send(item, new CommunicationAddress()));

                Assert.False(report.HasErrors);
                Assert.Equal(AcknowledgeTypeEnum.Delivered, report.AcknowledgeType);
                Assert.Equal(query, provider.RequestUrl);
            }

            // Checked after the provider is disposed: InternalId is the order reference,
            // ExternalId the reply body, and EventDescription the full request URL.
            Assert.Equal("ORD-7", item.InternalId);
            Assert.Equal("1 order 7", item.ExternalId);
            Assert.Equal("http://127.0.0.1:18085" + query, item.EventDescription);
            // The persisted file is named after the item's Id; reading it back shows that the
            // values were set before Persist wrote it.
            var file = Path.Combine(ConfigurationManager.AppSettings["OutboxFolder"], item.Id + ".xml");
            var persisted = (OutboxItem)new OutboxItem().DeserializeFromXml(File.ReadAllText(file), Encoding.UTF8);
            Assert.Equal(new[] { item.InternalId, item.ExternalId, item.EventDescription },
                         new[] { persisted.InternalId, persisted.ExternalId, persisted.EventDescription });
        }

        [Fact]
        public void OrderWithoutOrganizationOrEmailSendsThemEmpty()
        {
            var item = new OutboxItem { ContentData = "<data><order>2</order><value>5</value><product>P</product><nipc>1</nipc></data>" };

            using (var provider = new TestProvider(Prefix, 200, "2 order"))
            {
                Assert.False(Assert.Single(Send(item, new CommunicationAddress())).HasErrors);
                // The absent organization and email are still sent, with empty values, in this
                // order at the end of the query.
                Assert.EndsWith("&tsOrg=&tsNIF=1&tsEmail=", provider.RequestUrl);
            }
        }

        /// <summary>
        /// Rows: no recipient fails without any request; a reply starting with -1 is reported with
        /// a "Bad Result: " prefix; with no provider the connection fails and any non-empty message
        /// is accepted.
        /// </summary>
        [Theory]
        [InlineData(false, null, "No recipient specified.")]
        [InlineData(true, "-1 invalid value", "Bad Result: -1 invalid value")]
        [InlineData(true, null, null)]
        public void FailedOrderGivesOneErrorReport(bool withRecipient, string reply, string message)
        {
            var item = new OutboxItem { ContentData = "<data><order>3</order><value>1</value><product>P</product><organization>O</organization><email>e</email></data>" };
            var recipients = withRecipient ? new[] { new CommunicationAddress() } : new CommunicationAddress[0];

            // A using on null is allowed and disposes nothing, so the no-reply rows run without a
            // listener.
            using (reply == null ? null : new TestProvider(Prefix, 200, reply))
            {
                var report = Assert.Single(Send(item, recipients));

                Assert.True(report.HasErrors);
                Assert.Equal(AcknowledgeTypeEnum.None, report.AcknowledgeType);
                // A null expected message compares ErrorMessage with itself, so only the next
                // line's non-empty check applies.
                Assert.Equal(message ?? report.ErrorMessage, report.ErrorMessage);
                Assert.NotEmpty(report.ErrorMessage);
            }
        }
    }
}
