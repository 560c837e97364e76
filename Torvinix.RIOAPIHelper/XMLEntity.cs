/*
 * Defines the object tree that XmlSerializer maps to a Request document. Request holds one RioBus,
 * which holds Interfaces, a repeated list of Interface entries. Each Interface wraps one
 * CustomInterface with an Address and a Template that carries model details and three label lists.
 * Element names come from the attributes, not the C# names.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Torvinix.RIOAPIHelper
{
    [XmlRoot(ElementName = "InputLabels")]
    public class InputLabels
    {
        /// <summary>
        /// Because XmlElement sits on a list, each label is a sibling String element directly under
        /// InputLabels, with no extra wrapper element.
        /// </summary>
        [XmlElement(ElementName = "String")]
        public List<string> String { get; set; }
    }

    [XmlRoot(ElementName = "OutputLabels")]
    public class OutputLabels
    {
        [XmlElement(ElementName = "String")]
        public List<string> String { get; set; }
    }

    [XmlRoot(ElementName = "ReaderLabels")]
    public class ReaderLabels
    {
        [XmlElement(ElementName = "String")]
        public List<string> String { get; set; }
    }

    [XmlRoot(ElementName = "Template")]
    public class Template
    {
        [XmlElement(ElementName = "Manufacturer")]
        public string Manufacturer { get; set; }
        [XmlElement(ElementName = "ModelName")]
        public string ModelName { get; set; }
        [XmlElement(ElementName = "Description")]
        public string Description { get; set; }
        [XmlElement(ElementName = "InputLabels")]
        public InputLabels InputLabels { get; set; }
        [XmlElement(ElementName = "OutputLabels")]
        public OutputLabels OutputLabels { get; set; }
        [XmlElement(ElementName = "ReaderLabels")]
        public ReaderLabels ReaderLabels { get; set; }
    }

    [XmlRoot(ElementName = "CustomInterface")]
    public class CustomInterface
    {
        [XmlElement(ElementName = "Address")]
        public string Address { get; set; }
        [XmlElement(ElementName = "Template")]
        public Template Template { get; set; }
    }

    [XmlRoot(ElementName = "Interface")]
    public class Interface
    {
        [XmlElement(ElementName = "CustomInterface")]
        public CustomInterface CustomInterface { get; set; }
    }

    [XmlRoot(ElementName = "Interfaces")]
    public class Interfaces
    {
        /// <summary>
        /// Each Interface element appears directly under Interfaces and is read back into the list
        /// in document order.
        /// </summary>
        [XmlElement(ElementName = "Interface")]
        public List<Interface> Interface { get; set; }
    }

    [XmlRoot(ElementName = "AllowUsers")]
    public class AllowUsers
    {
        /// <summary>
        /// Unlike the label lists, this maps a single String child.
        /// </summary>
        [XmlElement(ElementName = "String")]
        public string String { get; set; }
    }

    [XmlRoot(ElementName = "RioBus")]
    public class RioBus
    {
        [XmlElement(ElementName = "Interfaces")]
        public Interfaces Interfaces { get; set; }
    }

    /// <summary>
    /// The root attribute makes ChannelRequest read and write as a Request element.
    /// </summary>
    [XmlRoot(ElementName = "Request")]
    public class ChannelRequest
    {
        [XmlElement(ElementName = "RioBus")]
        public RioBus RioBus { get; set; }
    }
}
