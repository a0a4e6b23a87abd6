using System;
using System.Xml.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// Class implementing a serializable Key/Value pair stucture to be used in combination with a List of KeyValuePairs
    /// </summary>
    [Serializable]
    [XmlType(TypeName = "SerializableKeyValuePairs")]
    public struct KeyValuePair<TKeyType, TValueType>
    {
        /// <summary>
        /// The element name is given explicitly here. Value takes its default element name from the
        /// property, and both names are part of the stored XML.
        /// </summary>
        [XmlElement("Key")]
        public TKeyType Key { get; set; }

        /// <summary>
        /// Serializable replacement for System.Collections.Generic.KeyValuePair, whose read-only
        /// properties XmlSerializer cannot write back.
        /// </summary>
        public TValueType Value { get; set; }

        /// <summary>
        /// Equality falls back to ValueType.Equals, which compares Key and Value field by field.
        /// Both operators agree with Equals.
        /// </summary>
        public static bool operator ==(KeyValuePair<TKeyType, TValueType> firsKeyValuePair, KeyValuePair<TKeyType, TValueType> secondKeyValuePair)
        {
            return firsKeyValuePair.Equals(secondKeyValuePair);
        }

        public static bool operator !=(KeyValuePair<TKeyType, TValueType> firsKeyValuePair, KeyValuePair<TKeyType, TValueType> secondKeyValuePair)
        {
            return !firsKeyValuePair.Equals(secondKeyValuePair);
        }
    }
}
