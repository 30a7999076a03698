/*
 * Shared helpers for the tests. Gateway builds the ImplementationDataObject that an operation
 * receives, along with redemption options and order items. It also checks a ServiceStatus against
 * an error-field string and captures what an action writes to standard error. ProviderFixture
 * starts the provider server as a separate process on the authority of ProviderUri and kills it
 * when disposed.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Maritz.MMS.Entities.Billing;
using Maritz.MMS.Entities.Core;
using Maritz.MMS.Entities.Participant;
using Maritz.MMS.Entities.Performance;
using Maritz.MMS.Entities.PointsBank;
using MarsFramework.Entities;
using Xunit;

// Tests read and replace standard error and share the provider's port: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalmeRex.Tests
{
    /// <summary>
    /// What the gateway does around each call, as the tests need it
    /// </summary>
    internal static class Gateway
    {
        /// <summary>
        /// Read once, when Gateway is first used; if the BasicMemberProfileUri setting is missing,
        /// new Uri(null) throws, and the type initializer fails.
        /// </summary>
        public static readonly Uri ProviderUri = new Uri(ConfigurationManager.AppSettings["BasicMemberProfileUri"]);

        /// <summary>
        /// Each appData item is split at '=', and only the first two pieces are used: "a=b=c"
        /// stores "b" under "a", and an item without '=' throws IndexOutOfRangeException. A
        /// repeated code keeps its last value.
        /// </summary>
        public static ImplementationDataObject Call(object methodData, params string[] appData)
        {
            ApplicationData applicationData = new ApplicationData();
            foreach (string pair in appData)
            {
                applicationData.Attributes[pair.Split('=')[0]] = pair.Split('=')[1];
            }
            return new ImplementationDataObject
            {
                MethodData = methodData,
                appData = applicationData,
                iEvent = new MMSEvent { EventID = Guid.NewGuid(), TransactionID = Guid.NewGuid(), ClientName = "Tests", StartDateTime = DateTime.Now }
            };
        }

        /// <summary>
        /// errorField has the form "code|detailed message|status message". Only the code and the
        /// status message are compared: "404|...|Participant Error" expects StatusCode 404 and
        /// StatusMessage "Participant Error".
        /// </summary>
        public static void AssertStatus(string errorField, ServiceStatus status)
        {
            Assert.Equal(errorField.Split('|')[2], status.StatusMessage);
            Assert.Equal(int.Parse(errorField.Split('|')[0]), status.StatusCode);
        }

        /// <summary>
        /// Runs the action and returns what it logged on standard error
        /// </summary>
        public static string Log(Action action)
        {
            // The previous writer is restored in finally, so an action that throws does not leave
            // Console.Error redirected; the exception still propagates, and nothing is returned.
            TextWriter error = Console.Error;
            StringWriter log = new StringWriter();
            Console.SetError(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(error);
            }
            return log.ToString();
        }

        /// <summary>
        /// Each call gets a new order id such as "ORD-" plus six hex characters, a fixed order
        /// total of 10 and one conversionRate parameter of "0.01". With no items, the collection is
        /// empty.
        /// </summary>
        public static RedeemPointsSearchOptions Redemption(string id, string pin, decimal points, params Item[] items)
        {
            return new RedeemPointsSearchOptions
            {
                participantIdentity = new ParticipantIdentity { accountIdentifier = id, accountPassword = pin },
                redemptionDetails = new RedemptionDetails
                {
                    orderInformation = new OrderInformation { currentOrderId = "ORD-" + Guid.NewGuid().ToString("N").Substring(0, 6), orderTotalAmount = 10m },
                    redemptionInformation = new RedemptionInformation
                    {
                        pointAmount = points,
                        redeemParms = new Collection<AccountParm> { new AccountParm { parmName = "conversionRate", parmValue = "0.01" } }
                    },
                    items = new Collection<Item>(items)
                }
            };
        }

        /// <param name="components">NAME=value billable components</param>
        public static Item OrderItem(string line, string quantity, string description, params string[] components)
        {
            // Each component "NAME=value" is split at '='. Text after a second '=' is dropped, and
            // a component without '=' throws.
            return new Item
            {
                itemInformation = new ItemInformation { orderItemLineNumber = line, quantity = quantity },
                pricingInformation = new PricingInformation
                {
                    billableComponents = new Collection<BillableComponent>(components.Select(c => new BillableComponent { componentName = c.Split('=')[0], componentValue = c.Split('=')[1] }).ToList())
                },
                catalogInformation = new CatalogInformation { catalogItemDescription = description }
            };
        }
    }

    /// <summary>
    /// Runs the stand-in provider on the port the plug-in's settings name
    /// </summary>
    public sealed class ProviderFixture : IDisposable
    {
        private readonly Process server;

        public ProviderFixture()
        {
            // from the build output beside the tests, where its settings and members.xml are
            string arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TalmeRexServer.exe") + "\" " + Gateway.ProviderUri.GetLeftPart(UriPartial.Authority) + "/";
            // Standard output is redirected so that the constructor can wait on the server's first
            // line.
            server = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until that line arrives, so no test calls the provider before it
            // listens; if the server exits first, ReadLine returns null and the constructor goes
            // on.
            server.StandardOutput.ReadLine(); // it says so once it listens
        }

        public void Dispose()
        {
            // WaitForExit makes Dispose return only after the process has ended.
            server.Kill();
            server.WaitForExit();
        }
    }
}
