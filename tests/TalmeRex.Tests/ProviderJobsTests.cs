/*
 * Exercises each operation the provider serves, end to end. Every test builds request data with
 * Gateway.Call, invokes one TalmeRexPointBankService method, and checks the mapped status and
 * fields. The redemption test also captures the log with Gateway.Log to inspect the XML envelope
 * that was sent. The accounts share the class fixture, so a test that debits an account must use
 * one that no other test reads a balance from. Here only 700100202 is debited successfully.
 */
using System.Linq;
using System.Xml.Linq;
using Maritz.MMS.Entities.Participant;
using Maritz.MMS.Entities.PointsBank;
using MarsFramework;
using Xunit;
using static TalmeRex.Tests.Gateway;

namespace TalmeRex.Tests
{
    /// <summary>
    /// The operations the provider serves, against the stand-in provider (members.xml)
    /// </summary>
    public class ProviderJobsTests : IClassFixture<ProviderFixture>
    {
        /// <summary>
        /// LineItem elements in the logged envelope sit in this namespace; a bare element name
        /// would match nothing.
        /// </summary>
        private static readonly XNamespace Ota = "http://www.opentravel.org/OTA/2003/05";
        private readonly TalmeRexPointBankService service = new TalmeRexPointBankService();

        [Fact]
        public void PointBalanceReturnsTheMembersBalance()
        {
            // PointBalance succeeds with only the account identifier, whereas AccountInfo and
            // Demographics also need a password; the Surname entry travels as extra call data.
            PointBalanceSearchResult result = service.PointBalance(Call(new ParticipantIdentity { accountIdentifier = "700100200" }, "Surname=Lovelace"));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            Assert.Equal("25000", result.participant.pointBalance.pointBalance);
        }

        [Fact]
        public void AccountInfoMapsTheFullProfile()
        {
            AccountInfoSearchResult result = service.AccountInfo(Call(new ParticipantIdentity { accountIdentifier = "700100200", accountPassword = "4821" }, "Surname=Lovelace"));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            Assert.Equal("700100200", result.participant.participantIdentity.accountIdentifier);
            Assert.Equal("25000", result.participant.pointBalance.pointBalance);
            ParticipantDemographics contact = result.participant.contactInformation.contactInformation;
            // The middle name is asserted as well, so a mapping that drops or swaps name parts
            // fails here.
            Assert.Equal(new[] { "Ada", "King", "Lovelace" }, new[] { contact.contactName.firstName, contact.contactName.middleName, contact.contactName.lastName });
            Address address = contact.addresses.Single();
            Assert.Equal(new[] { "12 Analytical Way", "Saint Louis", "MO", "63101", "US", "Residential" },
                new[] { address.addressLine1, address.city, address.stateProvince, address.postalCode, address.countryCode, address.addressType });
            Assert.Equal("314-555-0142", contact.contactNumbers.Single().phoneNumber);
            Assert.Equal(PhoneType.Home, contact.contactNumbers.Single().phoneType);
            Assert.Equal("ada.lovelace@example.com", contact.emailAddress);

            // a surname outside ASCII reaches the provider as written
            AccountInfoSearchResult accented = service.AccountInfo(Call(new ParticipantIdentity { accountIdentifier = "700100203", accountPassword = "6406" }, "Surname=Gödel"));
            AssertStatus(ErrorFields.SUCCESS, accented.status);
            Assert.Equal("Gödel", accented.participant.contactInformation.contactInformation.contactName.lastName);
        }

        [Fact]
        public void DemographicsMapsBalanceAndContact()
        {
            DemographicsSearchResult result = service.Demographics(Call(new ParticipantIdentity { accountIdentifier = "700100201", accountPassword = "1177" }));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            Assert.Equal("800", result.participant.pointBalance.pointBalance);
            ParticipantDemographics contact = result.participant.contactInformation.contactInformation;
            Assert.Equal("grace.hopper@example.com", contact.emailAddress);
            Assert.Equal(new[] { "Grace", "Brewster", "Hopper" }, new[] { contact.contactName.firstName, contact.contactName.middleName, contact.contactName.lastName });
            Address address = contact.addresses.Single();
            Assert.Equal(new[] { "1 Harbor Road", "Arlington", "VA", "Business" }, new[] { address.addressLine1, address.city, address.stateProvince, address.addressType });
            Assert.Equal("703-555-0199", contact.contactNumbers.Single().phoneNumber);
            Assert.Equal(PhoneType.Business, contact.contactNumbers.Single().phoneType);
        }

