/*
 * Builds the OTA_ReadRQ request: a ReadRequests container holding ReadRequest and HotelReadRequest
 * entries, each carrying Verification details such as surname, loyalty membership IDs and a PCRPin
 * extension. Unset string and object properties are left out of the XML, so only filled fields are
 * sent.
 */
using System.Xml.Serialization;

namespace TalmeRex.TalmeRexProviderObjects.ReadRQ
{
    [XmlType(AnonymousType = true, Namespace = OTA.Namespace)]
    [XmlRoot(Namespace = OTA.Namespace, IsNullable = false)]
    public class OTA_ReadRQ
    {
        public OTA_ReadRQReadRequests ReadRequests { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OTA.Namespace)]
    public class OTA_ReadRQReadRequests
    {
        /// <summary>
        /// Each object in Items is written as ReadRequest or HotelReadRequest according to its
        /// runtime type; an object of another type cannot be serialized.
        /// </summary>
        [XmlElement("ReadRequest", typeof(OTA_ReadRQReadRequestsReadRequest))]
        [XmlElement("HotelReadRequest", typeof(OTA_ReadRQReadRequestsHotelReadRequest))]
        public object[] Items { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OTA.Namespace)]
    public class OTA_ReadRQReadRequestsReadRequest
    {
        public UniqueID_Type UniqueID { get; set; }
        public VerificationType Verification { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OTA.Namespace)]
    public class OTA_ReadRQReadRequestsHotelReadRequest
    {
        public VerificationType Verification { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class UniqueID_Type
    {
        [XmlAttribute]
        public string Type { get; set; }

        [XmlAttribute]
        public string ID { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class VerificationType
    {
        public VerificationTypePersonName PersonName { get; set; }

        /// <summary>
        /// Each array entry becomes one CustLoyalty element with a MembershipID attribute; a null
        /// array writes none.
        /// </summary>
        [XmlElement("CustLoyalty")]
        public VerificationTypeCustLoyalty[] CustLoyalty { get; set; }

        public TPA_ExtensionsType TPA_Extensions { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OTA.Namespace)]
    public class VerificationTypePersonName
    {
        public string Surname { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OTA.Namespace)]
    public class VerificationTypeCustLoyalty
    {
        [XmlAttribute]
        public string MembershipID { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class TPA_ExtensionsType
    {
        /// <summary>
        /// PCRPin is written as a plain child element of TPA_Extensions.
        /// </summary>
        public string PCRPin { get; set; }
    }
}
