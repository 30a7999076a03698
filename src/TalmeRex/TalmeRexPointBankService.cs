/*
 * Connects a points-bank gateway to the remote SOAP loyalty service TalmeRex (called CYRABEX in
 * many identifiers). Each gateway operation arrives as an ImplementationDataObject and is
 * unwrapped by a JSON-mapping method. The typed overload then validates the input, builds an OTA
 * request object, wraps it in a SOAP envelope with credentials from app settings, posts it over
 * HTTP, deserializes the reply and maps it back into the gateway's result type. Only PointBalance,
 * AccountInfo, Demographics and RedeemPoints contact the remote service; the other operations
 * answer NOT_IMPLEMENTED. Outcomes travel as ServiceStatus objects that PopulateStatus builds from
 * pipe-separated ErrorFields strings, and the wrappers turn exceptions into statuses rather than
 * letting them reach the gateway. Each call stores the caller's event in marsEvent before anything
 * else, and each remote call brackets its HTTP exchange with a child event kept in providerEvent,
 * so later steps depend on these two shared fields.
 */
using Maritz.MMS.Entities.Core;
using Maritz.MMS.Entities.Participant;
using Maritz.MMS.Entities.PointsBank;
using Maritz.MMS.Entities.Performance;
using Maritz.MMS.Entities.Performance.Interfaces;
using MarsFramework;
using MarsFramework.Entities;
using MarsFramework.Helpers;
using MarsFramework.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using TalmeRex.TalmeRexProviderObjects.ProfileReadRS;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Net;
using System.Xml.XPath;
using TalmeRex.TalmeRexProviderObjects.PurchaseItemRS;
using TalmeRex.TalmeRexProviderObjects;
using TalmeRex.TalmeRexProviderObjects.ReadRQ;
using TalmeRex.TalmeRexProviderObjects.PurchaseItemRQ;
using TalmeRex.Helpers;
using MarsFramework.Cryptography;
using Maritz.MMS.Entities.Billing;



