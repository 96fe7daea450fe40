/*
 * Runs TimestampBalanceServiceDispatcherAgent against a TestProvider on a fixed local port and
 * checks the single typed report it returns for plain and JSON replies, expiry, HTTP errors and
 * empty content. Each test builds the outbox XML by hand and starts its own provider inside a
 * using block, so the port is released before the next test. A TestProvider answers only once, so
 * each test makes only one request.
 */
using System.Linq;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.Communication.Library.TimestampServicesDispatcherAgent;
using Xunit;

namespace Tests
{
    public class BalanceTests
    {
        const string Prefix = "http://127.0.0.1:18086/";

        /// <summary>
        /// Sends to one blank recipient; the Cast throws if the agent returns any other report
        /// type, so every test also checks the report type.
        /// </summary>
        static TimestampBalanceDeliveryReport[] Ask(string content)
        {
            var item = new OutboxItem { ContentData = content };
            return new TimestampBalanceServiceDispatcherAgent().SendItem(item, new[] { new CommunicationAddress() }, false)
                .Cast<TimestampBalanceDeliveryReport>().ToArray();
        }

        /// <summary>
        /// Certificate authentication is turned on only when a path is given, so BalanceItem(true)
        /// uses neither a certificate nor plain mode; the URL always asks for nif=1.
        /// </summary>
        static string BalanceItem(bool json, string certificate = "")
        {
            return "<TimestampBalanceOutboxItem><UseCertificateAuthentication>" + (certificate != "").ToString().ToLower() +
                   "</UseCertificateAuthentication><UseJsonCommunication>" + json.ToString().ToLower() +
                   "</UseJsonCommunication><ProviderServiceUrl>" + Prefix + "balance?nif=1</ProviderServiceUrl><CertificatePath>" +
                   certificate + "</CertificatePath><CertificatePassword>test</CertificatePassword></TimestampBalanceOutboxItem>";
        }

        [Fact]
        public void PlainModeReadsTheBalanceWithACertificate()
        {
            using (var provider = new TestProvider(Prefix, 200, "42"))
            {
                var report = Assert.Single(Ask(BalanceItem(false, "stubs/test-client.pfx")));

                Assert.False(report.HasErrors);
                Assert.Equal(42, report.TimestampsOwned);
                // RequestUrl holds only the raw path and query, without scheme or host.
                Assert.Equal("/balance?nif=1", provider.RequestUrl);
            }
        }

        /// <summary>
        /// Rows: a creation date in 2090 with expires 12 is not expired; a 2000 date gives Expired
        /// while still reporting 5 owned and no error flag; initialTimestamps -1 is expected to
        /// give int.MaxValue; 403 sets a message and -1 owned but not HasErrors; 500 sets HasErrors
        /// with Communication.
        /// </summary>
        [Theory]
        [InlineData(200, "{'initialTimestamps':50,'timestamps':42,'creationDate':'2090-01-10T00:00:00','expires':12}", 42, false, TimestampBalanceDeliveryReportErrorEnum.None, null)]
        [InlineData(200, "{'initialTimestamps':-1,'timestamps':3}", int.MaxValue, false, TimestampBalanceDeliveryReportErrorEnum.None, null)]
        [InlineData(200, "{'initialTimestamps':10,'timestamps':5,'creationDate':'2000-01-10T00:00:00','expires':12}", 5, false, TimestampBalanceDeliveryReportErrorEnum.Expired, null)]
        [InlineData(403, "{'code':'403','detail':'Unknown user'}", -1, false, TimestampBalanceDeliveryReportErrorEnum.None, "Error validating the timestamp balance. Code = 403, Detail = Unknown user.")]
        [InlineData(500, "{'code':'500','detail':'Busy'}", -1, true, TimestampBalanceDeliveryReportErrorEnum.Communication, "Error validating the timestamp balance. Code = 500, Detail = Busy.")]
        public void JsonModeReadsBalanceExpiryAndErrors(int status, string body, int owned, bool hasErrors, TimestampBalanceDeliveryReportErrorEnum errorType, string message)
        {
            // Rows use single quotes to avoid escaping, so they are turned into the double quotes
            // JSON needs.
            using (new TestProvider(Prefix, status, body.Replace('\'', '"')))
            {
                var report = Assert.Single(Ask(BalanceItem(true)));

                // Comparing the four fields as one array makes a failure show all of them at once.
                Assert.Equal(new object[] { owned, hasErrors, errorType, message },
                             new object[] { report.TimestampsOwned, report.HasErrors, report.ErrorType, report.ErrorMessage });
            }
        }

        [Fact]
        public void EmptyContentIsInvalid()
        {
            // No provider is started here, so the test expects empty content to be rejected before
            // any request is made.
            var report = Assert.Single(Ask(""));

            Assert.True(report.HasErrors);
            Assert.Equal(TimestampBalanceDeliveryReportErrorEnum.Unexpected, report.ErrorType);
            Assert.Equal("Outbox item is invalid.", report.ErrorMessage);
        }

        [Fact]
        public void PlainModeHttpErrorGivesOneCommunicationReport()
        {
            // The body "99" would parse as a balance, but the 500 status must still yield a
            // Communication error whose message includes the code.
            using (new TestProvider(Prefix, 500, "99"))
            {
                var report = Assert.Single(Ask(BalanceItem(false)));

                Assert.Equal(TimestampBalanceDeliveryReportErrorEnum.Communication, report.ErrorType);
                Assert.True(report.HasErrors);
                Assert.Contains("500", report.ErrorMessage);
            }
        }
    }
}
