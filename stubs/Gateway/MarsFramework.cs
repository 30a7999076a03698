// Stand-in for the gateway's MarsFramework library, which cannot be had here: only the members that
// TalmeRexPointBankService calls, each doing the work its name says (log lines on standard error,
// AES decryption with this stand-in's own key, the error-field strings, application data look-ups).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Maritz.MMS.Entities.Performance;
using Maritz.MMS.Entities.Performance.Interfaces;
using Maritz.MMS.Entities.PointsBank;
using MarsFramework.Entities;

namespace MarsFramework
{
    /// <summary>
    /// Gateway status strings: code|detailed message|status message
    /// </summary>
    public static class ErrorFields
    {
        public const string SUCCESS = "200|Request processed successfully|Success";
        public const string PROCESS_FAILURE = "500|{ExternalServiceCallName} call failed with error {ErrorCode}: {ErrorDescription}|Process Failure";
        public const string SUBSYTEM_EXCEPTION = "502|The points provider could not be reached or gave no readable answer|Subsystem Exception";
        public const string UNKNOWN_ERROR = "520|The points provider returned an unknown error|Unknown Error";
        public const string PARTICIPANT_ERROR = "404|The participant is missing or not known|Participant Error";
        public const string INVALID_REQUEST = "400|The request is not valid|Invalid Request";
        public const string ORDER_LINEITEM_REQUIRED = "422|At least one order line item is required|Order Line Item Required";
        public const string DATA_VALIDATION_ERROR = "412|A value of the request is not valid|Data Validation Error";
        public const string MISSING_REQUIRED_FIELD = "411|A required field is missing|Missing Required Field";
        public const string PAYMENT_POINTS_ERROR = "402|The participant has not enough points|Payment Points Error";
        public const string TIMEOUT = "504|The points provider did not answer in time|Timeout";
        public const string NOT_IMPLEMENTED = "501|The points bank does not support this operation|Not Implemented";
    }

    public enum Severity
    {
        Information,
        Error
    }
}

namespace MarsFramework.Entities
{
    /// <summary>
    /// What the gateway hands to each operation
    /// </summary>
    public class ImplementationDataObject
    {
        public object MethodData { get; set; }
        public ApplicationData appData { get; set; }
        public IEvent iEvent { get; set; }
    }

    /// <summary>
    /// The client application's attributes, by code
    /// </summary>
    public class ApplicationData
    {
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

        public string GetAttributeValueByCd(string cd)
        {
            string value;
            return Attributes.TryGetValue(cd, out value) ? value : null;
        }
    }
}

namespace MarsFramework.Helpers
{
    /// <summary>
    /// Writes each log entry and event as one line to standard error
    /// </summary>
    public static class EventServiceHelper
    {
        private static readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private static readonly Dictionary<string, int> serviceIds = new Dictionary<string, int>();

        public static void MakeLogEntry(string title, IEvent iEvent, Exception ex, string appDomain, Severity severity)
        {
            Write(severity, title, iEvent, appDomain, ex.ToString());
        }

        public static void MakeLogEntry(string title, IEvent iEvent, string appDomain, object content, Severity severity)
        {
            Write(severity, title, iEvent, appDomain, content as string ?? serializer.Serialize(content));
        }

        public static void CreateEvent(MMSEvent mmsEvent)
        {
            Console.Error.WriteLine("Event {0} parent={1} transaction={2} service={3} client={4} start={5:o} end={6:o} mode={7}",
                mmsEvent.EventID, mmsEvent.ParentEvent?.EventID, mmsEvent.TransactionID, mmsEvent.ServiceID,
                mmsEvent.ClientName, mmsEvent.StartDateTime, mmsEvent.EndDateTime, mmsEvent.Mode);
        }

        /// <summary>
        /// Gives each service code its own id, the same for the same code
        /// </summary>
        public static int GetServiceIdFromServiceCode(string serviceCode)
        {
            lock (serviceIds)
            {
                int serviceId;
                if (!serviceIds.TryGetValue(serviceCode, out serviceId))
                {
                    serviceId = serviceIds.Count + 1;
                    serviceIds.Add(serviceCode, serviceId);
                }
                return serviceId;
            }
        }

        private static void Write(Severity severity, string title, IEvent iEvent, string appDomain, string text)
        {
            Console.Error.WriteLine("{0} {1} [{2}] event={3}: {4}", severity, title, appDomain, iEvent?.EventID,
                text.Replace("\r", "").Replace("\n", " "));
        }
    }
}

namespace MarsFramework.Cryptography
{
    /// <summary>
    /// AES (CBC, PKCS7) with this stand-in's own key and IV
    /// </summary>
    public static class AESEncryptionDecryption
    {
        private static readonly byte[] key = Encoding.ASCII.GetBytes("TalmeRexGatewayStandInAesKey2026");
        private static readonly byte[] iv = Encoding.ASCII.GetBytes("StandInAesIV2026");

        public static string DecryptStringFromBytes_Aes(byte[] cipherText)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(key, iv))
            using (CryptoStream stream = new CryptoStream(new MemoryStream(cipherText), decryptor, CryptoStreamMode.Read))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}

namespace MarsFramework.Interfaces
{
    /// <summary>
    /// The operations the gateway calls on a points bank
    /// </summary>
    public interface IPointsBankImpl
    {
        PointBalanceSearchResult PointBalance(ImplementationDataObject data);
        AccountInfoSearchResult AccountInfo(ImplementationDataObject data);
        CancelPointsSearchResult CancelPoints(ImplementationDataObject data);
        DemographicsSearchResult Demographics(ImplementationDataObject data);
        IssuePointsSearchResult IssuePoints(ImplementationDataObject data);
        RedeemPointsSearchResult RedeemPoints(ImplementationDataObject data);
        ReturnPointsSearchResult ReturnPoints(ImplementationDataObject data);
        ReversePointsSearchResult ReversePoints(ImplementationDataObject data);
        TransactionSearchResult TransactionHistory(ImplementationDataObject data);
        HoldPointsSearchResult HoldPoints(ImplementationDataObject data);
        ServiceStausSearchResult ServiceStatusCheck(ImplementationDataObject data);
        AccountBalancesSearchResult AccountBalances(ImplementationDataObject data);
        TransactionExtendedSearchResult TransactionHistoryExtended(ImplementationDataObject data);
        AccountBalancesByDescriptionSearchResult AccountBalancesByDescription(ImplementationDataObject data);
    }
}
