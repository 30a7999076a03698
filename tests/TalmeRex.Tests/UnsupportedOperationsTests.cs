/*
 * Calls each operation the provider lacks, using null method data, and checks that every one
 * answers NOT_IMPLEMENTED. None of them needs valid input or a running provider to reach that
 * status.
 */
using System.Collections.Generic;
using Maritz.MMS.Entities.Core;
using MarsFramework;
using Xunit;

namespace TalmeRex.Tests
{
    public class UnsupportedOperationsTests
    {
        [Fact]
        public void OperationsTheProviderLacksAnswerNotImplemented()
        {
            var data = Gateway.Call(null);
            // The service is disposed when the checks end.
            using (var service = new TalmeRexPointBankService())
            {
                // Keyed by operation name, so a failing Assert.All item shows which operation
                // returned the wrong status.
                var statuses = new Dictionary<string, ServiceStatus>
                {
                    { "CancelPoints", service.CancelPoints(data).status },
                    { "IssuePoints", service.IssuePoints(data).status },
                    { "ReturnPoints", service.ReturnPoints(data).status },
                    { "ReversePoints", service.ReversePoints(data).status },
                    { "TransactionHistory", service.TransactionHistory(data).status },
                    { "HoldPoints", service.HoldPoints(data).status },
                    { "ServiceStatusCheck", service.ServiceStatusCheck(data).status },
                    { "AccountBalances", service.AccountBalances(data).status },
                    { "TransactionHistoryExtended", service.TransactionHistoryExtended(data).status },
                    { "AccountBalancesByDescription", service.AccountBalancesByDescription(data).status },
                };
                Assert.All(statuses, status => Gateway.AssertStatus(ErrorFields.NOT_IMPLEMENTED, status.Value));
            }
        }
    }
}
