// Stand-in for the TalmeRex loyalty provider, which cannot be had here: a small HTTP server on this
// machine answering the plug-in's three OTA 2003/05 SOAP operations (BasicMemberProfile,
// FullMemberProfile, RedeemPoints) from the members in members.xml beside it. Redeemed points are
// kept off the balance while it runs. Usage: TalmeRexServer.exe [prefix, e.g. http://127.0.0.1:18473/]
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace TalmeRexServer
{
    public static class Program
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Ota = "http://www.opentravel.org/OTA/2003/05";
        private static XElement members;

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["Prefix"];
            members = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "members.xml"));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("TalmeRex stand-in provider listening on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string answer;
                try
                {
                    XElement envelope = XElement.Load(context.Request.InputStream);
                    answer = Answer(context.Request.Url.AbsolutePath, envelope.Element(Soap + "Header"), envelope.Element(Soap + "Body").Elements().First());
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    answer = Envelope(new XElement(Soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", ex.Message)));
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static string Answer(string path, XElement header, XElement request)
        {
            XElement credentials = header.Element(Soap + "authentication");
            if ((string)credentials.Element(Soap + "userid") != ConfigurationManager.AppSettings["UserId"]
                || (string)credentials.Element(Soap + "password") != ConfigurationManager.AppSettings["Password"])
            {
                throw new UnauthorizedAccessException("Authentication failed");
            }
            if (path.EndsWith("/BasicMemberProfile"))
            {
                return Envelope(ReadProfile(request.Element(Ota + "ReadRequests").Element(Ota + "HotelReadRequest"), false));
            }
            if (path.EndsWith("/FullMemberProfile"))
            {
                return Envelope(ReadProfile(request.Element(Ota + "ReadRequests").Element(Ota + "ReadRequest"), true));
            }
            if (path.EndsWith("/RedeemPoints"))
            {
                return Envelope(Redeem(request));
            }
            throw new ArgumentException("No operation at " + path);
        }

        private static XElement ReadProfile(XElement readRequest, bool full)
        {
            XElement verification = readRequest.Element(Ota + "Verification");
            XElement member = Find((string)verification.Element(Ota + "CustLoyalty").Attribute("MembershipID"));
            string surname = (string)verification.Element(Ota + "PersonName")?.Element(Ota + "Surname");
            if (member == null || (surname != null && !surname.Equals((string)member.Attribute("Surname"), StringComparison.OrdinalIgnoreCase)))
            {
                return Errors("OTA_ProfileReadRS", "237", "Member not found");
            }
            if (full && (string)verification.Element(Ota + "TPA_Extensions")?.Element(Ota + "PCRPin") != (string)member.Attribute("Pin"))
            {
                return Errors("OTA_ProfileReadRS", "448", "Invalid PIN");
            }
            XElement customer = new XElement(Ota + "Customer",
                new XElement(Ota + "PersonName",
                    new XElement(Ota + "GivenName", (string)member.Attribute("GivenName")),
                    full ? new XElement(Ota + "MiddleName", (string)member.Attribute("MiddleName")) : null,
                    new XElement(Ota + "Surname", (string)member.Attribute("Surname"))),
                full ? new object[]
                {
                    new XElement(Ota + "Telephone", new XAttribute("PhoneLocationType", (string)member.Attribute("PhoneType")), new XAttribute("PhoneNumber", (string)member.Attribute("Phone"))),
                    new XElement(Ota + "Email", (string)member.Attribute("Email")),
                    new XElement(Ota + "Address", new XAttribute("Type", (string)member.Attribute("AddressType")),
                        new XElement(Ota + "AddressLine", (string)member.Attribute("AddressLine")),
                        new XElement(Ota + "CityName", (string)member.Attribute("City")),
                        new XElement(Ota + "PostalCode", (string)member.Attribute("PostalCode")),
                        new XElement(Ota + "StateProv", new XAttribute("StateCode", (string)member.Attribute("State"))),
                        new XElement(Ota + "CountryName", new XAttribute("Code", (string)member.Attribute("Country"))))
                } : null,
                new XElement(Ota + "CustLoyalty", new XAttribute("MembershipID", (string)member.Attribute("Id"))),
                new XElement(Ota + "TPA_Extensions",
                    new XElement(Ota + "MemberShip", new XAttribute("PointsBalance", (string)member.Attribute("Points"))),
                    full ? new XElement(Ota + "TravelProfiles", new XElement(Ota + "TravelProfile", new XElement(Ota + "EmailAddress", (string)member.Attribute("Email")))) : null));
            return new XElement(Ota + "OTA_ProfileReadRS", new XElement(Ota + "Success"),
                new XElement(Ota + "Profiles", new XElement(Ota + "ProfileInfo", new XElement(Ota + "Profile", customer))));
        }

        private static XElement Redeem(XElement request)
        {
            XElement redemption = request.Element(Ota + "PaymentInformation").Element(Ota + "LoyaltyRedemption");
            XElement extensions = request.Element(Ota + "TPA_Extensions");
            XElement member = Find((string)redemption.Attribute("MemberNumber"));
            if (member == null)
            {
                return Errors("OTA_PurchaseItemRS", "237", "Member not found");
            }
            if ((string)extensions.Element(Ota + "Member")?.Element(Ota + "Pin") != (string)member.Attribute("Pin"))
            {
                return Errors("OTA_PurchaseItemRS", "448", "Invalid PIN");
            }
            if (!extensions.Descendants(Ota + "LineItem").Any())
            {
                return Errors("OTA_PurchaseItemRS", "297", "At least one line item is required");
            }
            decimal quantity = decimal.Parse((string)redemption.Attribute("RedemptionQuantity"), CultureInfo.InvariantCulture);
            decimal points = (decimal)member.Attribute("Points");
            if (quantity > points)
            {
                return Errors("OTA_PurchaseItemRS", "710", "Insufficient points");
            }
            member.SetAttributeValue("Points", points - quantity);
            return new XElement(Ota + "OTA_PurchaseItemRS", new XElement(Ota + "Success"),
                new XElement(Ota + "PurchaseItemInfo", new XElement(Ota + "PaymentInformation",
                    new XElement(Ota + "LoyaltyRedemption", new XAttribute("CertificateNumber", Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant())))));
        }

        private static XElement Find(string id)
        {
            return members.Elements("Member").FirstOrDefault(m => (string)m.Attribute("Id") == id);
        }

        private static XElement Errors(string response, string code, string shortText)
        {
            return new XElement(Ota + response, new XElement(Ota + "Errors",
                new XElement(Ota + "Error", new XAttribute("Code", code), new XAttribute("ShortText", shortText))));
        }

        private static string Envelope(XElement body)
        {
            return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", body)).ToString();
        }
    }
}
