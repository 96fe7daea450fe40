/*
 * Sends one timestamp order to an external service as an HTTP GET and turns the outcome into a
 * delivery report. SendItem parses the outbox item's XML content, reads the fields under the data
 * root, and builds a query string on a configured base URL, encoding each value as ISO-8859-1
 * bytes. The request carries a client certificate loaded from a configured path and password, and
 * a process-wide certificate policy is installed before the request is sent. The response text
 * decides success or failure. Then, when a recipient was given, UpdatePET stores the order, the
 * raw response and the request URL on the item and persists it.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Web;
using System.Text;
using System.Security.Cryptography.X509Certificates;

using System.Net;
using System.Net.Configuration;
using System.Net.Security;

using Fenlalio.CommonLibrary.Exceptions;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Helpers;
using Fenlalio.CommonLibrary.Entities;
using System.Configuration;
using Fenlalio.CommonLibrary.Entities.Communications;

using Fenlalio.Communication.Library.DispatcherAgent;
using System.Collections.Generic;


namespace Fenlalio.Communication.Library.TimestampServicesDispatcherAgent
{
    /// <summary>
    /// Every endpoint, certificate and option setting comes from appSettings keys that are read
    /// inside SendItem; the class keeps no fields of its own.
    /// </summary>
    public class DSTimestampServicesDispatcherAgent : DispatcherAgentBase
    {
        
        #region Public Methods

        /// <summary>
        /// When it returns, the list holds one report. The exceptions are a parse failure and a
        /// missing optional-values setting, which occur before the try and propagate to the caller.
        /// </summary>
        public override IEnumerable<DeliveryReport> SendItem(
                                                                       OutboxItem item,
                                                                       IEnumerable<CommunicationAddress> targetRecipients,
                                                                       bool isAsyncCall)
        {
            
            var deliveryReports = new List<DeliveryReport>();
            // Only the first recipient is used; any further recipients get no report.
            CommunicationAddress recipient = targetRecipients.FirstOrDefault();
            string validationMessage = null;

            // Drops exactly one leading character when the content does not begin with '<', e.g. a
            // stray character before "<data>"; a second stray character would still reach LoadXml.
            if (!item.ContentData.StartsWith("<"))
            {

                item.ContentData = item.ContentData.Remove(0, 1);

            }

            // With no recipient, no XML is parsed, no request is sent and UpdatePET is not called;
            // the error report carries a null recipient.
            if (recipient == null)
            {
                validationMessage = "No recipient specified.";
                AddErrorsToDeliveryReportList(deliveryReports, recipient, validationMessage);
            }
            else
            {
               
                Dictionary<string, string> recipientFields = recipient.Fields;

                XmlDocument xd = new XmlDocument();
                // LoadXml sits outside the try below, so malformed content throws out of SendItem
                // instead of producing a delivery report.
                xd.LoadXml(item.ContentData);

                
                // Each value is the InnerXml of a child of the data root, or null when that child
                // is absent. InnerXml keeps entity escapes such as &amp;, which the HtmlDecode
                // calls below undo. A root other than data makes xd["data"] null and throws here.
                var order = xd["data"]["order"] != null ? xd["data"]["order"].InnerXml : null;
                var value = xd["data"]["value"] != null ? xd["data"]["value"].InnerXml : null;
                var product = xd["data"]["product"] != null ? xd["data"]["product"].InnerXml : null;
                              
                var organization = xd["data"]["organization"] != null ? xd["data"]["organization"].InnerXml : null;
                var nipc = xd["data"]["nipc"] != null ? xd["data"]["nipc"].InnerXml : null;
                var email = xd["data"]["email"] != null ? xd["data"]["email"].InnerXml : null;
                var address = xd["data"]["address"] != null ? xd["data"]["address"].InnerXml : null;
                var postalcode = xd["data"]["postalcode"] != null ? xd["data"]["postalcode"].InnerXml : null;
                var city = xd["data"]["city"] != null ? xd["data"]["city"].InnerXml : null;
                var country = xd["data"]["country"] != null ? xd["data"]["country"].InnerXml : null;
                var telefone = xd["data"]["telefone"] != null ? xd["data"]["telefone"].InnerXml : null;
               
                // Values are re-encoded to ISO-8859-1 before URL encoding, so "é" goes out as %e9
                // rather than the UTF-8 pair %c3%a9.
                Encoding iso88591 = Encoding.GetEncoding("ISO-8859-1");
                Encoding utf8 = Encoding.UTF8;
                

                var content = new StringBuilder();
                // The base URL is followed directly by "?ordRef=", so the configured value must
                // not already contain a query string.
                content.Append(ConfigurationManager.AppSettings["DSTimestampServiceURL"]);
                // The "order" element is sent as the order reference and also stored as InternalId.
                // A null field is appended to "" before HtmlDecode, so a missing field leaves its
                // parameter empty.
                content.Append("?ordRef=");
                // Each value goes through HtmlDecode, then UTF-8 bytes, then conversion to
                // ISO-8859-1 bytes, then UrlEncode of those bytes; e.g. "A &amp; B" becomes "A &
                // B" and is sent as "A+%26+B".
                content.Append(HttpUtility.UrlEncode(Encoding.Convert(utf8, iso88591, utf8.GetBytes(HttpUtility.HtmlDecode(order + "")))));
                content.Append("&value=");
                content.Append(HttpUtility.UrlEncode(Encoding.Convert(utf8, iso88591, utf8.GetBytes(HttpUtility.HtmlDecode(value + "")))));
                content.Append("&prodString=");
                content.Append(HttpUtility.UrlEncode(Encoding.Convert(utf8, iso88591, utf8.GetBytes(HttpUtility.HtmlDecode(product + "")))));
                content.Append("&tsOrg=");
                content.Append(HttpUtility.UrlEncode(Encoding.Convert(utf8, iso88591, utf8.GetBytes(HttpUtility.HtmlDecode(organization + "")))));
                content.Append("&tsNIF=");
                content.Append(HttpUtility.UrlEncode(Encoding.Convert(utf8, iso88591, utf8.GetBytes(HttpUtility.HtmlDecode(nipc + "")))));
                content.Append("&tsEmail=");
                content.Append(HttpUtility.UrlEncode(Encoding.Convert(utf8, iso88591, utf8.GetBytes(HttpUtility.HtmlDecode(email + "")))));


                // Optional fields are sent only when the setting equals "false" in any letter
                // case; any other value omits them. A missing key makes ToLowerInvariant throw
                // before the try.
                if (ConfigurationManager.AppSettings["DSTimestampDisableOptionalValues"].ToLowerInvariant().CompareTo("false") == 0)
                {
                    // Unlike the six fields above, optional fields that are null or empty are
                    // skipped entirely, so no empty parameter is sent for them.
                    if (!string.IsNullOrEmpty(address))
                    {
                        content.Append("&tsAddr1=");
                        content.Append(HttpUtility.UrlEncode(Encoding.Convert(utf8, iso88591, utf8.GetBytes(HttpUtility.HtmlDecode(address)))));
                    }
                    if (!string.IsNullOrEmpty(postalcode))
                    {
                        content.Append("&tsPCode=");
                        content.Append(HttpUtility.UrlEncode(Encoding.Convert(utf8, iso88591, utf8.GetBytes(HttpUtility.HtmlDecode(postalcode)))));
                    }
                    if (!string.IsNullOrEmpty(city))
                    {
                        content.Append("&tsCity=");
                        content.Append(HttpUtility.UrlEncode(Encoding.Convert(utf8, iso88591, utf8.GetBytes(HttpUtility.HtmlDecode(city)))));
                    }
                    if (!string.IsNullOrEmpty(country))
                    {
                        content.Append("&tsCountry=");
                        content.Append(HttpUtility.UrlEncode(Encoding.Convert(utf8, iso88591, utf8.GetBytes(HttpUtility.HtmlDecode(country)))));
                    }
                    if (!string.IsNullOrEmpty(telefone))
                    {
                        content.Append("&tsTel=");
                        content.Append(HttpUtility.UrlEncode(Encoding.Convert(utf8, iso88591, utf8.GetBytes(HttpUtility.HtmlDecode(telefone)))));
                    }
                }


                // The finished URL is both the request target and, through UpdatePET, the item's
                // EventDescription.
                var urlMC = content.ToString( );

                string certificatePath = ConfigurationManager.AppSettings["DSTimestampCertificatePath"];
                string certificatePassword = ConfigurationManager.AppSettings["DSTimestampCertificatePassword"];
                string response = null;

                try
                {
                    // A wrong certificate path or password throws here and falls to the outer
                    // catch, which turns it into an error report.
                    X509Certificate cert = new X509Certificate(certificatePath, certificatePassword, X509KeyStorageFlags.Exportable);
                    HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(urlMC);
                    webRequest.Method = "GET";
                    webRequest.ContentLength = 0;
                    webRequest.ClientCertificates.Add(cert);
                    // ServicePointManager.CertificatePolicy is static, so this assignment on every
                    // call applies to all later requests in the process. It is set before
                    // GetResponse, which is where server validation happens.
                    ServicePointManager.CertificatePolicy = new TrustAllCertificatePolicy();

                    try
                    {
                        // GetResponse throws WebException for error status codes as well as for
                        // network failures; the catch below still reads the body when the server
                        // answered.
                        HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();

                        if (webResponse != null)
                        {
                            using (var buffer = new BufferedStream(webResponse.GetResponseStream()))
                            {
                                StreamReader sr = new StreamReader(buffer);
                                response = sr.ReadToEnd();
                            }
                        }
                    }
                    catch (WebException ex)
                    {

                        // An error status that carries a body is judged by that body exactly like
                        // a success, so the service's own text decides the outcome.
                        if (ex.Response != null)
                        {
                            using (var buffer = new BufferedStream(ex.Response.GetResponseStream()))
                            {
                                StreamReader sr = new StreamReader(buffer);
                                response = sr.ReadToEnd();
                            }
                        }
                        else
                        {
                            // Only when no answer arrived does the exception text become the
                            // message used in the last else.
                            validationMessage = ex.GetAllMessagesAndStackTrace();
                        }
                        LogHelper.Instance.Error(ex);
                    }

                    // Any non-empty body not starting with "-" counts as Delivered; e.g. a body of
                    // "-3" instead gives the error "Bad Result: -3".
                    if (!string.IsNullOrEmpty(response) && !response.StartsWith("-"))
                    {
                        AddSuccessToDeliveryReportList(deliveryReports, recipient, AcknowledgeTypeEnum.Delivered);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(response) && response.StartsWith("-"))
                        {
                            validationMessage = "Bad Result: " + response;
                            AddErrorsToDeliveryReportList(deliveryReports, recipient, validationMessage);
                        }
                        else
                        {
                            // Reached when the body is empty or no answer came; validationMessage
                            // is then either the exception text or, for an answer with an empty
                            // body, still null.
                            AddErrorsToDeliveryReportList(deliveryReports, recipient, validationMessage);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Covers certificate loading, request creation and anything else thrown in the
                    // try. UpdatePET still runs afterwards, possibly with a null response.
                    AddErrorsToDeliveryReportList(deliveryReports, recipient, ex.GetAllMessagesAndStackTrace());
                    LogHelper.Instance.Error(ex);
                }

                //Update the PET with external (dt, signature, hash) and internal DS interchangeID
                UpdatePET(item, order, response, urlMC);

            }



            return deliveryReports;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Copies the order as InternalId, the raw service response as ExternalId and the request
        /// URL as EventDescription, then persists them together with one Persist call.
        /// </summary>
        private void UpdatePET(OutboxItem outboxItem,string internalId, string externalId, string description)
        {
            outboxItem.InternalId = internalId;
            outboxItem.ExternalId = externalId;
            outboxItem.EventDescription = description;
            outboxItem.Persist();
        }

        #endregion
    }

    /// <summary>
    /// Despite its name, this policy accepts a server certificate only when the framework reports
    /// problem 0; any nonzero problem rejects it. Both dispatcher agents install it.
    /// </summary>
    public class TrustAllCertificatePolicy : ICertificatePolicy
    {

        public bool CheckValidationResult(ServicePoint sp, X509Certificate cert, WebRequest req,
               int problem)
        {
            return problem == 0;
        }


    }


}
