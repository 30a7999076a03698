using System;
using System.Collections.Generic;
using Maritz.MMS.Entities.Core;
using Maritz.MMS.Entities.Performance;
using MarsFramework;
using MarsFramework.Entities;
using Xunit;

namespace TalmeRex.Tests
{
    public class UnsupportedOperationsTests
    {
        [Fact]
        public void OperationsTheProviderLacksAnswerNotImplemented()
        {
            var data = new ImplementationDataObject { iEvent = new MMSEvent { EventID = Guid.NewGuid() } };
            using (var service = new TalmeRexPointBankService())
            {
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
                string[] notImplemented = ErrorFields.NOT_IMPLEMENTED.Split('|');
                foreach (var status in statuses)
                {
                    Assert.True(int.Parse(notImplemented[0]) == status.Value.StatusCode, status.Key);
                    Assert.Equal(notImplemented[2], status.Value.StatusMessage);
                }
            }
        }
    }
}
