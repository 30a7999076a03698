/*
 * Maps the OTA_ProfileReadRS response onto classes that XmlSerializer can deserialize. The root
 * holds either a Profiles list or an Errors list, and each profile nests down to a customer with
 * names, phones, e-mails, addresses, loyalty numbers and free-form extension elements. Every type
 * sits in the OTA.Namespace XML namespace, so elements from any other namespace are not matched to
 * these properties. Properties without an attribute map to child elements of the same name, and
 * those marked XmlAttribute map to attributes. Arrays marked XmlElement map to repeated elements
 * with no wrapper, and are left null when none appear.
 */
using System.Xml;
using System.Xml.Serialization;

namespace TalmeRex.TalmeRexProviderObjects.ProfileReadRS
{
    [XmlType(AnonymousType = true, Namespace = OTA.Namespace)]
    [XmlRoot(Namespace = OTA.Namespace, IsNullable = false)]
    public class OTA_ProfileReadRS
    {
        /// <summary>
        /// Each child is deserialized by its element name: a Profiles element becomes a
        /// ProfilesType and an Errors element becomes an ErrorsType, both kept in document order,
        /// so callers must check each item's type.
        /// </summary>
        [XmlElement("Profiles", typeof(ProfilesType))]
        [XmlElement("Errors", typeof(ErrorsType))]
        public object[] Items { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class ProfilesType
    {
        [XmlElement("ProfileInfo")]
        public ProfilesTypeProfileInfo[] ProfileInfo { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OTA.Namespace)]
    public class ProfilesTypeProfileInfo
    {
        public ProfileType Profile { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class ProfileType
    {
        public CustomerType Customer { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class CustomerType
    {
        public PersonNameType PersonName { get; set; }

        [XmlElement("Telephone")]
        public CustomerTypeTelephone[] Telephone { get; set; }

        [XmlElement("Email")]
        public string[] Email { get; set; }

        [XmlElement("Address")]
        public CustomerTypeAddress[] Address { get; set; }

        [XmlElement("CustLoyalty")]
        public CustomerTypeCustLoyalty[] CustLoyalty { get; set; }

        public TPA_ExtensionsType TPA_Extensions { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class PersonNameType
    {
        /// <summary>
        /// GivenName and MiddleName may repeat, while Surname is a single element; an absent
        /// Surname leaves null.
        /// </summary>
        [XmlElement("GivenName")]
        public string[] GivenName { get; set; }

        [XmlElement("MiddleName")]
        public string[] MiddleName { get; set; }

        public string Surname { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OTA.Namespace)]
    public class CustomerTypeTelephone
    {
        [XmlAttribute]
        public string PhoneLocationType { get; set; }

        [XmlAttribute]
        public string PhoneNumber { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OTA.Namespace)]
    public class CustomerTypeAddress
    {
        [XmlElement("AddressLine")]
        public string[] AddressLine { get; set; }

        public string CityName { get; set; }
        public string PostalCode { get; set; }
        public StateProvType StateProv { get; set; }
        public CountryNameType CountryName { get; set; }

        [XmlAttribute]
        public string Type { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class StateProvType
    {
        [XmlAttribute]
        public string StateCode { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class CountryNameType
    {
        [XmlAttribute]
        public string Code { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OTA.Namespace)]
    public class CustomerTypeCustLoyalty
    {
        [XmlAttribute]
        public string MembershipID { get; set; }
    }

    [XmlType(Namespace = OTA.Namespace)]
    public class TPA_ExtensionsType
    {
        /// <summary>
        /// Collects every child element of TPA_Extensions as raw XmlElement nodes, since no typed
        /// member describes them; callers have to read them by name themselves.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] Any { get; set; }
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
