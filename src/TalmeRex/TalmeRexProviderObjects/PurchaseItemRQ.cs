/*
 * Builds the OTA_PurchaseItemRQ request for serialization: POS data, a payment amount paid through
 * a loyalty redemption, and extension elements carrying Member and Order.
 */
using System.Xml.Serialization;

namespace TalmeRex.TalmeRexProviderObjects.PurchaseItemRQ
{
    [XmlType(AnonymousType = true, Namespace = OTA.Namespace)]
    [XmlRoot(Namespace = OTA.Namespace, IsNullable = false)]
    public class OTA_PurchaseItemRQ
    {
        public POS POS { get; set; }
        public PaymentDetailType PaymentInformation { get; set; }
        public TPA_ExtensionsType TPA_Extensions { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class TPA_ExtensionsType
    {
        public Member Member { get; set; }
        public Order Order { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class PaymentDetailType
    {
        public PaymentDetailTypePaymentAmount PaymentAmount { get; set; }

        /// <summary>
        /// Item accepts only a PaymentFormTypeLoyaltyRedemption; any other object makes
        /// serialization fail, and null omits the element.
        /// </summary>
        [XmlElement("LoyaltyRedemption", typeof(PaymentFormTypeLoyaltyRedemption))]
        public object Item { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OTA.Namespace)]
    public class PaymentDetailTypePaymentAmount
    {
        /// <summary>
        /// As a decimal value type this attribute is always written, so an unset amount appears as
        /// Amount="0"; it is formatted culture-invariantly, e.g. 12.5 as "12.5".
        /// </summary>
        [XmlAttribute]
        public decimal Amount { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OTA.Namespace)]
    public class PaymentFormTypeLoyaltyRedemption
    {
        [XmlAttribute]
        public string RedemptionQuantity { get; set; }

        [XmlAttribute]
        public string MemberNumber { get; set; }
    }
}
