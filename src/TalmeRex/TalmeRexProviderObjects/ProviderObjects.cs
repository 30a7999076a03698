/*
 * Shapes the TalmeRex SOAP request parts for XmlSerializer: the credentials header, the
 * point-of-sale requestor, the member PIN and an order with its line items. Every type except
 * authentication is declared in the OTA 2003/05 namespace through the shared OTA constant.
 * Properties marked XmlAttribute become attributes of their element, and the rest become child
 * elements.
 */
using System.Xml.Serialization;

namespace TalmeRex.TalmeRexProviderObjects
{
    internal static class OTA
    {
        /// <summary>
        /// Every XmlType in this file takes its namespace from this one constant.
        /// </summary>
        internal const string Namespace = "http://www.opentravel.org/OTA/2003/05";
    }

    /// <summary>
    /// SOAP header with the credentials TalmeRex expects
    /// </summary>
    public class authentication
    {
        public string userid { get; set; }
        public string password { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class POS
    {
        public Source Source { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class Source
    {
        public RequestorID RequestorID { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class RequestorID
    {
        [XmlAttribute]
        public string ID { get; set; }

        [XmlAttribute]
        public string Type { get; set; }

        [XmlAttribute]
        public string URL { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class Member
    {
        public string Pin { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class Order
    {
        [XmlAttribute]
        public string OrderReferenceNumber { get; set; }

        /// <summary>
        /// LineItems is written as a wrapper element holding one LineItem element per entry;
        /// IsNullable = false writes no element for a null entry.
        /// </summary>
        [XmlArrayItem("LineItem", IsNullable = false)]
        public LineItem[] LineItems { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class LineItem
    {
        [XmlAttribute]
        public string LineItemNumber { get; set; }

        [XmlAttribute]
        public string AwardID { get; set; }

        [XmlAttribute]
        public string AwardType { get; set; }

        [XmlAttribute]
        public string CatalogID { get; set; }

        [XmlAttribute]
        public string AwardShortDescription { get; set; }

        [XmlAttribute]
        public string AwardLongDescription { get; set; }

        /// <summary>
        /// The numeric attributes are written by XmlSerializer in invariant form, e.g. 2.5 as "2.5"
        /// whatever the current culture.
        /// </summary>
        [XmlAttribute]
        public int Quantity { get; set; }

        [XmlAttribute]
        public float AwardPointsCost { get; set; }

        [XmlAttribute]
        public float CompanyCost { get; set; }
    }
}
