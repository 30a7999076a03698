/*
 * Deserializes the OTA_PurchaseItemRS response, whose root lists PurchaseItemInfo or Errors
 * elements; a successful redemption yields a certificate number under
 * PaymentInformation/LoyaltyRedemption.
 */
using System.Xml.Serialization;

namespace TalmeRex.TalmeRexProviderObjects.PurchaseItemRS
{
    [XmlType(AnonymousType = true, Namespace = OTA.Namespace)]
    [XmlRoot(Namespace = OTA.Namespace, IsNullable = false)]
    public class OTA_PurchaseItemRS
    {
        /// <summary>
        /// Items holds OTA_PurchaseItemRSPurchaseItemInfo and ErrorsType objects chosen by element
        /// name, in document order, so a reply may carry either or both and callers test each
        /// item's type.
        /// </summary>
        [XmlElement("PurchaseItemInfo", typeof(OTA_PurchaseItemRSPurchaseItemInfo))]
        [XmlElement("Errors", typeof(ErrorsType))]
        public object[] Items { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OTA.Namespace)]
    public class OTA_PurchaseItemRSPurchaseItemInfo
    {
        public PaymentDetailType PaymentInformation { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class PaymentDetailType
    {
        /// <summary>
        /// Only a LoyaltyRedemption child is mapped; when it is missing, Item stays null.
        /// </summary>
        [XmlElement("LoyaltyRedemption", typeof(PaymentFormTypeLoyaltyRedemption))]
        public object Item { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OTA.Namespace)]
    public class PaymentFormTypeLoyaltyRedemption
    {
        [XmlAttribute]
        public string CertificateNumber { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class ErrorsType
    {
        [XmlElement("Error")]
        public ErrorType[] Error { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class ErrorType
    {
        [XmlAttribute]
        public string Code { get; set; }

        [XmlAttribute]
        public string ShortText { get; set; }
    }
}
