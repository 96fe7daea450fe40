/*
 * Asks a timestamp provider for an account's balance with a single GET and reports the result.
 * SendItem validates the outbox item and deserializes its XML content into a
 * TimestampBalanceOutboxItem that carries the URL, the certificate settings and the format flag;
 * PrepareWebRequest then builds the request. In JSON mode the body is read even from error
 * responses. ReadProviderResponse then parses the body either as a plain integer or, through
 * ReadJsonResponse, as a JSON object that holds either a balance with creation date and expiry, or
 * an error code and detail. CreateTimestampBalanceDeliveryReport builds every report, and once a
 * communication failure has added a report, no parsing is attempted.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.Exceptions;
using Fenlalio.CommonLibrary.Helpers;
using Fenlalio.Communication.Library.DispatcherAgent;
namespace Fenlalio.Communication.Library.TimestampServicesDispatcherAgent
{
    /// <summary>
    /// Asks the provider for a customer's timestamp balance and expiry. The result is always
    /// returned as a single TimestampBalanceDeliveryReport.
    /// </summary>
    public class TimestampBalanceServiceDispatcherAgent : DispatcherAgentBase
    {
        /// <summary>
        /// Value of the JSON "code" field that ReadJsonResponse treats as an unknown user. The
        /// report then has no error flag and ErrorType None, but it still carries an error message
        /// and a balance of -1.
        /// </summary>
        private const string MULTICERT_USER_UNKNOWN_CODE = "403";

        #region Public Methods

        public override IEnumerable<DeliveryReport> SendItem(
            OutboxItem item,
            IEnumerable<CommunicationAddress> targetRecipients,
            bool isAsyncCall)
        {
            var deliveryReports = new List<DeliveryReport>();
            TimestampBalanceDeliveryReport deliveryReport;
            var recipient = targetRecipients.FirstOrDefault();

            // A null item or empty ContentData is rejected before deserialization with an
            // Unexpected report and a balance of -1.
            if (!this.CheckOutboxItem(item))
            {
                deliveryReports.Add(
                    this.CreateTimestampBalanceDeliveryReport(true, "Outbox item is invalid.", -1, TimestampBalanceDeliveryReportErrorEnum.Unexpected));
            }
            else
            {
                try
                {
                    // Deserialize TimestampBalanceOutboxItem
                    var timestampBalanceOutboxItem = new TimestampBalanceOutboxItem();
                    // ContentData must be the XML form of TimestampBalanceOutboxItem; a
                    // deserialization failure reaches the outer catch as an Unexpected report.
                    timestampBalanceOutboxItem = (TimestampBalanceOutboxItem)timestampBalanceOutboxItem.DeserializeFromXml(item.ContentData, Encoding.UTF8);

                    string response = null;

                    // Creates a web request
                    var webRequest = this.PrepareWebRequest(timestampBalanceOutboxItem);

                    try
                    {
                        // Makes the web request call and gets the response
                        using (var webResponse = (HttpWebResponse)webRequest.GetResponse())
                        {
                            var streamReader = new StreamReader(webResponse.GetResponseStream());
                            response = streamReader.ReadToEnd();
                        }
                    }
                    catch (WebException ex)
                    {
                        // In JSON mode an error status still carries a body with code and detail,
                        // which ReadJsonResponse turns into the report's message and error type.
                        if (timestampBalanceOutboxItem.UseJsonCommunication && ex.Response != null)
                        {
                            try
                            {
                                // Reads the response
                                using (var webResponse = (HttpWebResponse)ex.Response)
                                {
                                    var streamReader = new StreamReader(webResponse.GetResponseStream());
                                    response = streamReader.ReadToEnd();
                                }
                            }
                            catch (WebException tsaEx)
                            {
                                // A failure while reading the error body itself is reported as
                                // Communication, and the count check below then skips parsing.
                                var msg = tsaEx.GetAllMessagesAndStackTrace();
                                deliveryReport = this.CreateTimestampBalanceDeliveryReport(true, msg, -1, TimestampBalanceDeliveryReportErrorEnum.Communication);
                                deliveryReports.Add(deliveryReport);
                            }
                        }
                        else
                        {
                            // In plain-integer mode, or when no answer arrived at all, the
                            // exception text becomes a Communication error and no body is read.
                            var msg = ex.GetAllMessagesAndStackTrace();
                            deliveryReport = this.CreateTimestampBalanceDeliveryReport(true, msg, -1, TimestampBalanceDeliveryReportErrorEnum.Communication);
                            deliveryReports.Add(deliveryReport);
                        }
                    }

                    // Validates the response, unless the communication error is already reported
                    if (deliveryReports.Count == 0)
                    {
                        // Runs only while no report exists, which keeps the result to one report.
                        // A JSON parse failure inside it reaches the outer catch as Unexpected.
                        this.ReadProviderResponse(response, timestampBalanceOutboxItem.UseJsonCommunication, deliveryReports);
                    }

                }
                catch (Exception ex)
                {
                    deliveryReport = this.CreateTimestampBalanceDeliveryReport(true, ex.GetAllMessagesAndStackTrace(), -1, TimestampBalanceDeliveryReportErrorEnum.Unexpected);
                    deliveryReports.Add(deliveryReport);

                    LogHelper.Instance.Error(ex);
                }
            }

            return deliveryReports;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Prepares the web request. If needed, the protocol uses a client certificate.
        /// </summary>
        /// <param name="timestampBalanceOutboxItem">The timestamp balance outbox item.</param>
        /// <returns></returns>
        private HttpWebRequest PrepareWebRequest(TimestampBalanceOutboxItem timestampBalanceOutboxItem)
        {
            // A null or malformed ProviderServiceUrl makes Create throw, and SendItem reports that
            // as Unexpected.
            var webRequest = (HttpWebRequest)WebRequest.Create(timestampBalanceOutboxItem.ProviderServiceUrl);
            webRequest.Method = "GET";
            webRequest.ContentLength = 0;

            if (timestampBalanceOutboxItem.UseCertificateAuthentication)
            {
                // Installed only in certificate mode, before the certificate is loaded; because
                // the policy is static, it stays in effect for later requests in the process.
                ServicePointManager.CertificatePolicy = new TrustAllCertificatePolicy();
                // Path and password come from the deserialized item rather than from
                // configuration, and a load failure surfaces in SendItem as Unexpected.
                var certificate = new X509Certificate(timestampBalanceOutboxItem.CertificatePath, timestampBalanceOutboxItem.CertificatePassword, X509KeyStorageFlags.Exportable);
                webRequest.ClientCertificates.Add(certificate);
            }

            return webRequest;
        }

        /// <summary>
        /// Reads the provider response with the timestamp balance information
        /// </summary>
        /// <param name="response">The response.</param>
        /// <param name="useJsonCommunication">if set to <c>true</c> [use json communication].</param>
        /// <param name="reports">The delivery reports.</param>
        private void ReadProviderResponse(string response, bool useJsonCommunication, List<DeliveryReport> reports)
        {
            // A null or empty body always gives a Communication error with a balance of -1.
            if (!string.IsNullOrEmpty(response))
            {
                var tsBalance = -1;
                var validNumber = false;
                var hasError = false;
                string errorMessage = null;
                var errorType = TimestampBalanceDeliveryReportErrorEnum.None;

                if (useJsonCommunication)
                {
                    // JSON mode supplies the balance together with the error flag, message and
                    // type from the parsed object.
                    tsBalance = this.ReadJsonResponse(response, out hasError, out errorMessage, out errorType);
                }
                else
                {
                    // Plain mode expects the body to be just an integer: "250" gives a balance of
                    // 250, while "OK" gives -1. In both cases hasErrors is false and ErrorType is
                    // None.
                    validNumber = int.TryParse(response, out tsBalance);
                    // TryParse writes 0 on failure, so -1 is restored as the marker for no
                    // balance.
                    tsBalance = validNumber ? tsBalance : -1;
                }

                var deliveryReport = this.CreateTimestampBalanceDeliveryReport(hasError, errorMessage, tsBalance, errorType);
                reports.Add(deliveryReport);
            }
            else
            {
                var deliveryReport = this.CreateTimestampBalanceDeliveryReport(true, "The response is empty!", -1, TimestampBalanceDeliveryReportErrorEnum.Communication);
                reports.Add(deliveryReport);
            }
        }

        /// <summary>
        /// Reads the JSON response.
        /// </summary>
        /// <param name="json">The json.</param>
        /// <param name="hasError">if set to <c>true</c> [has error].</param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="errorType">Type of the error.</param>
        /// <returns>The number of timestamps owned by the user. Returns -1 if an error occurred.</returns>
        private int ReadJsonResponse(string json, out bool hasError, out string errorMessage, out TimestampBalanceDeliveryReportErrorEnum errorType)
        {
            // The presence of initialTimestamps decides between the balance branch and the error
            // branch. The JObject.Parse call below throws for text that is not a JSON object, and
            // that exception leaves this method for SendItem's outer catch.
            hasError = false;
            errorMessage = null;
            errorType = TimestampBalanceDeliveryReportErrorEnum.None;

            // Reads the JSON response from the provider (with information about the timestamp balance)
            JObject jobject = JObject.Parse(json);
            JToken jvalue = null;
            // Stays -1 in the error branch, and also when initialTimestamps is present but
            // timestamps is missing.
            var tsOwned = -1;

            // Reads the initial timestamps
            if (jobject.TryGetValue("initialTimestamps", out jvalue))
            {
                // An initial count of -1 means unlimited and is reported as int.MaxValue; in that
                // case timestamps is not read.
                if (jvalue.Value<int>() == -1)
                {
                    tsOwned = int.MaxValue;
                }
                else
                {
                    // Reads the number of current number of timestamps
                    if (jobject.TryGetValue("timestamps", out jvalue))
                    {
                        tsOwned = jvalue.Value<int>();
                    }
                }

                // Both values start as the local current time. With neither creationDate nor
                // expires present, creationDate is read a moment after date, so the final check
                // does not flag Expired.
                var date = DateTime.Now;
                var creationDate = DateTime.Now;

                if (jobject.TryGetValue("creationDate", out jvalue))
                {
                    // Convert.ToDateTime parses with the current culture, so the provider's date
                    // text must be readable in that culture.
                    creationDate = Convert.ToDateTime(jvalue.Value<string>());
                }

                if (jobject.TryGetValue("expires", out jvalue))
                {
                    // If expires = -1 then the timestamps are valid forever
                    if (jvalue.Value<int>() < 0)
                    {
                        // A negative expires sets the end one month past now, which the final
                        // comparison never treats as expired.
                        creationDate = date.AddMonths(1);
                    }
                    else
                    {
                        // Otherwise the end is the creation date plus expires months; e.g. created
                        // 14 months ago with expires 12, it ended 2 months ago and is Expired,
                        // while with expires 24 it is still valid.
                        creationDate = creationDate.AddMonths(jvalue.Value<int>());
                    }
                }

                if (creationDate < date)
                {
                    // Expired sets only the error type; hasError stays false and the balance is
                    // still returned.
                    errorType = TimestampBalanceDeliveryReportErrorEnum.Expired;
                }
            }
            else
            {
                string errorCode = null;
                string errorDetail = null;
                // Without initialTimestamps the object is read as an error reply, defaulting to a
                // Communication error.
                hasError = true;
                errorType = TimestampBalanceDeliveryReportErrorEnum.Communication;

                // Reads the error code
                if (jobject.TryGetValue("code", out jvalue))
                {
                    errorCode = jvalue.Value<string>();

                    // An exact, case-sensitive string comparison. An error message is still built
                    // below for this code.
                    if (errorCode.Equals(MULTICERT_USER_UNKNOWN_CODE))
                    {
                        // If user is unknown then listing timestamp balance has failed (but it could use an alternative authentication method)
                        errorType = TimestampBalanceDeliveryReportErrorEnum.None;
                        hasError = false;
                    }
                }

                // Reads the error detail
                if (jobject.TryGetValue("detail", out jvalue))
                {
                    errorDetail = jvalue.Value<string>();
                }

                // Builds the message from whichever of code and detail are non-empty; e.g. code
                // "500" with no detail gives "Error validating the timestamp balance. Code = 500."
                if (!string.IsNullOrEmpty(errorCode) && !string.IsNullOrEmpty(errorDetail))
                {
                    errorMessage = string.Format("Error validating the timestamp balance. Code = {0}, Detail = {1}.", errorCode, errorDetail);
                }
                else if (!string.IsNullOrEmpty(errorCode) && string.IsNullOrEmpty(errorDetail))
                {
                    errorMessage = string.Format("Error validating the timestamp balance. Code = {0}.", errorCode);
                }
                else if (string.IsNullOrEmpty(errorCode) && !string.IsNullOrEmpty(errorDetail))
                {
                    errorMessage = string.Format("Error validating the timestamp balance. Detail = {0}.", errorDetail);
                }
                else
                {
                    errorMessage = "Error validating the timestamp balance. Received message has an invalid format.";
                }
            }

            // In the error branch this is -1, including the unknown-user case.
            return tsOwned;
        }

        /// <summary>
        /// Creates a timestamp balance delivery report.
        /// </summary>
        /// <param name="hasErrors">if set to <c>true</c> [has errors].</param>
        /// <param name="message">The message.</param>
        /// <param name="timestampsOwned">The timestamps owned.</param>
        /// <param name="errorType">Type of the error.</param>
        /// <returns></returns>
        private TimestampBalanceDeliveryReport CreateTimestampBalanceDeliveryReport(bool hasErrors, string message, int timestampsOwned, TimestampBalanceDeliveryReportErrorEnum errorType)
        {
            // Maps the four arguments straight onto a new report; every report this class returns
            // is built here.
            var deliveryReport = new TimestampBalanceDeliveryReport();
            deliveryReport.HasErrors = hasErrors;
            deliveryReport.TimestampsOwned = timestampsOwned;
            deliveryReport.ErrorMessage = message;
            deliveryReport.ErrorType = errorType;

            return deliveryReport;
        }

        #endregion

        #region Aux Methods

        private bool CheckOutboxItem(OutboxItem item)
        {
            var ok = false;

            // True only for a non-null item whose ContentData is neither null nor empty;
            // whitespace-only content passes this check.
            if (item != null && !string.IsNullOrEmpty(item.ContentData))
            {
                ok = true;
            }

            return ok;
        }

        #endregion
    }
}