        [Fact]
        public void RedeemPointsSendsOneLinePerOrderLineAndLowersTheBalance()
        {
            const string longDescription = "Stainless steel insulated travel mug with a leak-proof lid and carry handle";
            RedeemPointsSearchOptions redemption = Redemption("700100202", "9034", 1500,
                OrderItem("1", "1", longDescription, "C_ITEMSELL=900"),
                OrderItem("1", "1", "Gift wrap", "C_ITEMSELL=50"),
                OrderItem("2", "2", "Wireless earbuds", "C_ITEMSELL=250"),
                OrderItem("2", "2", "Wireless earbuds, delivered", "C_ITEMSELL=250", "P_DELSELL=300"));
            // Assigned inside the Log lambda, so it has to be declared before the call.
            RedeemPointsSearchResult result = null;

            string log = Log(() => result = service.RedeemPoints(Call(redemption, "AwardID=AW-77", "AwardType=MERCH", "CatalogID=CAT-2026")));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            Assert.False(string.IsNullOrEmpty(result.transactionInformation.transactionReferenceCode));
            // Reading the balance back through PointBalance confirms the provider applied the
            // debit, not only that it answered with success.
            Assert.Equal("10500", service.PointBalance(Call(new ParticipantIdentity { accountIdentifier = "700100202" })).participant.pointBalance.pointBalance);

            // Single fails if the redemption request is logged zero times or more than once.
            string sent = log.Split('\n').Single(line => line.Contains("Sending RedeemPoints request"));
            // The XML begins at <Envelope, after the log line's prefix, so the text is cut there
            // before parsing.
            XElement[] lines = XElement.Parse(sent.Substring(sent.IndexOf("<Envelope"))).Descendants(Ota + "LineItem").ToArray();
            // The four order items carry only two distinct leading values, and exactly two
            // LineItems, numbered 1 and 2, are sent, so items sharing a line are merged.
            Assert.Equal(new[] { "1", "2" }, lines.Select(line => (string)line.Attribute("LineItemNumber")));
            string longText = (string)lines[0].Attribute("AwardLongDescription"), shortText = (string)lines[0].Attribute("AwardShortDescription");
            // The full description is 75 characters, so both texts must be shortened: the long one
            // to a prefix of 51 to 59 characters, the short one to a prefix of 26 to 30.
            Assert.True(longDescription.StartsWith(longText) && longText.Length > 50 && longText.Length <= 59, longText);
            Assert.True(longDescription.StartsWith(shortText) && shortText.Length > 25 && shortText.Length <= 30, shortText);
            // The merged second line takes the description of its last item, quantity 2, points
            // cost 300 from the P_DELSELL entry, and company cost 3.
            Assert.Equal(new[] { "Wireless earbuds, delivered", "2", "300", "3" },
                new[] { "AwardLongDescription", "Quantity", "AwardPointsCost", "CompanyCost" }.Select(name => (string)lines[1].Attribute(name)));
            // Award, type and catalog values given once as call data must be copied onto every
            // line.
            Assert.All(lines, line => Assert.Equal(new[] { "AW-77", "MERCH", "CAT-2026" },
                new[] { "AwardID", "AwardType", "CatalogID" }.Select(name => (string)line.Attribute(name))));
        }

        [Fact]
        public void ProviderErrorsAreMappedToGatewayStatuses()
        {
            AssertStatus(ErrorFields.PARTICIPANT_ERROR, service.AccountInfo(Call(new ParticipantIdentity { accountIdentifier = "700100200", accountPassword = "0000" })).status);
            // Account 700100201 holds 800 points (see the Demographics test), so a redemption of
            // 801 is refused as a points error. Because this and the line-less redemptions fail,
            // that balance stays 800 whatever order the tests run in.
            AssertStatus(ErrorFields.PAYMENT_POINTS_ERROR, service.RedeemPoints(Call(Redemption("700100201", "1177", 801, OrderItem("1", "1", "Lamp", "P_DELSELL=801")))).status);
            AssertStatus(ErrorFields.ORDER_LINEITEM_REQUIRED, service.RedeemPoints(Call(Redemption("700100201", "1177", 10))).status);
        }

        [Fact]
        public void LoggedRequestsHaveThePasswordAndPinsCleared()
        {
            // The redemption has no order items and fails, but its request is still sent and
            // logged, so two requests are expected.
            string log = Log(() =>
            {
                service.Demographics(Call(new ParticipantIdentity { accountIdentifier = "700100201", accountPassword = "1177" }));
                service.RedeemPoints(Call(Redemption("700100201", "1177", 10)));
            });

            // Log lines follow call order, so index 0 is the Demographics request and index 1 the
            // redemption.
            string[] requests = log.Split('\n').Where(line => line.Contains("Sending")).ToArray();
            Assert.Equal(2, requests.Length);
            Assert.All(requests, request => Assert.Contains("<password></password>", request));
            // Demographics carries its PIN as PCRPin and the redemption as Pin; each must be
            // emptied.
            Assert.Contains("<PCRPin></PCRPin>", requests[0]);
            Assert.Contains("<Pin></Pin>", requests[1]);
            Assert.DoesNotContain(">1177<", log); // as element text: timestamps and ids in the log can hold the digits
            // This literal is checked against the whole log, not only the request lines.
            Assert.DoesNotContain("TalmeRex-StandIn-Pa55", log);
        }
    }
}
