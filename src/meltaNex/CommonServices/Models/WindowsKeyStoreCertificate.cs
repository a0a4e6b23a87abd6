/*
 * Holds a certificate value string as its own type. The constructor rejects null, ToString returns
 * the stored text, and an implicit conversion lets a string be passed wherever this type is
 * expected.
 */
using System;


namespace IXVIVAN.meltaNex.CommonServices.Models
{
    public class WindowsKeyStoreCertificate
    {
        private readonly string _value;

        public WindowsKeyStoreCertificate(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException();
            }

            this._value = value;
        }

        public override string ToString()
        {
            return _value;
        }

        /// <summary>
        /// Unlike the constructor, this conversion maps a null string to a null reference instead
        /// of throwing ArgumentNullException.
        /// </summary>
        public static implicit operator WindowsKeyStoreCertificate(string value)
        {
            if (value == null)
            {
                return null;
            }

            return new WindowsKeyStoreCertificate(value);
        }
    }

}