namespace TalmeRex
{
    /// <summary>
    /// Represents CYRABEX PointBank Service
    /// </summary>
    [Serializable]
    public class TalmeRexPointBankService : MarshalByRefObject, IPointsBankImpl, IDisposable
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        /// <summary>
        /// Event of the current gateway call, stored by each typed operation as its first step. It
        /// is the parent of provider events and supplies their client name, and validation failures
        /// and wrapper errors are logged against it. It is an instance field rewritten by every
        /// call, so two calls running at once on one instance would overwrite each other's event.
        /// </summary>
        private IEvent marsEvent;
        /// <summary>
        /// Child event for the HTTP exchange with TalmeRex. InitializeProviderEvent creates it and
        /// UpdateProviderEvent closes it, and the request and response log entries of the current
        /// remote call are written against it.
        /// </summary>
        private IEvent providerEvent;
        /// <summary>
        /// Address type labels: a profile address Type of "1", "2" or "3" is mapped to Residential,
        /// Business or Other respectively, and any other Type leaves addressType unset.
        /// </summary>
        private const string conResidential = "Residential";
        private const string conBusiness = "Business";
        private const string conOther = "Other";
        #region JsonMethodMapping
        /// <summary>
        /// PointBalance
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public PointBalanceSearchResult PointBalance(MarsFramework.Entities.ImplementationDataObject data)
        {
            // MethodData is cast with as, so a payload of another type reaches the typed overload
            // as null. ValidatePointBalanceRequest then dereferences it, and the resulting
            // exception lands in the catch below.
            try
            {
                return PointBalance(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                // Any exception from the typed overload, including rethrown validation, build or
                // mapping errors, becomes a fresh result that carries PROCESS_FAILURE, so the
                // gateway receives a result object and not the exception.
                PointBalanceSearchResult PointBalanceResponse = null;
                if (PointBalanceResponse == null)
                {
                    PointBalanceResponse = new PointBalanceSearchResult();
                }
                // These keys are substituted into the PROCESS_FAILURE detail template by
                // PopulateStatus. ErrorCode is the numeric head of the same PROCESS_FAILURE
                // string, read by GetStatusCodeFromErrorMessage.
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "TalmeRex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                PointBalanceResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                // The exception is logged against marsEvent, which holds the event stored by the
                // operation that was running when it failed.
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return PointBalanceResponse;
            }

        }

        /// <summary>
        /// AccountInfo
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public AccountInfoSearchResult AccountInfo(ImplementationDataObject data)
        {
            // Forwards to the public AccountInfo overload; a payload that is not a
            // ParticipantIdentity arrives there as null and fails in ValidateAccountInfoRequest.
            try
            {
                return AccountInfo(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                // Same fallback as the point-balance wrapper: any exception becomes an
                // AccountInfoSearchResult with status PROCESS_FAILURE and an error entry logged
                // against marsEvent.
                AccountInfoSearchResult AccountInfoResponse = null;
                if (AccountInfoResponse == null)
                {
                    AccountInfoResponse = new AccountInfoSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "TalmeRex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                AccountInfoResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return AccountInfoResponse;
            }
        }

        /// <summary>
        /// CancelPoints
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public CancelPointsSearchResult CancelPoints(ImplementationDataObject data)
        {
            try
            {
                // The typed CancelPoints only builds and logs a NOT_IMPLEMENTED result, so this
                // catch is reached only when creating that status or writing that log entry
                // throws.
                return CancelPoints(data.MethodData as CancelPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                // The fallback result has a PROCESS_FAILURE status and no other data, just as in
                // the other wrappers.
                CancelPointsSearchResult CancelPointsResponse = null;
                if (CancelPointsResponse == null)
                {
                    CancelPointsResponse = new CancelPointsSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "TalmeRex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                CancelPointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return CancelPointsResponse;
            }
        }

        /// <summary>
        /// Demographics
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public DemographicsSearchResult Demographics(ImplementationDataObject data)
        {
            try
            {
                // Forwards to the public Demographics overload, which checks both the account
                // identifier and the password before any remote call is made.
                return Demographics(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                // Exceptions rethrown from validation, request building or profile mapping in
                // Demographics end here as PROCESS_FAILURE.
                DemographicsSearchResult DemographicsResponse = null;
                if (DemographicsResponse == null)
                {
                    DemographicsResponse = new DemographicsSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "TalmeRex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                DemographicsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return DemographicsResponse;
            }
        }

        /// <summary>
        /// IssuePoints
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public IssuePointsSearchResult IssuePoints(ImplementationDataObject data)
        {
            try
            {
                // The typed IssuePoints does not contact the provider; it only returns
                // NOT_IMPLEMENTED, so this catch covers failures in status building or logging.
                return IssuePoints(data.MethodData as IssuePointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                // Fallback result for IssuePoints, carrying PROCESS_FAILURE and logged against the
                // current marsEvent.
                IssuePointsSearchResult IssuePointsResponse = null;
                if (IssuePointsResponse == null)
                {
                    IssuePointsResponse = new IssuePointsSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "TalmeRex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                IssuePointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return IssuePointsResponse;
            }
        }

        /// <summary>
        /// RedeemPoints
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public RedeemPointsSearchResult RedeemPoints(ImplementationDataObject data)
        {
            try
            {
                // RedeemPoints converts input-format errors into DATA_VALIDATION_ERROR itself;
                // every other exception it rethrows ends in the catch below.
                return RedeemPoints(data.MethodData as RedeemPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                // A failure while building the request, for example a missing order block, reaches
                // the gateway as PROCESS_FAILURE through this result.
                RedeemPointsSearchResult RedeemPointsResponse = null;
                if (RedeemPointsResponse == null)
                {
                    RedeemPointsResponse = new RedeemPointsSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "TalmeRex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                RedeemPointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return RedeemPointsResponse;
            }
        }

        //IReturnSVC
        public ReturnPointsSearchResult ReturnPoints(ImplementationDataObject data)
        {
            try
            {
                // ReturnPoints is not supported by this provider; the typed overload answers
                // NOT_IMPLEMENTED.
                return ReturnPoints(data.MethodData as ReturnPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                // Catch path for ReturnPoints, same shape as the other wrappers: a new result, a
                // PROCESS_FAILURE status and an error log entry.
                ReturnPointsSearchResult returnPointsSearchResult = null;
                if (returnPointsSearchResult == null)
                    returnPointsSearchResult = new ReturnPointsSearchResult();
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                dictionary.Add("ExternalServiceCallName", "TalmeRex");
                dictionary.Add("ErrorCode", this.GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                dictionary.Add("ErrorDescription", "ProcessingError");
                returnPointsSearchResult.status = this.PopulateStatus(ErrorFields.PROCESS_FAILURE, dictionary, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return returnPointsSearchResult;
            }
        }

        //IReverseSVC
        public ReversePointsSearchResult ReversePoints(ImplementationDataObject data)
        {
            try
            {
                // ReversePoints is not supported either; the typed overload only answers
                // NOT_IMPLEMENTED.
                return ReversePoints(data.MethodData as ReversePointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                // Catch path for ReversePoints; the result carries only the PROCESS_FAILURE
                // status.
                ReversePointsSearchResult pointsSearchResult = null;
                if (pointsSearchResult == null)
                    pointsSearchResult = new ReversePointsSearchResult();
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                dictionary.Add("ExternalServiceCallName", "TalmeRex");
                dictionary.Add("ErrorCode", this.GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                dictionary.Add("ErrorDescription", "ProcessingError");
                pointsSearchResult.status = this.PopulateStatus(ErrorFields.PROCESS_FAILURE, dictionary, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return pointsSearchResult;
            }
        }

        //ITransactionHistorySVC
        public TransactionSearchResult TransactionHistory(ImplementationDataObject data)
        {
            try
            {
                // TransactionHistory answers NOT_IMPLEMENTED; the call is routed through this
                // wrapper like the others.
                return this.TransactionHistory(data.MethodData as TransactionSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                // Catch path for TransactionHistory, producing a TransactionSearchResult with
                // PROCESS_FAILURE.
                TransactionSearchResult transactionSearchResult = null;
                if (transactionSearchResult == null)
                    transactionSearchResult = new TransactionSearchResult();
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                dictionary.Add("ExternalServiceCallName", "TalmeRex");
                dictionary.Add("ErrorCode", this.GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                dictionary.Add("ErrorDescription", "ProcessingError");
                transactionSearchResult.status = this.PopulateStatus(ErrorFields.PROCESS_FAILURE, dictionary, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return transactionSearchResult;
            }
        }

        //IHoldSVC
        public HoldPointsSearchResult HoldPoints(ImplementationDataObject data)
        {
            try
            {
                // Forwards to the private HoldPoints overload, which answers NOT_IMPLEMENTED.
                return HoldPoints(data.MethodData as HoldPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                // Catch path for HoldPoints; only the status is filled in.
                HoldPointsSearchResult holdPointsSearchResult = null;
                if (holdPointsSearchResult == null)
                    holdPointsSearchResult = new HoldPointsSearchResult();
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                dictionary.Add("ExternalServiceCallName", "TalmeRex");
                dictionary.Add("ErrorCode", this.GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                dictionary.Add("ErrorDescription", "ProcessingError");
                holdPointsSearchResult.status = this.PopulateStatus(ErrorFields.PROCESS_FAILURE, dictionary, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return holdPointsSearchResult;
            }
        }

        //IServiceCheckSVC
        public ServiceStausSearchResult ServiceStatusCheck(ImplementationDataObject data)
        {
            try
            {
                // Forwards to the private ServiceStatusCheck overload; no remote health check is
                // made, and the answer is NOT_IMPLEMENTED.
                return ServiceStatusCheck(data.MethodData as ServiceStatusCheckSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                // Catch path for the status check, producing PROCESS_FAILURE.
                ServiceStausSearchResult serviceStatusSearchResult = null;
                if (serviceStatusSearchResult == null)
                    serviceStatusSearchResult = new ServiceStausSearchResult();
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                dictionary.Add("ExternalServiceCallName", "TalmeRex");
                dictionary.Add("ErrorCode", this.GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                dictionary.Add("ErrorDescription", "ProcessingError");
                serviceStatusSearchResult.status = this.PopulateStatus(ErrorFields.PROCESS_FAILURE, dictionary, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return serviceStatusSearchResult;
            }
        }

        /// <summary>
        /// IAccountBalancesSVC
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public AccountBalancesSearchResult AccountBalances(ImplementationDataObject data)
        {
            try
            {
                // AccountBalances answers NOT_IMPLEMENTED; balance reads go through PointBalance
                // instead.
                return AccountBalances(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                // Catch path for AccountBalances, same shape as the other wrappers.
                AccountBalancesSearchResult AccountBalacneResponse = null;
                if (AccountBalacneResponse == null)
                {
                    AccountBalacneResponse = new AccountBalancesSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "TalmeRex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                AccountBalacneResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return AccountBalacneResponse;
            }
        }

        //ITransactionHistoryExtendedSVC
        public TransactionExtendedSearchResult TransactionHistoryExtended(ImplementationDataObject data)
        {
            try
            {
                // TransactionHistoryExtended answers NOT_IMPLEMENTED.
                return TransactionHistoryExtended(data.MethodData as TransactionExtendedSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                // Catch path for TransactionHistoryExtended, producing PROCESS_FAILURE.
                TransactionExtendedSearchResult transactionExtendedSearchResult = null;
                if (transactionExtendedSearchResult == null)
                    transactionExtendedSearchResult = new TransactionExtendedSearchResult();
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                dictionary.Add("ExternalServiceCallName", "TalmeRex");
                dictionary.Add("ErrorCode", this.GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                dictionary.Add("ErrorDescription", "ProcessingError");
                transactionExtendedSearchResult.status = this.PopulateStatus(ErrorFields.PROCESS_FAILURE, dictionary, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return transactionExtendedSearchResult;
            }
        }


        //IAccountBalancesByDescriptionSVC
        public AccountBalancesByDescriptionSearchResult AccountBalancesByDescription(ImplementationDataObject data)
        {
            try
            {
                // AccountBalancesByDescription answers NOT_IMPLEMENTED.
                return AccountBalancesByDescription(data.MethodData as AccountBalancesByDescriptionSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                // Catch path for AccountBalancesByDescription, producing PROCESS_FAILURE.
                AccountBalancesByDescriptionSearchResult balancesByDescriptionSearchResult = null;
                if (balancesByDescriptionSearchResult == null)
                    balancesByDescriptionSearchResult = new AccountBalancesByDescriptionSearchResult();
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                dictionary.Add("ExternalServiceCallName", "TalmeRex");
                dictionary.Add("ErrorCode", this.GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                dictionary.Add("ErrorDescription", "ProcessingError");
                balancesByDescriptionSearchResult.status = this.PopulateStatus(ErrorFields.PROCESS_FAILURE, dictionary, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return balancesByDescriptionSearchResult;
            }
        }
        #endregion

        #region CommonMethods
        /// <summary>
        /// Initialize the externalserice call here
        /// </summary>
        /// <param name="serviceCode"></param>
        /// <param name="clientName"></param>
        /// <param name="parentEvent"></param>
        /// <returns></returns>
        private IEvent InitializeEvent(string serviceCode, string clientName, IEvent parentEvent)
        {
            // Builds a child event with a new EventID and the parent's TransactionID, with the
            // ServiceID looked up from a code such as "TalmeRex.RedeemPoints". A null parentEvent
            // throws at the TransactionID assignment, and the bare rethrow passes the exception to
            // the calling Invoke method.
            IEvent talmeRexEvent = null;
            try
            {
                talmeRexEvent = new MMSEvent();
                talmeRexEvent.ParentEvent = parentEvent as MMSEvent;
                talmeRexEvent.EventID = Guid.NewGuid();
                talmeRexEvent.TransactionID = parentEvent.TransactionID;
                talmeRexEvent.ServiceID = EventServiceHelper.GetServiceIdFromServiceCode(serviceCode);
                talmeRexEvent.ClientName = clientName;
                // This start time is overwritten by each Invoke method just before the HTTP call,
                // so the recorded duration covers only the exchange with the provider.
                talmeRexEvent.StartDateTime = DateTime.Now;
                talmeRexEvent.Mode = Mode.Enabled;
            }
            catch
            {
                throw;
            }
            return talmeRexEvent;
        }

        /// <summary>
        /// provider request response logging param
        /// </summary>
        /// <param name="parentEvent"></param>
        /// <param name="operationName"></param>
        private void InitializeProviderEvent(IEvent parentEvent, string operationName)
        {
            try
            {
                // The service code becomes "TalmeRex." plus the operation, e.g.
                // "TalmeRex.BasicMemberProfile" for PointBalance or "TalmeRex.FullMemberProfile"
                // for AccountInfo and Demographics. marsEvent must already be set, because its
                // ClientName is copied into the new event.
                string serviceCode = "TalmeRex";
                this.providerEvent = InitializeEvent(serviceCode + "." + operationName, this.marsEvent.ClientName, parentEvent);
                // The event is recorded once when created; UpdateProviderEvent records it a second
                // time with an end time and an outcome.
                EventServiceHelper.CreateEvent(this.providerEvent as MMSEvent);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// TalmeRex logging param
        /// </summary>
        /// <param name="mode"></param>
        private void UpdateProviderEvent(Mode mode)
        {
            try
            {
                // Stamps the end time and the outcome (Success or Failure) and records the event
                // again. It works on whatever providerEvent holds, so InitializeProviderEvent must
                // have run earlier in the same remote call.
                this.providerEvent.EndDateTime = DateTime.Now;
                this.providerEvent.Mode = mode;
                EventServiceHelper.CreateEvent(this.providerEvent as MMSEvent);
            }
            catch
            {
                throw;
            }
        }
        #endregion

        #region PointBalance
        /// <summary>
        /// Flow: store the event, prefill the result with the caller's identity, validate, then
        /// build and send the request. A validation failure skips the remote call and returns the
        /// validation status on the prefilled result.
        /// </summary>
        private PointBalanceSearchResult PointBalance(ParticipantIdentity participantIdentity, ApplicationData appData, IEvent iEvent)
        {
            PointBalanceSearchResult pointBalanceResponse = null;
            try
            {
                // Must come first: the validation log, the provider events and the wrapper's error
                // log all read marsEvent.
                this.marsEvent = iEvent;

                pointBalanceResponse = InitializePointBalanceResponse(participantIdentity);
                OTA_ReadRQ cyrabexRequest;

                //Validate Request
                ServiceStatus requestStatus = ValidatePointBalanceRequest(participantIdentity);

                // Statuses are compared by numeric code only: the StatusCode from validation
                // against the number at the head of the SUCCESS string.
                if (requestStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    //Build TalmeRex Request
                    cyrabexRequest = BuildPointBalanceRequest(participantIdentity, appData);

                    //Process TalmeRex Request
                    ProcessPointBalanceResponse(cyrabexRequest, ref pointBalanceResponse);
                }
                else
                {
                    //Validation failure. Send back the status to the Gateway
                    pointBalanceResponse.status = requestStatus;
                }
            }
            catch
            {
                throw;
            }
            return pointBalanceResponse;
        }
        /// <summary>
        /// Process Point Balance Response
        /// </summary>
        /// <param name="cyrabexRequest"></param>
        /// <param name="pointBalanceResponse"></param>
        private void ProcessPointBalanceResponse(OTA_ReadRQ cyrabexRequest, ref PointBalanceSearchResult pointBalanceResponse)
        {
            try
            {
                ServiceStatus serviceCallStatus;
                // The out status decides the path. Any code other than SUCCESS means the HTTP
                // call, the body lookup or deserialization failed, and that status is returned
                // unchanged with no balance.
                OTA_ProfileReadRS cyrabexResponse = InvokeCYRABEXForPointBalance(cyrabexRequest, out serviceCallStatus);

                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    ProfilesType profiles = null;
                    TalmeRexProviderObjects.ProfileReadRS.ErrorsType errors = null;
                    //Response recieved from TalmeRex
                    pointBalanceResponse.participant.pointBalance = new ParticipantPointBalance();

                    if (cyrabexResponse != null)
                    {
                        if (cyrabexResponse.Items != null)
                        {
                            // Items mixes profile data and error blocks. Each item is picked by
                            // its exact runtime type, and if several of one type occur the last
                            // one wins.
                            foreach (var type in cyrabexResponse.Items)
                            {
                                if (type.GetType() == typeof(ProfilesType))
                                {
                                    profiles = type as ProfilesType;
                                }
                                else if (type.GetType() == typeof(TalmeRexProviderObjects.ProfileReadRS.ErrorsType))
                                {
                                    errors = type as TalmeRexProviderObjects.ProfileReadRS.ErrorsType;
                                }
                            }
                        }

                        // Provider errors take precedence over profile data; the profile is read
                        // only when no non-empty error list came back.
                        if ((errors != null) && (errors.Error != null) && (errors.Error.Count() > 0))
                        {
                            //Response is a failure from TalmeRex
                            pointBalanceResponse.status = GetMarsStatusFromCYRABEXResponse(errors.Error);
                        }
                        else
                        {
                            //Response is success from TalmeRex
                            var attributes = profiles.ProfileInfo[0].Profile.Customer.TPA_Extensions.Any;
                            // The membership element among the customer's TPA_Extensions carries
                            // the balance. Elements are matched by a name that contains
                            // "MemberShip", and the last match is used.
                            XmlElement member = null;
                            if ((attributes != null) && (attributes.Count() > 0))
                            {
                                foreach (var attribute in attributes)
                                {
                                    if (attribute.Name.Contains("MemberShip"))
                                    {
                                        member = attribute;
                                    }
                                }
                            }
                            // The balance is copied as the raw attribute text. Without the
                            // attribute, the balance object stays empty but the status is still
                            // SUCCESS.
                            if (member != null && member.Attributes != null && member.Attributes.Count > 0 && member.HasAttribute("PointsBalance"))
                            {
                                pointBalanceResponse.participant.pointBalance.pointBalance = member.GetAttribute("PointsBalance");
                            }
                            pointBalanceResponse.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                        }
                    }
                }
                else
                {
                    //Response is a failure if WebExceptionOccured
                    pointBalanceResponse.status = serviceCallStatus;
                }

            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="failureResponse"></param>
        /// <returns></returns>
        private ServiceStatus GetMarsStatusFromCYRABEXResponse(object[] failureResponse)
        {
            // Translates the first provider error into a gateway ServiceStatus whose only detailed
            // message is the provider's ShortText.
            ServiceStatus serviceCallStatus = null;

            TalmeRexProviderObjects.ProfileReadRS.ErrorType[] profileFailureResponse = null;
            TalmeRexProviderObjects.PurchaseItemRS.ErrorType[] purchaseItemFailureResponse = null;
            // The runtime element type of the array shows which schema produced it: the profile
            // reads pass ProfileReadRS error arrays and redemption passes PurchaseItemRS ones.
            // Null entries are dropped before use.
            if (failureResponse.GetType().GetElementType() == typeof(TalmeRexProviderObjects.ProfileReadRS.ErrorType))
            {
                profileFailureResponse = failureResponse.Where(x => x != null).Select(x => (TalmeRexProviderObjects.ProfileReadRS.ErrorType)x).ToArray();
            }
            else if (failureResponse.GetType().GetElementType() == typeof(TalmeRexProviderObjects.PurchaseItemRS.ErrorType))
            {
                purchaseItemFailureResponse = failureResponse.Where(x => x != null).Select(x => (TalmeRexProviderObjects.PurchaseItemRS.ErrorType)x).ToArray();
            }

            try
            {
                // Only the first error's Code and ShortText are used, and the profile array takes
                // precedence whenever it has entries.
                string errCode = profileFailureResponse != null && profileFailureResponse.Length > 0 ? profileFailureResponse[0].Code : purchaseItemFailureResponse[0].Code;
                string shorttext = profileFailureResponse != null && profileFailureResponse.Length > 0 ? profileFailureResponse[0].ShortText : purchaseItemFailureResponse[0].ShortText;

                // Provider codes map onto gateway ErrorFields; for example "400" or "D74" yields
                // INVALID_REQUEST, and any code not listed yields UNKNOWN_ERROR.
                switch (errCode)
                {
                    case "187":
                        // PopulateStatus with false leaves DetailedMessage as an empty collection,
                        // so this Add makes ShortText its only entry. The same holds in every case
                        // below.
                        serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, null, false);
                        serviceCallStatus.DetailedMessage.Add(shorttext);
                        break;
                    case "197":
                        serviceCallStatus = PopulateStatus(ErrorFields.UNKNOWN_ERROR, null, false);
                        serviceCallStatus.DetailedMessage.Add(shorttext);
                        break;
                    case "237":
                    case "367":
                    case "407":
                    case "A64":
                    case "A90":
                    case "448":
                        // Six provider codes share PARTICIPANT_ERROR through stacked case labels.
                        serviceCallStatus = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, null, false);
                        serviceCallStatus.DetailedMessage.Add(shorttext);
                        break;
                    case "400":
                    case "D74":
                        serviceCallStatus = PopulateStatus(ErrorFields.INVALID_REQUEST, null, false);
                        serviceCallStatus.DetailedMessage.Add(shorttext);
                        break;
                    case "297":
                        serviceCallStatus = PopulateStatus(ErrorFields.ORDER_LINEITEM_REQUIRED, null, false);
                        serviceCallStatus.DetailedMessage.Add(shorttext);
                        break;
                    case "320":
                    case "450":
                    case "536":
                        // Three codes map to DATA_VALIDATION_ERROR; the provider's text tells them
                        // apart in DetailedMessage.
                        serviceCallStatus = PopulateStatus(ErrorFields.DATA_VALIDATION_ERROR, null, false);
                        serviceCallStatus.DetailedMessage.Add(shorttext);
                        break;
                    case "321":
                        serviceCallStatus = PopulateStatus(ErrorFields.MISSING_REQUIRED_FIELD, null, false);
                        serviceCallStatus.DetailedMessage.Add(shorttext);
                        break;
                    case "710":
                    case "A57":
                        serviceCallStatus = PopulateStatus(ErrorFields.PAYMENT_POINTS_ERROR, null, false);
                        serviceCallStatus.DetailedMessage.Add(shorttext);
                        break;
                    case "E03":
                        serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, null, false);
                        serviceCallStatus.DetailedMessage.Add(shorttext);
                        break;
                    case "726":
                        serviceCallStatus = PopulateStatus(ErrorFields.PROCESS_FAILURE, null, false);
                        serviceCallStatus.DetailedMessage.Add(shorttext);
                        break;
                    default:
                        // Unknown codes are not rejected; they report UNKNOWN_ERROR and still pass
                        // the provider's ShortText on.
                        serviceCallStatus = PopulateStatus(ErrorFields.UNKNOWN_ERROR, null, false);
                        serviceCallStatus.DetailedMessage.Add(shorttext);
                        break;
                }

            }
            catch (Exception)
            {
                throw;
            }
            return serviceCallStatus;
        }
        private string ConvertObjectToString(object obj)
        {
            if (obj != null)
            {
                return obj.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="pointBalanceRequest"></param>
        /// <param name="serviceCallStatus"></param>
        /// <returns></returns>
        private OTA_ProfileReadRS InvokeCYRABEXForPointBalance(OTA_ReadRQ pointBalanceRequest, out ServiceStatus serviceCallStatus)
        {
            // Pattern shared by all four Invoke methods: the out status starts as a fresh
            // ServiceStatus. It is set to SUBSYTEM_EXCEPTION if the reply has no OTA body and to
            // TIMEOUT or SUBSYTEM_EXCEPTION by the catch blocks, and is otherwise promoted to
            // SUCCESS at the end.
            OTA_ProfileReadRS cyrabexPointBalanceResponse = null;
            string pointBalanceResponse = String.Empty;
            serviceCallStatus = new ServiceStatus();
            string uri = String.Empty;

            // A missing BasicMemberProfileUri leaves uri empty, so WebRequest.Create throws and
            // the general catch reports SUBSYTEM_EXCEPTION.
            if (ConfigurationManager.AppSettings["BasicMemberProfileUri"] != null)
            {
                uri = ConfigurationManager.AppSettings["BasicMemberProfileUri"];
            }
            try
            {
                // Order matters: the provider event must exist before the request is logged
                // against it and before UpdateProviderEvent runs, in either the success path or
                // the catch blocks.
                this.InitializeProviderEvent(this.marsEvent, "BasicMemberProfile");
                string requestBody = CreateSOAPEnvelope(pointBalanceRequest);

                // The request text is logged through MaskSensitiveInfo, which clears the elements
                // configured in SensitiveInfo before the text is logged.
                EventServiceHelper.MakeLogEntry("Sending PointBalanceRequest to TalmeRex", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, MaskSensitiveInfo(requestBody), Severity.Information);
                // Restarting the clock here keeps envelope building and logging out of the
                // recorded duration.
                this.providerEvent.StartDateTime = DateTime.Now;
                pointBalanceResponse = GetCYRABEXResponseFromRequest(pointBalanceRequest, uri, requestBody);
                // Marked Success as soon as the HTTP reply arrives. If parsing below throws, the
                // general catch records the same event again as Failure.
                this.UpdateProviderEvent(Mode.Success);
                // Looks for OTA_ProfileReadRS inside Envelope/Body. A null result means the reply
                // lacks that element, and it is reported as SUBSYTEM_EXCEPTION without
                // deserializing.
                XElement contentNode = ParseResponse(pointBalanceResponse, "PointBalance");
                if (contentNode != null)
                {
                    XmlSerializer responseSerializer = new XmlSerializer(typeof(OTA_ProfileReadRS));
                    cyrabexPointBalanceResponse = (OTA_ProfileReadRS)responseSerializer.Deserialize(contentNode.CreateReader());
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                }
                // The raw reply is logged after GetLoggingContentFromResponse. An exception there
                // is caught below and sets SUBSYTEM_EXCEPTION even if the response object was
                // already deserialized; callers check the status first and then ignore that
                // object.
                string loggingContent = GetLoggingContentFromResponse(pointBalanceResponse);

                EventServiceHelper.MakeLogEntry("Received PointBalanceResponse from TalmeRex", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, loggingContent, Severity.Information);
                // A status still at code 0 was not replaced by the missing-body branch, so it
                // becomes SUCCESS.
                if ((serviceCallStatus != null) && (serviceCallStatus.StatusCode == 0))
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                }
            }
            catch (WebException ex)
            {
                // HttpWebRequest raises WebException both for timeouts and for non-success HTTP
                // replies. Only WebExceptionStatus.Timeout maps to TIMEOUT; every other status
                // maps to SUBSYTEM_EXCEPTION.
                this.UpdateProviderEvent(Mode.Failure);
                if (ex != null && ex.Status == WebExceptionStatus.Timeout)
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                }
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
            }
            catch (Exception ex)
            {
                // Any other exception, such as malformed XML, a missing credential setting or a
                // deserialization error, is reported as SUBSYTEM_EXCEPTION and logged against the
                // provider event.
                this.UpdateProviderEvent(Mode.Failure);
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
            }
            // Null unless the body was found and deserialized; callers check the out status before
            // using it.
            return cyrabexPointBalanceResponse;
        }

        /// <summary>
        /// Selects the OTA result element inside a SOAP 1.1 Envelope/Body: OTA_ProfileReadRS for
        /// the three profile reads and OTA_PurchaseItemRS for RedeemPoints. Any other serviceType,
        /// or a reply without Envelope or Body, returns null. Text that is not XML makes
        /// XDocument.Parse throw, and the Invoke method reports that as SUBSYTEM_EXCEPTION.
        /// </summary>
        private XElement ParseResponse(string soapResponse, string serviceType)
        {
            XDocument xdoc = XDocument.Parse(soapResponse, LoadOptions.None);

            // Elements must match in namespace as well as local name, so a body element in another
            // namespace is not found and the call is reported as SUBSYTEM_EXCEPTION.
            XNamespace soapNs = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace responseNs = "http://www.opentravel.org/OTA/2003/05";
            XElement serviceResult = null;
            if (xdoc != null)
            {
                if ((serviceType == "AccountInfo") || (serviceType == "Demographics") || (serviceType == "PointBalance"))
                {
                    if (xdoc.Element(soapNs + "Envelope") != null && xdoc.Element(soapNs + "Envelope").Element(soapNs + "Body") != null)
                    {
                        serviceResult = xdoc.Element(soapNs + "Envelope").Element(soapNs + "Body").Element(responseNs + "OTA_ProfileReadRS");
                    }
                }
                else if (serviceType == "RedeemPoints")
                {
                    if (xdoc.Element(soapNs + "Envelope") != null && xdoc.Element(soapNs + "Envelope").Element(soapNs + "Body") != null)
                    {
                        serviceResult = xdoc.Element(soapNs + "Envelope").Element(soapNs + "Body").Element(responseNs + "OTA_PurchaseItemRS");
                    }
                }
            }
            return serviceResult;
        }
        /// <summary>
        /// Builds the complete request text. The credential header is created fresh on every call
        /// from app settings, so changed settings take effect on the next request.
        /// </summary>
        private string CreateSOAPEnvelope(object cyrabexRequest)
        {
            //AuthHeader object holds Credentials from Config
            authentication soapAccessInfo = new authentication();
            // UserId is plain text. A missing UserId or Password setting makes ToString throw, and
            // the calling Invoke method reports that as SUBSYTEM_EXCEPTION.
            soapAccessInfo.userid = ConfigurationManager.AppSettings["UserId"].ToString();
            // Password is stored as Base64 text. It is decoded to bytes and passed to
            // AESEncryptionDecryption.DecryptStringFromBytes_Aes, and the resulting plain text
            // goes into the header.
            Byte[] encryptedPasswordBytes = Convert.FromBase64String(ConfigurationManager.AppSettings["Password"].ToString());
            soapAccessInfo.password = AESEncryptionDecryption.DecryptStringFromBytes_Aes(encryptedPasswordBytes);

            return BuildSOAPEnvelope(cyrabexRequest, soapAccessInfo);
        }

        /// <summary>
        /// Posts the envelope as UTF-8 text/xml to uri and returns the whole reply body as one
        /// string. Exceptions propagate to the Invoke method, which classifies them.
        /// </summary>
        private string GetCYRABEXResponseFromRequest(object cyrabexRequest, string uri, string requestBody)
        {
            HttpWebRequest request = null;
            Stream stream = null;
            string responseXml = string.Empty;
            WebResponse response = null;
            StreamReader responseStream = null;
            int timeOut = 0;

            // TimeOut is read as milliseconds, the unit of HttpWebRequest.Timeout. A non-numeric
            // value makes Convert.ToInt32 throw, and the caller reports that as
            // SUBSYTEM_EXCEPTION.
            if (ConfigurationManager.AppSettings["TimeOut"] != null)
            {
                timeOut = Convert.ToInt32(ConfigurationManager.AppSettings["TimeOut"]);
            }

            try
            {
                request = (HttpWebRequest)WebRequest.Create(uri);
                byte[] bytes = Encoding.UTF8.GetBytes(requestBody);

                request.Method = "POST";
                request.ContentType = "text/xml;charset=\"utf-8\"";
                request.Accept = "text/xml";
                // Turns off the Expect: 100-continue handshake, so the body goes out with the
                // headers instead of after an interim reply.
                request.ServicePoint.Expect100Continue = false;
                // ContentLength is the byte count of the UTF-8 encoding, which is larger than the
                // string length when non-ASCII characters occur.
                request.ContentLength = bytes.Length;
                request.Timeout = timeOut;

                // The request stream must be written and closed before GetResponse is called; the
                // using block closes it.
                using (stream = request.GetRequestStream())
                {
                    //Writing request to request stream
                    stream.Write(bytes, 0, bytes.Length);
                }
                // GetResponse throws WebException for timeouts and HTTP error codes. The reply
                // body is read to the end inside the using block, which disposes the response.
                using (HttpWebResponse hws = request.GetResponse() as HttpWebResponse)
                {
                    responseXml = new StreamReader(hws.GetResponseStream()).ReadToEnd();
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
                if (responseStream != null)
                {
                    responseStream.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
            }
            return responseXml;
        }


        /// <summary>
        /// Build the complete SOAP Envelope with header
        /// </summary>
        /// <param name="cyrabexRequest">Request object defined by TalmeRex (i.e OTA_ReadRQ)</param>
        /// <param name="soapHeader">AuthHeader SOAP Header written separately</param>
        /// <returns></returns>
        private string BuildSOAPEnvelope(object cyrabexRequest, authentication soapHeader)
        {
            StringBuilder xmlRequestData = new StringBuilder();
            try
            {
                // The default namespace on Envelope puts the unprefixed Envelope, Header and Body
                // elements in the SOAP 1.1 namespace that ParseResponse also looks for in replies.
                // The xsi prefix is declared once at the root.
                xmlRequestData.Append("<Envelope xmlns=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\n");
                xmlRequestData.Append("<Header>\n");
                // Header carries the serialized authentication object and Body carries the OTA
                // request, each followed by a newline.
                xmlRequestData.Append(XmlHelper.ObjectToXml<authentication>(soapHeader) + "\n");
                xmlRequestData.Append("</Header>\n");
                xmlRequestData.Append("<Body>\n");
                xmlRequestData.Append(XmlHelper.ObjectToXml<object>(cyrabexRequest) + "\n");
                xmlRequestData.Append("</Body>\n");
                xmlRequestData.Append("</Envelope>");
            }
            catch (Exception)
            {
                throw;
            }

            return xmlRequestData.ToString();
        }
        /// <summary>
        /// Construct the CYRABEX Request for Point Balance
        /// </summary>
        /// <param name="participantIdentity">MARS Standard Message</param>
        /// <returns>OTA_ReadRQ</returns>
        private OTA_ReadRQ BuildPointBalanceRequest(ParticipantIdentity participantIdentity, ApplicationData applicationData)
        {
            // PointBalance uses a HotelReadRequest verified only by membership ID and, when
            // present, surname. No PIN is sent, unlike the AccountInfo and Demographics requests.
            OTA_ReadRQ cyrabexMemberReadRQRequest = null;
            try
            {
                //OTA_ReadRQRequest  
                cyrabexMemberReadRQRequest = new OTA_ReadRQ();
                //OTA_ReadRQReadRequests
                cyrabexMemberReadRQRequest.ReadRequests = new OTA_ReadRQReadRequests();
                //OTA_ReadRQReadRequestshotelReadRequest
                var hotelReadRequest = new OTA_ReadRQReadRequestsHotelReadRequest();
                hotelReadRequest.Verification = new VerificationType();
                VerificationTypeCustLoyalty customerInfo = new VerificationTypeCustLoyalty();
                // CustLoyalty holds exactly one entry, placed at index 0 and filled in place
                // below.
                hotelReadRequest.Verification.CustLoyalty = new VerificationTypeCustLoyalty[1];
                hotelReadRequest.Verification.CustLoyalty.SetValue(customerInfo, 0);

                // A null identity leaves MembershipID unset.
                if (participantIdentity != null)
                {
                    hotelReadRequest.Verification.CustLoyalty[0].MembershipID = participantIdentity.accountIdentifier;
                }
                // Surname is an optional application attribute; the PersonName block is added only
                // when it has text, so an empty surname is left out instead of being sent empty.
                if (applicationData != null && (applicationData.GetAttributeValueByCd("Surname") != null && !String.IsNullOrEmpty(applicationData.GetAttributeValueByCd("Surname"))))
                {
                    hotelReadRequest.Verification.PersonName = new VerificationTypePersonName();
                    hotelReadRequest.Verification.PersonName.Surname = applicationData.GetAttributeValueByCd("Surname");
                }
                // ReadRequests.Items is a one-element object array holding the hotel read request.
                cyrabexMemberReadRQRequest.ReadRequests.Items = new object[1];
                cyrabexMemberReadRQRequest.ReadRequests.Items.SetValue(hotelReadRequest, 0);
            }
            catch (Exception)
            {
                throw;
            }
            return cyrabexMemberReadRQRequest;

        }

        /// <summary>
        /// A balance read needs only accountIdentifier, and whitespace counts as missing. A null
        /// participantIdentity throws here, and the wrapper turns that into PROCESS_FAILURE.
        /// </summary>
        private ServiceStatus ValidatePointBalanceRequest(ParticipantIdentity participantIdentity)
        {
            ServiceStatus requestStatus = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(participantIdentity.accountIdentifier))
                {
                    // Passing null parameters skips placeholder substitution, so the SUCCESS
                    // detail text is used as it stands.
                    requestStatus = this.PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
                else
                {
                    requestStatus = this.PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new Dictionary<string, string>(), true);
                    // The failure is logged against marsEvent, so PointBalance must have stored
                    // the event before calling this.
                    EventServiceHelper.MakeLogEntry("PointBalance - Missing AccountIdentifier(s)", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Severity.Error);
                }
            }
            catch
            {
                throw;
            }
            return requestStatus;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <returns></returns>
        private PointBalanceSearchResult InitializePointBalanceResponse(ParticipantIdentity participantIdentity)
        {
            // Returns a result whose participant already carries the caller's identity, so a
            // validation failure still reports which account was asked about.
            PointBalanceSearchResult pointBalanceResponse = null;

            try
            {
                pointBalanceResponse = new PointBalanceSearchResult();
                pointBalanceResponse.participant = new Participant();
                if (participantIdentity != null)
                {
                    pointBalanceResponse.participant.participantIdentity = participantIdentity;
                }
            }
            catch
            {
                throw;
            }
            return pointBalanceResponse;
        }
        #endregion


        #region AccountInfo
        /// <summary>
        /// 
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <returns></returns>
        public AccountInfoSearchResult AccountInfo(ParticipantIdentity participantIdentity, ApplicationData appData, IEvent iEvent)
        {
            // Same validate, build and process flow as PointBalance. ProcessAccountInfoResponse
            // returns a new result object, so on the remote path the prefilled identity is
            // replaced by the identity read from the profile.
            AccountInfoSearchResult accountInfoResponse = null;
            try
            {
                // Stored before validation, because the validation log and the provider events all
                // read marsEvent.
                this.marsEvent = iEvent;

                accountInfoResponse = InitializeAccountInfoResponse(participantIdentity);
                OTA_ReadRQ cyrabexRequest;

                //Validate Request
                ServiceStatus requestStatus = ValidateAccountInfoRequest(participantIdentity);

                // Both the identifier and the password must be present to pass this check.
                if (requestStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    //Build TalmeRex Request
                    cyrabexRequest = BuildAccountInfoRequest(participantIdentity, appData);

                    //Process TalmeRex Request
                    accountInfoResponse = ProcessAccountInfoResponse(cyrabexRequest);
                }
                else
                {
                    // The prefilled result is returned only when validation fails, with the
                    // caller's identity still attached.
                    accountInfoResponse.status = requestStatus;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return accountInfoResponse;

        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="cyrabexAccountInfoRequest"></param>
        private AccountInfoSearchResult ProcessAccountInfoResponse(OTA_ReadRQ cyrabexAccountInfoRequest)
        {
            OTA_ProfileReadRS cyrabexAccountInfoResponse;
            ServiceStatus serviceCallStatus;
            // A fresh result is built here instead of reusing the prefilled one, so its
            // participant exists only on the success path.
            AccountInfoSearchResult accountInfoResponse = new AccountInfoSearchResult();
            try
            {
                // The status comes back through out; any non-SUCCESS code is returned on the bare
                // result without the body being read.
                cyrabexAccountInfoResponse = InvokeCYRABEXForAccountInfo(cyrabexAccountInfoRequest, out serviceCallStatus);
                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    TalmeRexProviderObjects.ProfileReadRS.ErrorsType errors = null;
                    ProfilesType profiles = null;

                    if (cyrabexAccountInfoResponse != null)
                    {
                        if (cyrabexAccountInfoResponse.Items != null)
                        {
                            foreach (var type in cyrabexAccountInfoResponse.Items)
                            {
                                if (type.GetType() == typeof(ProfilesType))
                                {
                                    profiles = type as ProfilesType;
                                }
                                else if (type.GetType() == typeof(TalmeRexProviderObjects.ProfileReadRS.ErrorsType))
                                {
                                    errors = type as TalmeRexProviderObjects.ProfileReadRS.ErrorsType;
                                }
                            }
                        }

                        // Provider errors win: the first error is translated and no profile data
                        // is mapped.
                        if ((errors != null) && (errors.Error != null) && (errors.Error.Count() > 0))
                        {
                            //Response is a failure from TalmeRex
                            accountInfoResponse.status = GetMarsStatusFromCYRABEXResponse(errors.Error);
                        }
                        else
                        {
                            //attributes
                            var attributes = profiles.ProfileInfo[0].Profile.Customer.TPA_Extensions.Any;
                            // member supplies the balance, and the TravelProfiles element supplies
                            // the e-mail address. Both are chosen by substring match on the
                            // element name, and later matches overwrite earlier ones.
                            XmlElement member = null;
                            XmlNode emailNode = null;
                            XmlElement travelProfiles = null;

                            if ((attributes != null) && (attributes.Count() > 0))
                            {
                                foreach (var attribute in attributes)
                                {
                                    if (attribute.Name.Contains("MemberShip"))
                                    {
                                        member = attribute;
                                    }
                                    if (attribute.Name.Contains("TravelProfiles"))
                                    {
                                        travelProfiles = attribute;
                                        string EmailAddressXPath = string.Empty;
                                        string xmlns = string.Empty;
                                        string xpath = string.Empty;
                                        // EmailAddressXPath has the form "namespace|path". When
                                        // the value splits into fewer than two parts, both xmlns
                                        // and xpath stay empty.
                                        if (ConfigurationManager.AppSettings["EmailAddressXPath"] != null)
                                        {
                                            EmailAddressXPath = ConfigurationManager.AppSettings["EmailAddressXPath"].ToString();
                                        }
                                        string[] EmailAddressXPathPatern = null;

                                        EmailAddressXPathPatern = EmailAddressXPath.Split('|');
                                        if (EmailAddressXPathPatern != null && (EmailAddressXPathPatern.Length >= 2))
                                        {
                                            xmlns = EmailAddressXPathPatern[0].ToString();
                                            xpath = EmailAddressXPathPatern[1].ToString();
                                        }
                                        // The reader is created only to supply a NameTable for the
                                        // namespace manager; it is never read.
                                        XmlNamespaceManager nsm = new XmlNamespaceManager(XmlReader.Create(new StringReader(travelProfiles.InnerXml)).NameTable);
                                        nsm.AddNamespace("a", xmlns);
                                        // Each path step gets the prefix a, bound to the
                                        // configured namespace; e.g. "A/B" becomes "//a:A/a:B".
                                        // The leading // makes SelectSingleNode search from the
                                        // root of the owning document, not just below
                                        // travelProfiles.
                                        xpath = xpath.Replace("/", "/a:");
                                        emailNode = travelProfiles.SelectSingleNode(@"//a:" + xpath, nsm);
                                    }
                                }
                            }

                            // The result tree is built from scratch, and every nested container is
                            // created before filling. A profile without addresses or phones
                            // therefore yields empty collections, not nulls.
                            accountInfoResponse.participant = new Participant();
                            accountInfoResponse.participant.contactInformation = new IndividualInformation();
                            accountInfoResponse.participant.contactInformation.contactInformation = new ParticipantDemographics();
                            accountInfoResponse.participant.contactInformation.contactInformation.contactName = new ContactName();
                            accountInfoResponse.participant.contactInformation.contactInformation.addresses = new Collection<Address>();
                            accountInfoResponse.participant.participantIdentity = new ParticipantIdentity();
                            accountInfoResponse.participant.pointBalance = new ParticipantPointBalance();
                            accountInfoResponse.participant.contactInformation.contactInformation.contactNumbers = new Collection<ContactNumber>();

                            //Account Balance
                            if (profiles.ProfileInfo[0].Profile.Customer.CustLoyalty[0].MembershipID != null)
                            {
                                // The identifier returned is the provider's MembershipID from the
                                // first CustLoyalty entry, not the value the caller sent.
                                accountInfoResponse.participant.participantIdentity.accountIdentifier = profiles.ProfileInfo[0].Profile.Customer.CustLoyalty[0].MembershipID;
                            }
                            if (member != null && member.Attributes != null && member.Attributes.Count > 0 && member.HasAttribute("PointsBalance"))
                            {
                                accountInfoResponse.participant.pointBalance.pointBalance = member.GetAttribute("PointsBalance");
                            }
                            //Contact Information
                            if (profiles.ProfileInfo[0].Profile.Customer.PersonName.GivenName != null && profiles.ProfileInfo[0].Profile.Customer.PersonName.GivenName.Length > 0)
                            {
                                // Only the first given name and the first middle name are used.
                                accountInfoResponse.participant.contactInformation.contactInformation.contactName.firstName = profiles.ProfileInfo[0].Profile.Customer.PersonName.GivenName[0].ToString();
                            }
                            if (profiles.ProfileInfo[0].Profile.Customer.PersonName.Surname != null)
                            {
                                accountInfoResponse.participant.contactInformation.contactInformation.contactName.lastName = profiles.ProfileInfo[0].Profile.Customer.PersonName.Surname;
                            }
                            if (profiles.ProfileInfo[0].Profile.Customer.PersonName.MiddleName != null && profiles.ProfileInfo[0].Profile.Customer.PersonName.MiddleName.Length > 0)
                            {
                                accountInfoResponse.participant.contactInformation.contactInformation.contactName.middleName = profiles.ProfileInfo[0].Profile.Customer.PersonName.MiddleName[0].ToString();
                            }

                            //Residential Address
                            if (profiles.ProfileInfo[0].Profile.Customer.Address != null && profiles.ProfileInfo[0].Profile.Customer.Address.Length > 0)
                            {
                                // Only the first address of the profile is mapped, even if several
                                // are returned.
                                Address accountInfoAddress = new Address();

                                var profileTypeAddress = profiles.ProfileInfo[0].Profile.Customer.Address;
                                if (profileTypeAddress[0].AddressLine != null)
                                {
                                    var anAddressLine = profileTypeAddress[0].AddressLine;

                                    // Up to three address lines are copied in order, and further
                                    // lines are dropped.
                                    if (anAddressLine.Length >= 1)
                                    {
                                        accountInfoAddress.addressLine1 = anAddressLine[0].ToString();
                                    }
                                    if (anAddressLine.Length >= 2)
                                    {
                                        accountInfoAddress.addressLine2 = anAddressLine[1].ToString();
                                    }
                                    if (anAddressLine.Length >= 3)
                                    {
                                        accountInfoAddress.addressLine3 = anAddressLine[2].ToString();
                                    }
                                }
                                if (!string.IsNullOrWhiteSpace(profileTypeAddress[0].CityName))
                                {
                                    accountInfoAddress.city = profileTypeAddress[0].CityName;
                                }
                                if (!string.IsNullOrWhiteSpace(profileTypeAddress[0].PostalCode))
                                {
                                    accountInfoAddress.postalCode = profileTypeAddress[0].PostalCode.ToString();
                                }
                                if (profileTypeAddress[0].StateProv != null && !string.IsNullOrWhiteSpace(profileTypeAddress[0].StateProv.StateCode))
                                {
                                    // The state code goes through GetStateCode, which maps it
                                    // through the StateCodes setting and otherwise keeps the
                                    // provider's value.
                                    accountInfoAddress.stateProvince = GetStateCode(profileTypeAddress[0].StateProv.StateCode.ToString());
                                }
                                if (profileTypeAddress[0].CountryName != null && !string.IsNullOrWhiteSpace(profileTypeAddress[0].CountryName.Code))
                                {
                                    accountInfoAddress.countryCode = profileTypeAddress[0].CountryName.Code.ToString();
                                }
                                if (!String.IsNullOrEmpty(profileTypeAddress[0].Type))
                                {
                                    // The comparison is exact and case-sensitive, and the result
                                    // is one of the three address type constants.
                                    if (String.Compare(profileTypeAddress[0].Type, "1") == 0)
                                    {
                                        accountInfoAddress.addressType = conResidential;
                                    }
                                    else if (String.Compare(profileTypeAddress[0].Type, "2") == 0)
                                    {
                                        accountInfoAddress.addressType = conBusiness;
                                    }
                                    else if (String.Compare(profileTypeAddress[0].Type, "3") == 0)
                                    {
                                        accountInfoAddress.addressType = conOther;
                                    }
                                }
                                accountInfoResponse.participant.contactInformation.contactInformation.addresses.Add(accountInfoAddress);
                            }


                            // Only the first telephone is mapped. PhoneLocationType "7" gives
                            // Home; "6" and any other value, null included, give Business.
                            if (profiles.ProfileInfo[0].Profile.Customer.Telephone != null && profiles.ProfileInfo[0].Profile.Customer.Telephone.Length > 0)
                            {
                                ContactNumber contactNumber = new ContactNumber();

                                if (!string.IsNullOrWhiteSpace(profiles.ProfileInfo[0].Profile.Customer.Telephone[0].PhoneNumber))
                                {
                                    contactNumber.phoneNumber = profiles.ProfileInfo[0].Profile.Customer.Telephone[0].PhoneNumber;
                                }
                                if (string.Compare(profiles.ProfileInfo[0].Profile.Customer.Telephone[0].PhoneLocationType, "6") == 0)
                                {
                                    contactNumber.phoneType = PhoneType.Business;
                                }
                                else if (string.Compare(profiles.ProfileInfo[0].Profile.Customer.Telephone[0].PhoneLocationType, "7") == 0)
                                {
                                    contactNumber.phoneType = PhoneType.Home;
                                }
                                else
                                {
                                    contactNumber.phoneType = PhoneType.Business;
                                }

                                accountInfoResponse.participant.contactInformation.contactInformation.contactNumbers.Add(contactNumber);
                            }
                            //Email Address
                            if (emailNode != null)
                            {
                                // The e-mail address is the text of the node found by the
                                // configured XPath; if nothing matched, emailAddress stays unset.
                                accountInfoResponse.participant.contactInformation.contactInformation.emailAddress = emailNode.InnerText;
                            }
                            // SUCCESS is set even when optional parts such as the balance, address
                            // or e-mail address were missing from the profile.
                            accountInfoResponse.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);

                        }
                    }
                }
                else
                {
                    // On transport or parse failures the Invoke status is returned on an otherwise
                    // empty result.
                    accountInfoResponse.status = serviceCallStatus;
                }
                return accountInfoResponse;
            }

            catch
            {
                throw;
            }

        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="cyrabexAccountInfoRequest"></param>
        /// <param name="serviceCallStatus"></param>
        /// <returns></returns>
        private OTA_ProfileReadRS InvokeCYRABEXForAccountInfo(OTA_ReadRQ cyrabexAccountInfoRequest, out ServiceStatus serviceCallStatus)
        {

            // Same exchange as the point-balance call, but against FullMemberProfileUri under the
            // FullMemberProfile provider event. Demographics uses the same endpoint and event
            // name.
            OTA_ProfileReadRS cyrabexAccountInfoResponse = null;
            serviceCallStatus = new ServiceStatus();
            string accountInfoResponse = string.Empty;
            string uri = string.Empty;

            if (ConfigurationManager.AppSettings["FullMemberProfileUri"] != null)
            {
                uri = ConfigurationManager.AppSettings["FullMemberProfileUri"];
            }

            try
            {
                // Creates the provider event before anything is logged or timed against it.
                this.InitializeProviderEvent(this.marsEvent, "FullMemberProfile");

                string requestBody = CreateSOAPEnvelope(cyrabexAccountInfoRequest);
                EventServiceHelper.MakeLogEntry("Sending AccountInfoRequest to TalmeRex", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, MaskSensitiveInfo(requestBody), Severity.Information);
                this.providerEvent.StartDateTime = DateTime.Now;
                accountInfoResponse = GetCYRABEXResponseFromRequest(cyrabexAccountInfoRequest, uri, requestBody);
                // Success marks only the HTTP exchange; a later parse failure re-records the event
                // as Failure in the general catch.
                this.UpdateProviderEvent(Mode.Success);
                // The serviceType "AccountInfo" selects the OTA_ProfileReadRS element of the body.
                XElement contentNode = ParseResponse(accountInfoResponse, "AccountInfo");
                if (contentNode != null)
                {
                    XmlSerializer aiSerializeresponse = new XmlSerializer(typeof(OTA_ProfileReadRS));
                    cyrabexAccountInfoResponse = (OTA_ProfileReadRS)aiSerializeresponse.Deserialize(contentNode.CreateReader());
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                }
                string loggingContent = GetLoggingContentFromResponse(accountInfoResponse);
                EventServiceHelper.MakeLogEntry("Received AccountInfoResponse from TalmeRex", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, loggingContent, Severity.Information);
                // Code 0 means neither the missing-body branch nor a catch replaced the status, so
                // the call counts as successful.
                if ((serviceCallStatus != null) && (serviceCallStatus.StatusCode == 0))
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                }
            }
            catch (WebException ex)
            {
                this.UpdateProviderEvent(Mode.Failure);
                // A timeout becomes TIMEOUT; refused connections, HTTP errors and other web
                // failures become SUBSYTEM_EXCEPTION.
                if (ex != null && ex.Status == WebExceptionStatus.Timeout)
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                }
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
            }
            catch (Exception ex)
            {
                this.UpdateProviderEvent(Mode.Failure);
                // Non-web failures, such as deserialization errors, are also reported as
                // SUBSYTEM_EXCEPTION.
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
            }
            return cyrabexAccountInfoResponse;
        }

        /// <summary>
        /// Reloads the raw reply. If its first element named success holds anything other than true
        /// (compared case-insensitively), that element's text is blanked before the whole document
        /// is returned for logging. A reply without such an element is returned unchanged, and text
        /// that is not XML makes LoadXml throw.
        /// </summary>
        private static string GetLoggingContentFromResponse(string soapResponse)
        {
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(soapResponse);
            // GetElementsByTagName matches by qualified name, and indexing an empty XmlNodeList
            // yields null instead of throwing.
            XmlNode node = xmldoc.GetElementsByTagName("success")[0];
            if (node != null && node.InnerText.ToUpper() != "TRUE")
            {
                node.InnerText = string.Empty;
            }
            return xmldoc.InnerXml;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <returns></returns>
        private OTA_ReadRQ BuildAccountInfoRequest(ParticipantIdentity participantIdentity, ApplicationData appData)
        {
            // Unlike the point-balance read, this uses a generic ReadRequest with fixed UniqueID
            // values and sends the account password as PCRPin under Verification.TPA_Extensions. A
            // surname is added when the application supplies one.
            OTA_ReadRQ cyrabexReadRQRequest = null;
            try
            {
                //OTA_ReadRQRequest  
                cyrabexReadRQRequest = new OTA_ReadRQ();
                //OTA_ReadRQReadRequests
                cyrabexReadRQRequest.ReadRequests = new OTA_ReadRQReadRequests();
                //OTA_ReadRQReadRequestsReadRequest
                var readRequest = new OTA_ReadRQReadRequestsReadRequest();
                readRequest.UniqueID = new UniqueID_Type();
                readRequest.UniqueID.Type = "00";
                readRequest.UniqueID.ID = "00";
                readRequest.Verification = new VerificationType();
                VerificationTypeCustLoyalty customerInfo = new VerificationTypeCustLoyalty();
                readRequest.Verification.CustLoyalty = new VerificationTypeCustLoyalty[1];
                // One CustLoyalty entry at index 0, filled with the membership ID below.
                readRequest.Verification.CustLoyalty.SetValue(customerInfo, 0);

                if (participantIdentity != null)
                {
                    readRequest.Verification.CustLoyalty[0].MembershipID = Convert.ToString(participantIdentity.accountIdentifier);
                    readRequest.Verification.TPA_Extensions = new TalmeRexProviderObjects.ReadRQ.TPA_ExtensionsType();
                    // The PIN is the participant's accountPassword, which validation has already
                    // required to be non-blank.
                    readRequest.Verification.TPA_Extensions.PCRPin = participantIdentity.accountPassword;
                }
                // The surname from application data is included only when it has text.
                if (appData != null && (appData.GetAttributeValueByCd("Surname") != null && !String.IsNullOrEmpty(appData.GetAttributeValueByCd("Surname"))))
                {
                    readRequest.Verification.PersonName = new VerificationTypePersonName();
                    readRequest.Verification.PersonName.Surname = appData.GetAttributeValueByCd("Surname");
                }
                cyrabexReadRQRequest.ReadRequests.Items = new object[1];
                cyrabexReadRQRequest.ReadRequests.Items.SetValue(readRequest, 0);
            }
            catch (Exception)
            {
                throw;
            }
            return cyrabexReadRQRequest;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <returns></returns>
        private ServiceStatus ValidateAccountInfoRequest(ParticipantIdentity participantIdentity)
        {
            // AccountInfo needs both the identifier and the password. A blank value in either one
            // yields PARTICIPANT_ERROR and a log entry, and the remote call is skipped.
            ServiceStatus requestStatus = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(participantIdentity.accountIdentifier) && (!string.IsNullOrWhiteSpace(participantIdentity.accountPassword)))
                {
                    requestStatus = this.PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
                else
                {
                    requestStatus = this.PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("AccountInfo - Missing AccountIdentifier(s)", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Severity.Error);
                }
            }
            catch
            {
                throw;
            }
            return requestStatus;
        }
        private AccountInfoSearchResult InitializeAccountInfoResponse(ParticipantIdentity participantIdentity)
        {
            // Prefills the result with the caller's identity for the validation-failure path; it
            // is replaced on the remote path.
            AccountInfoSearchResult accountInfoResponse = null;
            try
            {
                accountInfoResponse = new AccountInfoSearchResult();
                accountInfoResponse.participant = new Participant();
                if (participantIdentity != null)
                {
                    accountInfoResponse.participant.participantIdentity = participantIdentity;
                }
            }
            catch
            {
                throw;
            }
            return accountInfoResponse;
        }

        #endregion

        #region CancelPoints
        /// <summary>
        /// 
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public CancelPointsSearchResult CancelPoints(CancelPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // Not supported by this provider: the result carries NOT_IMPLEMENTED and is logged
            // against the caller's event, and nothing is sent to TalmeRex.
            CancelPointsSearchResult cancelPointsResponse = null;
            try
            {
                this.marsEvent = iEvent;
                cancelPointsResponse = new CancelPointsSearchResult();
                //Return a Not implemented
                cancelPointsResponse.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                // The whole result object is passed to the log entry, not a message string.
                EventServiceHelper.MakeLogEntry("CancelPointsResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, cancelPointsResponse, Severity.Information);
            }
            catch
            {
                throw;
            }
            return cancelPointsResponse;
        }
        #endregion

        #region ServiceStatusCheck
        /// <summary>
        /// 
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        private ServiceStausSearchResult ServiceStatusCheck(ServiceStatusCheckSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // No remote status check is made; the answer is always NOT_IMPLEMENTED, logged against
            // the caller's event.
            ServiceStausSearchResult serviceResponse = null;
            try
            {
                this.marsEvent = iEvent;
                serviceResponse = new ServiceStausSearchResult();
                //Return a Not implemented
                serviceResponse.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("ServiceStatusCheckResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, serviceResponse, Severity.Information);
            }
            catch
            {
                throw;
            }
            return serviceResponse;
        }
        #endregion

        #region TransactionHistory
        /// <summary>
        /// 
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public TransactionSearchResult TransactionHistory(TransactionSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // Transaction history is not read from TalmeRex; the result carries NOT_IMPLEMENTED
            // and no transactions.
            TransactionSearchResult transactionHistoryResponse = null;
            try
            {
                this.marsEvent = iEvent;
                transactionHistoryResponse = new TransactionSearchResult();
                //Return a Not implemented
                transactionHistoryResponse.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("TransactionHistoryResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, transactionHistoryResponse, Severity.Information);
            }
            catch
            {
                throw;
            }
            return transactionHistoryResponse;
        }
        #endregion

        #region ReversePoints
        /// <summary>
        /// 
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public ReversePointsSearchResult ReversePoints(ReversePointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // Reversals are not sent to the provider; this records the call and answers
            // NOT_IMPLEMENTED.
            ReversePointsSearchResult reversePointsResponse = null;
            try
            {
                this.marsEvent = iEvent;
                reversePointsResponse = new ReversePointsSearchResult();
                //Return a Not implemented
                reversePointsResponse.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("ReversePointsResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, reversePointsResponse, Severity.Information);
            }
            catch
            {
                throw;
            }
            return reversePointsResponse;
        }
        #endregion

        #region ReturnPoints
        /// <summary>
        /// 
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public ReturnPointsSearchResult ReturnPoints(ReturnPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // Returns are not sent to the provider; the result carries NOT_IMPLEMENTED.
            ReturnPointsSearchResult returnPointsResponse = null;
            try
            {
                this.marsEvent = iEvent;
                returnPointsResponse = new ReturnPointsSearchResult();
                //Return a Not implemented
                returnPointsResponse.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("ReturnPointsResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, returnPointsResponse, Severity.Information);
            }
            catch
            {
                throw;
            }
            return returnPointsResponse;
        }
        #endregion

        #region RedeemPoints
        /// <summary>
        /// 
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public RedeemPointsSearchResult RedeemPoints(RedeemPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // Flow: validate the identity, build an OTA_PurchaseItemRQ from the order, send it,
            // and map the returned certificate number back. Input-format errors raised while
            // building become DATA_VALIDATION_ERROR.
            RedeemPointsSearchResult redeemPointsResponse = null;
            ServiceStatus requestStatus;
            try
            {
                // Stored first so that validation logging and the provider event have the caller's
                // event as parent.
                this.marsEvent = iEvent;

                // Created before validation so that the catch below always has an object to place
                // a status on.
                redeemPointsResponse = InitializeRedeemPointsResponse();

                //Validate Request
                requestStatus = ValidateRedeemPointsRequest(searchOptions);

                // Only a SUCCESS code from validation leads to building and sending the purchase
                // request.
                if (requestStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    //Build TalmeRex Request
                    OTA_PurchaseItemRQ cyrabexRedeemPointsRequest = BuildRedeemPointsRequest(searchOptions, appData, iEvent);

                    //Process TalmeRex Request
                    redeemPointsResponse = ProcessRedeemPointsResponse(cyrabexRedeemPointsRequest);
                }
                else
                {
                    //Validation failure. Send back the status to the Gateway
                    redeemPointsResponse.status = requestStatus;
                }
            }
            catch (Exception ex)
            {
                // Parse failures while building the request, such as from Convert.ToInt32 or
                // float.Parse, carry the message "Input string was not in a correct format". That
                // text is matched case-insensitively after trimming and turned into
                // DATA_VALIDATION_ERROR, and any other exception is rethrown to the wrapper.
                if (ex.Message != null && ex.Message.Trim().ToLower().Contains("input string was not in a correct format"))
                {
                    // With false, DetailedMessage starts empty, so this fixed description becomes
                    // its only entry.
                    requestStatus = PopulateStatus(ErrorFields.DATA_VALIDATION_ERROR, null, false);
                    requestStatus.DetailedMessage.Add("ErrorDescription: Invalid Input Type Received");
                    EventServiceHelper.MakeLogEntry("RedeemPoints - Invalid Input", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                    // The pre-created result carries the status, so the gateway receives a result
                    // instead of the exception.
                    redeemPointsResponse.status = requestStatus;
                    return redeemPointsResponse;
                }
                throw;
            }
            return redeemPointsResponse;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="cyrabexRedeemPointsRequest"></param>
        private RedeemPointsSearchResult ProcessRedeemPointsResponse(OTA_PurchaseItemRQ cyrabexRedeemPointsRequest)
        {
            ServiceStatus serviceCallStatus;
            OTA_PurchaseItemRS cyrabexRedeemPointsResponse;
            // A fresh result is built for the remote path, and RedeemPoints returns it in place of
            // the pre-created one.
            RedeemPointsSearchResult redeemPointsResponse = new RedeemPointsSearchResult();
            try
            {

                // Any non-SUCCESS status from the exchange is returned on the bare result without
                // the body being read.
                cyrabexRedeemPointsResponse = InvokeCYRABEXForRedeemPoints(cyrabexRedeemPointsRequest, out serviceCallStatus);

                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {

                    TalmeRexProviderObjects.PurchaseItemRS.ErrorsType errors = null;
                    OTA_PurchaseItemRSPurchaseItemInfo redeemOTAResponse = null;

                    if (cyrabexRedeemPointsResponse != null)
                    {
                        if (cyrabexRedeemPointsResponse.Items != null)
                        {
                            // Items holds an ErrorsType block or the PurchaseItemInfo, picked by
                            // exact runtime type; the last item of each type wins.
                            foreach (var type in cyrabexRedeemPointsResponse.Items)
                            {
                                if (type.GetType() == typeof(TalmeRexProviderObjects.PurchaseItemRS.ErrorsType))
                                {
                                    errors = type as TalmeRexProviderObjects.PurchaseItemRS.ErrorsType;
                                }
                                else if (type.GetType() == typeof(OTA_PurchaseItemRSPurchaseItemInfo))
                                {
                                    redeemOTAResponse = type as OTA_PurchaseItemRSPurchaseItemInfo;
                                }
                            }
                        }


                        // Any error entry means failure, and the first one is translated by
                        // GetMarsStatusFromCYRABEXResponse.
                        if ((errors != null) && (errors.Error.Count() > 0))
                        {
                            //Response is a failure from TalmeRex
                            redeemPointsResponse.status = GetMarsStatusFromCYRABEXResponse(errors.Error);
                        }
                        else
                        {
                            //Response is success from TalmeRex
                            redeemPointsResponse.transactionInformation = new TransactionInformation();
                            // The certificate number from the returned loyalty-redemption payment
                            // block becomes the transaction reference code passed back to the
                            // gateway.
                            if ((redeemOTAResponse.PaymentInformation.Item as TalmeRexProviderObjects.PurchaseItemRS.PaymentFormTypeLoyaltyRedemption).CertificateNumber != null)
                            {
                                redeemPointsResponse.transactionInformation.transactionReferenceCode = (redeemOTAResponse.PaymentInformation.Item as TalmeRexProviderObjects.PurchaseItemRS.PaymentFormTypeLoyaltyRedemption).CertificateNumber;
                            }
                            // SUCCESS here is built with null parameters, so its template is used
                            // without substitution.
                            redeemPointsResponse.status = PopulateStatus(ErrorFields.SUCCESS, null, true);
                        }
                    }
                }
                else
                {
                    //Response is a failure if WebExceptionOccured
                    redeemPointsResponse.status = serviceCallStatus;
                }
                return redeemPointsResponse;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Same exchange pattern as the profile reads, sent to RedeemPointsUri under the
        /// RedeemPoints provider event, with the body read as OTA_PurchaseItemRS.
        /// </summary>
        private OTA_PurchaseItemRS InvokeCYRABEXForRedeemPoints(OTA_PurchaseItemRQ cyrabexRedeemPointsRequest, out ServiceStatus serviceCallStatus)
        {

            OTA_PurchaseItemRS cyrabexPurchaseItemResponse = null;
            string rawResponse = string.Empty;
            serviceCallStatus = new ServiceStatus();
            string uri = string.Empty;

            // A missing RedeemPointsUri leaves uri empty, so the request cannot be created and the
            // general catch reports SUBSYTEM_EXCEPTION.
            if (ConfigurationManager.AppSettings["RedeemPointsUri"] != null)
            {
                uri = ConfigurationManager.AppSettings["RedeemPointsUri"];
            }

            try
            {
                this.InitializeProviderEvent(this.marsEvent, "RedeemPoints");

                string requestBody = CreateSOAPEnvelope(cyrabexRedeemPointsRequest);
                EventServiceHelper.MakeLogEntry("Sending RedeemPoints request to TalmeRex", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, MaskSensitiveInfo(requestBody), Severity.Information);


                this.providerEvent.StartDateTime = DateTime.Now;
                rawResponse = GetCYRABEXResponseFromRequest(cyrabexRedeemPointsRequest, uri, requestBody);
                this.UpdateProviderEvent(Mode.Success);
                // The serviceType "RedeemPoints" selects OTA_PurchaseItemRS from the body.
                XElement contentNode = ParseResponse(rawResponse, "RedeemPoints");
                if (contentNode != null)
                {
                    XmlSerializer responseSerializer = new XmlSerializer(typeof(OTA_PurchaseItemRS));
                    cyrabexPurchaseItemResponse = (OTA_PurchaseItemRS)responseSerializer.Deserialize(contentNode.CreateReader());
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                }
                string loggingContent = GetLoggingContentFromResponse(rawResponse);

                EventServiceHelper.MakeLogEntry("Received RedeemPoints Response from TalmeRex", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, loggingContent, Severity.Information);
                // Code 0 at this point means the body was found and deserialized, so the call
                // becomes SUCCESS.
                if ((serviceCallStatus != null) && (serviceCallStatus.StatusCode == 0))
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                }
            }
            catch (WebException ex)
            {
                this.UpdateProviderEvent(Mode.Failure);
                // A timeout is reported as TIMEOUT; other web failures, including HTTP error
                // replies, as SUBSYTEM_EXCEPTION.
                if (ex != null && ex.Status == WebExceptionStatus.Timeout)
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                }
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
            }
            catch (Exception ex)
            {
                this.UpdateProviderEvent(Mode.Failure);
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
            }
            return cyrabexPurchaseItemResponse;
        }

        /// <summary>
        /// Fills in POS with fixed requestor values, the member PIN and order reference, the
        /// payment total and redemption quantity, then one LineItem per order line as selected in
        /// the loop.
        /// </summary>
        private OTA_PurchaseItemRQ BuildRedeemPointsRequest(RedeemPointsSearchOptions searchOptions, ApplicationData applicationData, IEvent iEvent)
        {
            OTA_PurchaseItemRQ cyrabexPurchaseItemRequest = null;
            // Declared once per request and read again for each line, so every line uses the same
            // conversion rate.
            decimal conversionRate = 0;
            try
            {
                TalmeRex.TalmeRexProviderObjects.LineItem cyrabexLineItem;
                var cyrabexLineItems = new List<TalmeRex.TalmeRexProviderObjects.LineItem>();

                if (searchOptions != null)
                {

                    //Initialize OTA_PurchaseItemRQ
                    cyrabexPurchaseItemRequest = new OTA_PurchaseItemRQ();

                    //Initialize POS
                    cyrabexPurchaseItemRequest.POS = new POS();
                    cyrabexPurchaseItemRequest.POS.Source = new TalmeRexProviderObjects.Source();
                    cyrabexPurchaseItemRequest.POS.Source.RequestorID = new RequestorID();
                    // The requestor ID, type and URL are fixed in code, not read from
                    // configuration.
                    cyrabexPurchaseItemRequest.POS.Source.RequestorID.ID = "YOUR_REQUESTOR_ID";
                    cyrabexPurchaseItemRequest.POS.Source.RequestorID.Type = "18";
                    cyrabexPurchaseItemRequest.POS.Source.RequestorID.URL = "http://requestor.example";

                    //Initilalize TPA_Extensions
                    cyrabexPurchaseItemRequest.TPA_Extensions = new TalmeRex.TalmeRexProviderObjects.PurchaseItemRQ.TPA_ExtensionsType();
                    cyrabexPurchaseItemRequest.TPA_Extensions.Member = new TalmeRex.TalmeRexProviderObjects.Member();
                    // The PIN is the participant's accountPassword, which validation has already
                    // required to be non-blank.
                    cyrabexPurchaseItemRequest.TPA_Extensions.Member.Pin = searchOptions.participantIdentity.accountPassword;
                    cyrabexPurchaseItemRequest.TPA_Extensions.Order = new TalmeRex.TalmeRexProviderObjects.Order();
                    // A missing redemptionDetails or orderInformation block throws here.
                    // RedeemPoints rethrows that exception to the wrapper, since its message does
                    // not match the format check.
                    cyrabexPurchaseItemRequest.TPA_Extensions.Order.OrderReferenceNumber = searchOptions.redemptionDetails.orderInformation.currentOrderId;

                    //Initialize Payment
                    cyrabexPurchaseItemRequest.PaymentInformation = new TalmeRex.TalmeRexProviderObjects.PurchaseItemRQ.PaymentDetailType();
                    cyrabexPurchaseItemRequest.PaymentInformation.PaymentAmount = new TalmeRex.TalmeRexProviderObjects.PurchaseItemRQ.PaymentDetailTypePaymentAmount();
                    // A null orderTotalAmount is sent as zero.
                    cyrabexPurchaseItemRequest.PaymentInformation.PaymentAmount.Amount = searchOptions.redemptionDetails.orderInformation.orderTotalAmount.HasValue ? Convert.ToDecimal(searchOptions.redemptionDetails.orderInformation.orderTotalAmount) : decimal.Zero;
                    cyrabexPurchaseItemRequest.PaymentInformation.Item = new TalmeRex.TalmeRexProviderObjects.PurchaseItemRQ.PaymentFormTypeLoyaltyRedemption();
                    (cyrabexPurchaseItemRequest.PaymentInformation.Item as TalmeRex.TalmeRexProviderObjects.PurchaseItemRQ.PaymentFormTypeLoyaltyRedemption).RedemptionQuantity = searchOptions.redemptionDetails.redemptionInformation.pointAmount.ToString();
                    (cyrabexPurchaseItemRequest.PaymentInformation.Item as TalmeRex.TalmeRexProviderObjects.PurchaseItemRQ.PaymentFormTypeLoyaltyRedemption).MemberNumber = Convert.ToString(searchOptions.participantIdentity.accountIdentifier);

                    if (searchOptions.redemptionDetails.items != null && searchOptions.redemptionDetails.items.Count > 0)
                    {
                        // processedList records the order line numbers already emitted, so each
                        // order line yields at most one LineItem.
                        List<string> processedList = new List<string>();

                        foreach (Maritz.MMS.Entities.PointsBank.Item item in searchOptions.redemptionDetails.items)
                        {
                            //Line without any P_DELSELL component
                            if (searchOptions.redemptionDetails.items.Where(ita => (ita.pricingInformation.billableComponents.Any(bc => bc.componentName == "P_DELSELL") && ita.itemInformation.orderItemLineNumber == item.itemInformation.orderItemLineNumber)).GroupBy(ita => ita.itemInformation.orderItemLineNumber, ita => 1, (orderItemLineNumber, grouped) => new { lineItemCount = grouped.Count() }).Select(ol => ol.lineItemCount).FirstOrDefault() == 0)
                            {
                                //Skip the item if its line has been added to the request once already.
                                if (processedList.Any(vl => vl == item.itemInformation.orderItemLineNumber))
                                    continue;
                                else
                                    processedList.Add(item.itemInformation.orderItemLineNumber);
                            }
                            else //line with a P_DELSELL component: only that item is sent
                            {
                                // On a line that has P_DELSELL items, items without one are
                                // skipped, as are further P_DELSELL items once the line has been
                                // recorded.
                                if (!(item.pricingInformation.billableComponents.Any(bc => bc.componentName == "P_DELSELL")) || processedList.Any(vl => vl == item.itemInformation.orderItemLineNumber))
                                {
                                    continue;
                                }
                                else
                                    processedList.Add(item.itemInformation.orderItemLineNumber);
                            }

                            // AwardLongDescription is cut to 59 characters and
                            // AwardShortDescription to 30. For example, a 75-character description
                            // yields its first 59 and its first 30 characters, and an empty
                            // description leaves both unset.
                            cyrabexLineItem = new TalmeRex.TalmeRexProviderObjects.LineItem();
                            if (!string.IsNullOrEmpty(item.catalogInformation.catalogItemDescription))
                            {
                                //Ensure TalmeRex standards are adhered to.
                                if (item.catalogInformation.catalogItemDescription.Length > 59)
                                {
                                    cyrabexLineItem.AwardLongDescription = item.catalogInformation.catalogItemDescription.Substring(0, 59);
                                }
                                else
                                {
                                    cyrabexLineItem.AwardLongDescription = item.catalogInformation.catalogItemDescription;
                                }
                                if (item.catalogInformation.catalogItemDescription.Length > 30)
                                {
                                    cyrabexLineItem.AwardShortDescription = item.catalogInformation.catalogItemDescription.Substring(0, 30);
                                }
                                else
                                {
                                    cyrabexLineItem.AwardShortDescription = item.catalogInformation.catalogItemDescription;
                                }
                            }
                            // If quantity holds text that Convert.ToInt32 cannot read, it throws
                            // the format error that RedeemPoints turns into DATA_VALIDATION_ERROR.
                            cyrabexLineItem.Quantity = Convert.ToInt32(item.itemInformation.quantity);
                            cyrabexLineItem.LineItemNumber = item.itemInformation.orderItemLineNumber;
                            // Costs are set only when the item has billable components; otherwise
                            // AwardPointsCost and CompanyCost keep their defaults.
                            if ((item.pricingInformation != null) && (item.pricingInformation.billableComponents != null) && (item.pricingInformation.billableComponents.Count > 0))
                            {
                                decimal awardpointcost = 0;
                                // Each amount is parsed from the value of its billable component.
                                // A missing component (empty string) or an unparsable value
                                // becomes zero.
                                decimal delselAmount = decimal.TryParse(getBillableComponentValue(item.pricingInformation.billableComponents, "P_DELSELL"), out delselAmount) ? delselAmount : decimal.Zero;
                                decimal unitAmount = decimal.TryParse(getBillableComponentValue(item.pricingInformation.billableComponents, "C_ITEMSELL"), out unitAmount) ? unitAmount : decimal.Zero;
                                decimal salesTax = decimal.TryParse(getBillableComponentValue(item.pricingInformation.billableComponents, "C_SALESTAX"), out salesTax) ? salesTax : decimal.Zero;
                                decimal shippingAmount = decimal.TryParse(getBillableComponentValue(item.pricingInformation.billableComponents, "C_SHIPPING"), out shippingAmount) ? shippingAmount : decimal.Zero;
                                decimal redemptionFee = decimal.TryParse(getBillableComponentValue(item.pricingInformation.billableComponents, "C_RDMPTFEE"), out redemptionFee) ? redemptionFee : decimal.Zero;

                                // The point cost is the P_DELSELL amount, and the company cost is
                                // that amount times conversionRate from redeemParms. Example:
                                // P_DELSELL "1200" and conversionRate "0.01" give AwardPointsCost
                                // 1200 and CompanyCost 12. Without redeemParms the rate stays 0,
                                // so CompanyCost is 0.
                                awardpointcost = delselAmount;
                                if ((searchOptions.redemptionDetails.redemptionInformation != null) && (searchOptions.redemptionDetails.redemptionInformation.redeemParms != null) && (searchOptions.redemptionDetails.redemptionInformation.redeemParms.Count > 0))
                                {
                                    conversionRate = decimal.TryParse(getAccountParmValue(searchOptions.redemptionDetails.redemptionInformation.redeemParms, "conversionRate"), out conversionRate) ? conversionRate : decimal.Zero;
                                }
                                // The decimal amounts are converted to float through their string
                                // form.
                                cyrabexLineItem.AwardPointsCost = float.Parse(awardpointcost.ToString());
                                cyrabexLineItem.CompanyCost = float.Parse((awardpointcost * conversionRate).ToString());
                            }
                            // AwardID, AwardType and CatalogID come from application attributes
                            // and are the same for every line item.
                            if (applicationData != null)
                            {
                                cyrabexLineItem.AwardID = applicationData.GetAttributeValueByCd("AwardID");
                                cyrabexLineItem.AwardType = applicationData.GetAttributeValueByCd("AwardType");
                                cyrabexLineItem.CatalogID = applicationData.GetAttributeValueByCd("CatalogID");
                            }
                            cyrabexLineItems.Add(cyrabexLineItem);
                        }
                    }
                }

                // The collected line items are attached after the loop; an order with no items
                // sends an empty array.
                cyrabexPurchaseItemRequest.TPA_Extensions.Order.LineItems = cyrabexLineItems.ToArray();
            }
            catch (Exception)
            {
                throw;
            }
            return cyrabexPurchaseItemRequest;
        }

        /// <summary>
        /// Redemption needs both the identifier and the password. A null searchOptions or
        /// participantIdentity throws here, and RedeemPoints passes that exception on to the
        /// wrapper, which reports PROCESS_FAILURE.
        /// </summary>
        private ServiceStatus ValidateRedeemPointsRequest(RedeemPointsSearchOptions searchOptions)
        {
            ServiceStatus requestStatus = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(searchOptions.participantIdentity.accountIdentifier) && (!string.IsNullOrWhiteSpace(searchOptions.participantIdentity.accountPassword)))
                {
                    requestStatus = this.PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
                else
                {
                    requestStatus = this.PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new Dictionary<string, string>(), true);
                    // Logged against marsEvent, which RedeemPoints set before calling this.
                    EventServiceHelper.MakeLogEntry("RedeemPoints - Missing AccountIdentifier(s)", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Severity.Error);
                }
            }
            catch
            {
                throw;
            }
            return requestStatus;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private RedeemPointsSearchResult InitializeRedeemPointsResponse()
        {
            // Creates an empty result up front so that RedeemPoints' catch has an object to attach
            // a status to.
            RedeemPointsSearchResult redeemPointsResponse = null;
            try
            {
                redeemPointsResponse = new RedeemPointsSearchResult();
            }
            catch
            {
                throw;
            }
            return redeemPointsResponse;
        }
        #endregion

        #region IssuePoints
        /// <summary>
        /// 
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public IssuePointsSearchResult IssuePoints(IssuePointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // Points issuance is not sent to TalmeRex; the result carries NOT_IMPLEMENTED and is
            // logged.
            IssuePointsSearchResult issuePointsResponse = null;
            try
            {
                this.marsEvent = iEvent;

                issuePointsResponse = new IssuePointsSearchResult();
                //Return a Not implemented
                issuePointsResponse.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("IssuePointsResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, issuePointsResponse, Severity.Information);
            }
            catch
            {
                throw;
            }
            return issuePointsResponse;
        }
        #endregion

        #region Demographics
        /// <summary>
        /// 
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public DemographicsSearchResult Demographics(ParticipantIdentity participantIdentity, ApplicationData appData, IEvent iEvent)
        {
            // Validate, build and process as in AccountInfo. On the remote path, the result of
            // ProcessDemographicsResponse replaces the prefilled one.
            DemographicsSearchResult getDemographicsResponse = null;
            OTA_ReadRQ getDemographicsRequest = null;
            try
            {
                // Stored first, because validation logging and the provider event read it.
                this.marsEvent = iEvent;
                getDemographicsResponse = InitializeDemographicsResponse(participantIdentity);
                ServiceStatus requestStatus = ValidateDemographicsRequest(participantIdentity);
                // A non-SUCCESS validation code returns the prefilled result with that status, and
                // no request is built.
                if (requestStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    getDemographicsRequest = BuildDemographicsRequest(participantIdentity, appData);
                    getDemographicsResponse = ProcessDemographicsResponse(getDemographicsRequest);
                }
                else
                {
                    getDemographicsResponse.status = requestStatus;
                }
            }
            catch
            {
                throw;
            }
            return getDemographicsResponse;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="pParticipantInfoRequest"></param>
        private DemographicsSearchResult ProcessDemographicsResponse(OTA_ReadRQ pParticipantInfoRequest)
        {
            ServiceStatus serviceCallStatus;
            OTA_ProfileReadRS cyrabexUserInformationResponse;
            // The remote path builds its own result; the prefilled result from
            // InitializeDemographicsResponse is not used here.
            DemographicsSearchResult demographicsResponse = new DemographicsSearchResult();
            try
            {
                // A non-SUCCESS out status is returned as it stands and the body is not read.
                cyrabexUserInformationResponse = InvokeCYRABEXForDemographics(pParticipantInfoRequest, out serviceCallStatus);
                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    ProfilesType profiles = null;
                    TalmeRexProviderObjects.ProfileReadRS.ErrorsType errors = null;
                    if (cyrabexUserInformationResponse != null)
                    {
                        if (cyrabexUserInformationResponse.Items != null)
                        {
                            foreach (var type in cyrabexUserInformationResponse.Items)
                            {
                                if (type.GetType() == typeof(ProfilesType))
                                {
                                    profiles = type as ProfilesType;
                                }
                                else if (type.GetType() == typeof(TalmeRexProviderObjects.ProfileReadRS.ErrorsType))
                                {
                                    errors = type as TalmeRexProviderObjects.ProfileReadRS.ErrorsType;
                                }
                            }
                        }

                        // Provider errors take precedence over profile data.
                        if ((errors != null) && (errors.Error != null) && (errors.Error.Count() > 0))
                        {
                            //Response is a failure from TalmeRex
                            demographicsResponse.status = GetMarsStatusFromCYRABEXResponse(errors.Error);
                        }
                        else
                        {

                            // Unlike AccountInfo, this takes the e-mail address from
                            // Customer.Email[0] rather than from a configured XPath over
                            // TravelProfiles.
                            ProfileType profile = profiles.ProfileInfo[0].Profile;
                            //Get extensions - membership element contains the balance
                            var attributes = profiles.ProfileInfo[0].Profile.Customer.TPA_Extensions.Any;
                            // The membership element, matched by a name containing "MemberShip"
                            // with the last match winning, carries the PointsBalance attribute.
                            XmlElement member = null;
                            if ((attributes != null) && (attributes.Count() > 0))
                            {
                                foreach (var attribute in attributes)
                                {
                                    if (attribute.Name.Contains("MemberShip"))
                                    {
                                        member = attribute;
                                    }
                                }
                            }

                            // Every nested container is created before filling, so missing profile
                            // parts show up as empty values, not nulls.
                            demographicsResponse.participant = new Participant();
                            demographicsResponse.participant.contactInformation = new IndividualInformation();
                            demographicsResponse.participant.contactInformation.contactInformation = new ParticipantDemographics();
                            demographicsResponse.participant.contactInformation.contactInformation.contactName = new ContactName();
                            demographicsResponse.participant.contactInformation.contactInformation.addresses = new Collection<Address>();
                            demographicsResponse.participant.participantIdentity = new ParticipantIdentity();
                            demographicsResponse.participant.pointBalance = new ParticipantPointBalance();
                            if (member != null && member.Attributes != null && member.Attributes.Count > 0 && member.HasAttribute("PointsBalance"))
                            {
                                demographicsResponse.participant.pointBalance.pointBalance = member.GetAttribute("PointsBalance");
                            }
                            //Email Address
                            if (profile.Customer.Email != null && profile.Customer.Email.Length > 0)
                            {
                                // Only the first e-mail entry is used.
                                demographicsResponse.participant.contactInformation.contactInformation.emailAddress = profile.Customer.Email[0].ToString();
                            }
                            //First Name Last Name Middle Name

                            if (profile.Customer.PersonName.GivenName != null && profile.Customer.PersonName.GivenName.Length > 0)
                            {
                                // Only the first given name is used.
                                demographicsResponse.participant.contactInformation.contactInformation.contactName.firstName = profile.Customer.PersonName.GivenName[0].ToString();
                            }
                            if (profile.Customer.PersonName.Surname != null)
                            {
                                demographicsResponse.participant.contactInformation.contactInformation.contactName.lastName = profile.Customer.PersonName.Surname.ToString();
                            }
                            if (profile.Customer.PersonName.MiddleName != null && profile.Customer.PersonName.MiddleName.Length > 0)
                            {
                                demographicsResponse.participant.contactInformation.contactInformation.contactName.middleName = profile.Customer.PersonName.MiddleName[0].ToString();
                            }

                            //Residential Address
                            demographicsResponse.participant.contactInformation.contactInformation.contactNumbers = new Collection<ContactNumber>();
                            if (profile.Customer.Address != null && profile.Customer.Address.Length > 0)
                            {
                                // Only the first address is mapped; up to three lines, city,
                                // postal code, mapped state code, country code and type are
                                // copied.
                                Address resAddress = new Address();
                                if (profile.Customer.Address[0].AddressLine != null)
                                {
                                    if (profile.Customer.Address[0].AddressLine.Length >= 1)
                                    { resAddress.addressLine1 = profile.Customer.Address[0].AddressLine[0].ToString(); }
                                    if (profile.Customer.Address[0].AddressLine.Length >= 2)
                                    { resAddress.addressLine2 = profile.Customer.Address[0].AddressLine[1]; }
                                    if (profile.Customer.Address[0].AddressLine.Length >= 3)
                                    { resAddress.addressLine3 = profile.Customer.Address[0].AddressLine[2]; }
                                }
                                if (!string.IsNullOrWhiteSpace(profile.Customer.Address[0].CityName))
                                {
                                    resAddress.city = profile.Customer.Address[0].CityName;
                                }
                                if (!string.IsNullOrWhiteSpace(profile.Customer.Address[0].PostalCode))
                                {
                                    resAddress.postalCode = profile.Customer.Address[0].PostalCode;
                                }
                                if (profile.Customer.Address[0].StateProv != null && !string.IsNullOrWhiteSpace(profile.Customer.Address[0].StateProv.StateCode))
                                {
                                    // The state code is mapped through the StateCodes setting by
                                    // GetStateCode when that setting has an entry for it.
                                    resAddress.stateProvince = GetStateCode(profile.Customer.Address[0].StateProv.StateCode);
                                }
                                if (profile.Customer.Address[0].CountryName != null && !string.IsNullOrWhiteSpace(profile.Customer.Address[0].CountryName.Code))
                                {
                                    resAddress.countryCode = profile.Customer.Address[0].CountryName.Code;
                                }
                                if (!String.IsNullOrEmpty(profile.Customer.Address[0].Type))
                                {
                                    if (String.Compare(profile.Customer.Address[0].Type, "1") == 0)
                                    {
                                        resAddress.addressType = conResidential;
                                    }
                                    else if (String.Compare(profile.Customer.Address[0].Type, "2") == 0)
                                    {
                                        resAddress.addressType = conBusiness;
                                    }
                                    else if (String.Compare(profile.Customer.Address[0].Type, "3") == 0)
                                    {
                                        resAddress.addressType = conOther;
                                    }
                                }
                                demographicsResponse.participant.contactInformation.contactInformation.addresses.Add(resAddress);
                            }
                            // Phone Numbers

                            if (profile.Customer.Telephone != null && profile.Customer.Telephone.Length > 0)
                            {
                                // Only the first telephone is used. PhoneLocationType "7" gives
                                // Home, and "6" or any other value gives Business, whatever this
                                // variable's name suggests.
                                ContactNumber homeNumber = new ContactNumber();
                                if (!string.IsNullOrWhiteSpace(profile.Customer.Telephone[0].PhoneNumber))
                                {
                                    homeNumber.phoneNumber = profile.Customer.Telephone[0].PhoneNumber;
                                }
                                if (string.Compare(profile.Customer.Telephone[0].PhoneLocationType, "6") == 0)
                                {
                                    homeNumber.phoneType = PhoneType.Business;
                                }
                                else if (string.Compare(profile.Customer.Telephone[0].PhoneLocationType, "7") == 0)
                                {
                                    homeNumber.phoneType = PhoneType.Home;
                                }
                                else
                                {
                                    homeNumber.phoneType = PhoneType.Business;
                                }
                                demographicsResponse.participant.contactInformation.contactInformation.contactNumbers.Add(homeNumber);
                            }
                            // SUCCESS is set even when optional profile parts were absent.
                            demographicsResponse.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                        }
                    }
                }
                else
                {
                    //Response is a failure if WebExceptionOccured
                    demographicsResponse.status = serviceCallStatus;
                }
                return demographicsResponse;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="getDemographicsRequest"></param>
        /// <param name="serviceCallStatus"></param>
        /// <returns></returns>
        private OTA_ProfileReadRS InvokeCYRABEXForDemographics(OTA_ReadRQ getDemographicsRequest, out ServiceStatus serviceCallStatus)
        {
            // Same endpoint and provider event name as AccountInfo (FullMemberProfileUri,
            // FullMemberProfile); only the log texts and the serviceType passed to ParseResponse
            // differ.
            OTA_ProfileReadRS cyrabexGetDemographicsResponse = null;
            serviceCallStatus = new ServiceStatus();
            string getDemographicsResponse = string.Empty;
            string uri = string.Empty;

            if (ConfigurationManager.AppSettings["FullMemberProfileUri"] != null)
            {
                uri = ConfigurationManager.AppSettings["FullMemberProfileUri"];
            }

            try
            {
                // The provider event must exist before the request is logged and timed against it.
                this.InitializeProviderEvent(this.marsEvent, "FullMemberProfile");

                string requestBody = CreateSOAPEnvelope(getDemographicsRequest);
                EventServiceHelper.MakeLogEntry("Sending UserInformationRequest to CYRABEX", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, MaskSensitiveInfo(requestBody), Severity.Information);

                this.providerEvent.StartDateTime = DateTime.Now;
                getDemographicsResponse = GetCYRABEXResponseFromRequest(getDemographicsRequest, uri, requestBody);
                this.UpdateProviderEvent(Mode.Success);

                // The serviceType "Demographics" selects OTA_ProfileReadRS from the body.
                XElement contentNode = ParseResponse(getDemographicsResponse, "Demographics");
                if (contentNode != null)
                {
                    XmlSerializer miSerializeresponse = new XmlSerializer(typeof(OTA_ProfileReadRS));
                    cyrabexGetDemographicsResponse = (OTA_ProfileReadRS)miSerializeresponse.Deserialize(contentNode.CreateReader());
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                }

                string loggingContent = GetLoggingContentFromResponse(getDemographicsResponse);
                EventServiceHelper.MakeLogEntry("Received UserInformationResponse from CYRABEX", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, loggingContent, Severity.Information);

                // Code 0 means the body was found and deserialized, so the call is promoted to
                // SUCCESS.
                if ((serviceCallStatus != null) && (serviceCallStatus.StatusCode == 0))
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                }
            }
            catch (WebException ex)
            {
                this.UpdateProviderEvent(Mode.Failure);
                // A timeout maps to TIMEOUT and every other web failure to SUBSYTEM_EXCEPTION.
                if (ex != null && ex.Status == WebExceptionStatus.Timeout)
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                }
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
            }
            catch (Exception ex)
            {
                this.UpdateProviderEvent(Mode.Failure);
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Error);
            }
            return cyrabexGetDemographicsResponse;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <returns></returns>
        private OTA_ReadRQ BuildDemographicsRequest(ParticipantIdentity participantIdentity, ApplicationData appData)
        {
            // Same ReadRequest shape as BuildAccountInfoRequest (fixed UniqueID values,
            // MembershipID and PCRPin) but without the optional surname.
            OTA_ReadRQ cyrabexReadRQRequest = null;
            try
            {
                //OTA_ReadRQRequest  
                cyrabexReadRQRequest = new OTA_ReadRQ();
                //OTA_ReadRQReadRequests
                cyrabexReadRQRequest.ReadRequests = new OTA_ReadRQReadRequests();
                //OTA_ReadRQReadRequestsReadRequest
                var readRequest = new OTA_ReadRQReadRequestsReadRequest();
                readRequest.UniqueID = new UniqueID_Type();
                readRequest.UniqueID.Type = "00";
                readRequest.UniqueID.ID = "00";
                readRequest.Verification = new VerificationType();
                VerificationTypeCustLoyalty customerInfo = new VerificationTypeCustLoyalty();
                readRequest.Verification.CustLoyalty = new VerificationTypeCustLoyalty[1];
                readRequest.Verification.CustLoyalty.SetValue(customerInfo, 0);

                if (participantIdentity != null)
                {
                    readRequest.Verification.CustLoyalty[0].MembershipID = Convert.ToString(participantIdentity.accountIdentifier);
                    readRequest.Verification.TPA_Extensions = new TalmeRexProviderObjects.ReadRQ.TPA_ExtensionsType();
                    // The account password goes out as the PIN under Verification.TPA_Extensions.
                    readRequest.Verification.TPA_Extensions.PCRPin = participantIdentity.accountPassword;
                }
                cyrabexReadRQRequest.ReadRequests.Items = new object[1];
                cyrabexReadRQRequest.ReadRequests.Items.SetValue(readRequest, 0);
            }
            catch (Exception)
            {
                throw;
            }
            return cyrabexReadRQRequest;
        }

        /// <summary>
        /// Demographics needs both the identifier and the password. A blank value in either one
        /// yields PARTICIPANT_ERROR and a log entry, and a null identity throws to the wrapper.
        /// </summary>
        private ServiceStatus ValidateDemographicsRequest(ParticipantIdentity participantIdentity)
        {
            ServiceStatus requestStatus = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(participantIdentity.accountIdentifier) && (!string.IsNullOrWhiteSpace(participantIdentity.accountPassword)))
                {
                    requestStatus = this.PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
                else
                {
                    requestStatus = this.PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("Demographics - Missing AccountIdentifier(s)", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Severity.Error);
                }
            }
            catch
            {
                throw;
            }
            return requestStatus;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <returns></returns>
        private DemographicsSearchResult InitializeDemographicsResponse(ParticipantIdentity participantIdentity)
        {
            // Prefills the result with the caller's identity; it is returned only when validation
            // fails.
            DemographicsSearchResult getDemographicsResponse = null;
            try
            {
                getDemographicsResponse = new DemographicsSearchResult();
                getDemographicsResponse.participant = new Participant();
                if (participantIdentity != null)
                {
                    getDemographicsResponse.participant.participantIdentity = participantIdentity;
                }
            }
            catch
            {
                throw;
            }
            return getDemographicsResponse;
        }
        #endregion

        #region HoldPoints
        /// <summary>
        /// 
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        private HoldPointsSearchResult HoldPoints(HoldPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // Point holds are not supported; the result carries NOT_IMPLEMENTED and is logged.
            HoldPointsSearchResult holdPointsResponse = null;
            try
            {
                this.marsEvent = iEvent;
                holdPointsResponse = new HoldPointsSearchResult();
                //Return a Not implemented
                holdPointsResponse.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("HoldPointsResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, holdPointsResponse, Severity.Information);
            }
            catch
            {
                throw;
            }
            return holdPointsResponse;
        }
        #endregion

        # region AccountBalance
        /// <summary>
        /// 
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public AccountBalancesSearchResult AccountBalances(ParticipantIdentity participantIdentity, ApplicationData appData, IEvent iEvent)
        {
            // Multi-account balances are not read; the result carries NOT_IMPLEMENTED and is
            // logged against the caller's event.
            AccountBalancesSearchResult accountBalResponse = null;
            try
            {
                this.marsEvent = iEvent;
                accountBalResponse = new AccountBalancesSearchResult();
                //Return a Not implemented
                accountBalResponse.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("AccountBalancesResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, accountBalResponse, Severity.Information);
            }
            catch
            {
                throw;
            }
            return accountBalResponse;

        }
        #endregion

        #region TransactionHistoryExtended
        /// <summary>
        /// 
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public TransactionExtendedSearchResult TransactionHistoryExtended(TransactionExtendedSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // Extended history is not read from the provider; the result carries NOT_IMPLEMENTED.
            TransactionExtendedSearchResult transactionHistoryExtendedResponse = null;
            try
            {
                this.marsEvent = iEvent;
                transactionHistoryExtendedResponse = new TransactionExtendedSearchResult();
                //Return a Not implemented
                transactionHistoryExtendedResponse.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("TransactionHistoryExtendedResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, transactionHistoryExtendedResponse, Severity.Information);
            }
            catch
            {
                throw;
            }
            return transactionHistoryExtendedResponse;
        }
        #endregion

        #region AccountBalancesByDescription
        /// <summary>
        /// 
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public AccountBalancesByDescriptionSearchResult AccountBalancesByDescription(AccountBalancesByDescriptionSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // Balances by description are not supported; the result carries NOT_IMPLEMENTED and is
            // logged.
            AccountBalancesByDescriptionSearchResult accountBalByDesResponse = null;
            try
            {
                this.marsEvent = iEvent;
                accountBalByDesResponse = new AccountBalancesByDescriptionSearchResult();
                //Return a Not implemented
                accountBalByDesResponse.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("AccountBalancesByDescriptionResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, accountBalByDesResponse, Severity.Information);
            }
            catch
            {
                throw;
            }
            return accountBalByDesResponse;
        }
        #endregion

        #region ErrorHandling
        /// <summary>
        /// Populates ServiceStatus Value as appropriate for SOAP Envelope
        /// </summary>
        /// <param name="errorMessage">Containing the error code and Detailed Message</param>
        /// <param name="parameters">Insert Dynamic Content here</param>
        /// <param name="populateDetailedMessage">Whether to populate the Detailed Message Field</param>
        /// <returns></returns>
        private ServiceStatus PopulateStatus(string errorMessage, Dictionary<string, string> parameters, bool populateDetailedMessage)
        {
            // errorMessage is a pipe-separated "code|detail|statusMessage" string. Parts 0 and 2
            // are always read, and part 1 is read when populateDetailedMessage is true, so a
            // string with fewer than three parts throws IndexOutOfRangeException.
            int statusCode = 0;
            string detailedMessage;
            ServiceStatus requestStatus = null;
            try
            {
                requestStatus = new ServiceStatus();
                // DetailedMessage always starts as an empty collection, so callers can Add to it
                // even when populateDetailedMessage is false.
                requestStatus.DetailedMessage = new System.Collections.ObjectModel.Collection<string>();
                string[] errorProperties = errorMessage.Split('|');
                if (errorProperties.Length > 0)
                {
                    // A code part that is not numeric becomes 0.
                    requestStatus.StatusCode = int.TryParse(errorProperties[0], out statusCode) ? statusCode : 0;

                    if (populateDetailedMessage)
                    {
                        detailedMessage = errorProperties[1];

                        if (parameters != null)
                        {
                            foreach (KeyValuePair<string, string> pair in parameters)
                            {
                                // Each key is replaced by its value wherever it occurs in the
                                // template, and then braces are stripped. For example, a detail
                                // "{ErrorCode} failed" with ErrorCode mapped to "500" becomes
                                // "{500} failed" and then "500 failed".
                                detailedMessage = detailedMessage.Replace(string.Format("{0}", pair.Key), pair.Value);
                                detailedMessage = detailedMessage.Replace("{", "");
                                detailedMessage = detailedMessage.Replace("}", "");
                            }
                        }
                        requestStatus.DetailedMessage.Add(detailedMessage);
                    }
                    requestStatus.StatusMessage = errorProperties[2];
                }
            }
            catch
            {
                throw;
            }

            return requestStatus;
        }

        /// <summary>
        /// Builds the status through the three-argument overload and then adds the given
        /// DisplayMessage.
        /// </summary>
        private ServiceStatus PopulateStatus(string errorMessage, Dictionary<string, string> parameters, bool populateDetailedMessage, string displayMessage)
        {
            ServiceStatus status = null;
            try
            {
                status = PopulateStatus(errorMessage, parameters, populateDetailedMessage);
                status.DisplayMessage = displayMessage;
            }
            catch
            {
                throw;
            }
            return status;
        }
        /// <summary>
        /// Obtains Status Code from the error message
        /// </summary>
        /// <param name="errorMessage">Contains Error Code</param>
        /// <returns>long statuscode</returns>
        private long GetStatusCodeFromErrorMessage(string errorMessage)
        {
            // Returns the number before the first pipe; for example, "12|x|y" gives 12. Null,
            // whitespace or non-numeric input gives 0, and callers compare this against
            // ServiceStatus.StatusCode.
            long statusCode = 0;

            try
            {
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    String[] errorProperties = errorMessage.Split('|');
                    if (errorProperties.Length > 0)
                    {
                        long.TryParse(errorProperties[0], out statusCode);
                    }
                }
            }
            catch
            {
                throw;
            }

            return statusCode;
        }

        /// <summary>
        /// Looks up a parameter by name case-insensitively, upper-casing both sides and skipping
        /// entries with a null name. It returns the first match's parmValue, or null when nothing
        /// matches.
        /// </summary>
        private String getAccountParmValue(Collection<AccountParm> parms, String parmName)
        {
            String returnValue = null;
            var filteredParms = parms.Where(ap => ((ap.parmName != null) && (ap.parmName.ToUpper() == parmName.ToUpper())));
            if (filteredParms.Count() != 0)
                returnValue = filteredParms.ElementAt(0).parmValue;
            return returnValue;
        }

        /// <summary>
        /// Returns the value of the first component whose upper-cased name equals componentName, or
        /// an empty string when none does. componentName itself is not upper-cased, so callers must
        /// pass upper-case names, as the P_ and C_ names used here are.
        /// </summary>
        private String getBillableComponentValue(Collection<BillableComponent> billableComponents, String componentName)
        {
            String rValue = "";
            var bcValues = billableComponents.Where(ap => ((ap.componentName != null) && (ap.componentName.ToUpper() == componentName)));
            if (bcValues.Count() != 0)
                return bcValues.ElementAt(0).componentValue;
            return rValue;
        }


        #endregion

        #region Security Obfuscation

        /// <summary>
        /// Returns a copy of a request envelope with configured elements emptied, used only for log
        /// entries; the text actually sent is never changed.
        /// </summary>
        private string MaskSensitiveInfo(string message)
        {
            string sensitiveinfo = String.Empty;
            string[] tags = null;
            string[] eachtag = null;
            string nameSpace = String.Empty;
            string XPath = String.Empty;
            int unitDepth = 0;
            string maskedXML = String.Empty;
            XElement xml;
            XmlNamespaceManager xmlNameSpaceMngr;
            string unitMethod = String.Empty;

            try
            {
                if (!String.IsNullOrWhiteSpace(message))
                {
                    try
                    {
                        // Text that is not XML is returned unmasked.
                        xml = XElement.Parse(message);
                    }
                    catch
                    {
                        return message;
                    }
                    // The reader is used only for its NameTable, which seeds the namespace
                    // manager.
                    XmlReader xmlReader = XmlReader.Create(new StringReader(message));
                    // SensitiveInfo is a ';'-separated list of rules, each of the form
                    // "namespace|path|depth|method". Rules with fewer than four parts or a
                    // non-numeric depth are ignored.
                    if (ConfigurationManager.AppSettings["SensitiveInfo"] != null)
                    {
                        sensitiveinfo = ConfigurationManager.AppSettings["SensitiveInfo"].ToString();
                    }
                    if (!String.IsNullOrWhiteSpace(sensitiveinfo) && xmlReader != null)
                    {
                        xmlNameSpaceMngr = new XmlNamespaceManager(xmlReader.NameTable);
                        tags = sensitiveinfo.Split(';');

                        if (tags != null && tags.Length > 0)
                        {
                            foreach (string eachtagdatacollection in tags)
                            {
                                eachtag = eachtagdatacollection.Split('|');
                                if (eachtag != null && eachtag.Length > 3)
                                {
                                    nameSpace = eachtag[0].ToString();
                                    XPath = eachtag[1].ToString();
                                    String unitdepthvalue = eachtag[2].ToString();
                                    unitMethod = eachtag[3].ToString();

                                    if (Int32.TryParse(unitdepthvalue, out unitDepth))
                                    {
                                        xmlNameSpaceMngr.AddNamespace("a", nameSpace);
                                        // Same prefixing as the e-mail lookup: a path "A/B"
                                        // becomes "//a:A/a:B", with a bound to the rule's
                                        // namespace, so matching elements anywhere in the document
                                        // are found.
                                        XPath = XPath.Replace("/", "/a:");
                                        IEnumerable<XElement> unvaryingnodes = xml.XPathSelectElements("//a:" + XPath, xmlNameSpaceMngr);
                                        if (unvaryingnodes != null)
                                        {
                                            // Matches are kept only at the given depth, counted as
                                            // the element plus its ancestors: Envelope is 1,
                                            // Header and Body are 2, the request root is 3, and so
                                            // on. One path can therefore target a single nesting
                                            // level.
                                            foreach (XElement item in from xe in unvaryingnodes where xe.AncestorsAndSelf().Count().Equals(unitDepth) select xe)
                                            {
                                                // CLEAR is the only method acted on; rules with any
                                                // other method leave the node unchanged.
                                                if (item != null && unitMethod == "CLEAR")
                                                {
                                                    Clear(item);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The masked document is returned re-serialized by XElement, so its
                        // formatting can differ from the text actually sent.
                        maskedXML = xml.ToString();
                    }
                }
            }
            catch
            {
            }
            // Exceptions during masking are swallowed, and the current value of maskedXML is
            // returned.
            return maskedXML;
        }

        /// <summary>
        /// Setting Value replaces all child content with empty text, so nested elements under a
        /// cleared node are removed too.
        /// </summary>
        private void Clear(XElement node)
        {
            if (node != null)
            {
                node.Value = String.Empty;
            }
        }

        #endregion

        #region sensitiveData
        /// <summary>
        /// StateCodes holds "NAME:CODE" pairs separated by '|'; for example, "TEXAS:TX|OHIO:OH"
        /// maps "texas" to "TX". Keys compare case-insensitively through ToUpper, later duplicates
        /// overwrite earlier ones, and pairs without exactly one colon are ignored. With no setting
        /// or no match, the input is returned as given.
        /// </summary>
        private string GetStateCode(string stateName)
        {
            string statecodes = "";
            if (ConfigurationManager.AppSettings["StateCodes"] != null)
            {
            statecodes = ConfigurationManager.AppSettings["StateCodes"];
            }
            else
            {
                return stateName;
            }

            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            string[] pairs = statecodes.Split('|');
            foreach (string pair in pairs)
            {
                if (!string.IsNullOrEmpty(pair))
                {
                    string[] keyValue = pair.Split(':');
                    if (keyValue.Length == 2)
                    {
                        dictionary[keyValue[0].ToUpper()] = keyValue[1];
                    }
                }
            }
            string StateCode;
            // The dictionary is rebuilt from the setting on every call; only the looked-up name is
            // upper-cased here, matching the upper-cased keys.
            if (dictionary.TryGetValue(stateName.ToUpper(), out StateCode))
            {
                return StateCode;
            }
            return stateName;
        }
        #endregion
        #region Dispose
        /// <summary>
        /// 
        /// </summary>
        ~TalmeRexPointBankService()
        {
            // The finalizer passes false, following the usual dispose pattern.
            Dispose(false);
        }


        /// <summary>
        /// 
        /// </summary>
        public void Dispose()
        {
            // An explicit Dispose runs Dispose(true) and then suppresses finalization, so the
            // finalizer does not run for this instance afterwards.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="disposeManagedResources"></param>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            // The flag makes repeated calls no-ops.
            if (!disposed)
            {
                disposed = true;
            }
        }

        private bool disposed = false;
        #endregion
    }
}
