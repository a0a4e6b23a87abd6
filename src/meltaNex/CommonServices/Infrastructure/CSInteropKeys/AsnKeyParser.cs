using System.Linq;
using System.Security.Cryptography;

namespace IXVIVAN.meltaNex.CommonServices.Infrastructure.CSInteropKeys
{
    /// <summary>
    /// Reads the server's dynamic public key: DER of an X.509 SubjectPublicKeyInfo,
    /// SEQUENCE { SEQUENCE { OID rsaEncryption, NULL }, BIT STRING { SEQUENCE { INTEGER modulus, INTEGER exponent } } }.
    /// </summary>
    internal class AsnKeyParser
    {
        private static readonly byte[] RsaEncryptionOid = { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 };

        private readonly byte[] key;

        private int position;

        internal AsnKeyParser(byte[] key)
        {
            this.key = key;
        }

        /// <exception cref="CryptographicException">The bytes are not a DER RSA public key.</exception>
        internal RSAParameters ParseRSAPublicKey()
        {
            position = 0;
            ReadHeader(0x30);
            int algorithmEnd = ReadHeader(0x30) + position;
            if (!ReadContent(0x06).SequenceEqual(RsaEncryptionOid))
            {
                throw new CryptographicException("The public key is not an RSA key.");
            }

            // Skips the algorithm's parameters (NULL); the BIT STRING starts with its count of unused bits, 0.
            position = algorithmEnd;
            ReadHeader(0x03);
            if (key[position++] != 0)
            {
                throw new CryptographicException("The public key's bit string is not whole bytes.");
            }

            ReadHeader(0x30);
            return new RSAParameters { Modulus = ReadUnsignedInteger(), Exponent = ReadUnsignedInteger() };
        }

        /// <summary>
        /// Reads tag and length and leaves the position at the content; returns the content's length.
        /// </summary>
        private int ReadHeader(byte tag)
        {
            if (position + 2 > key.Length || key[position] != tag)
            {
                throw new CryptographicException("Expected ASN.1 tag " + tag + " at byte " + position + " of the public key.");
            }

            position++;
            int length = key[position++];
            if ((length & 0x80) != 0)
            {
                // Long form: the low bits count the big-endian length bytes that follow.
                int count = length & 0x7F;
                for (length = 0; count > 0 && position < key.Length; count--)
                {
                    length = (length << 8) | key[position++];
                }
            }

            if (length < 0 || length > key.Length - position)
            {
                throw new CryptographicException("An ASN.1 length runs past the end of the public key.");
            }

            return length;
        }

        private byte[] ReadContent(byte tag)
        {
            int length = ReadHeader(tag);
            byte[] content = key.Skip(position).Take(length).ToArray();
            position += length;
            return content;
        }

        /// <summary>
        /// RSAParameters take the integer without the leading zero byte that DER adds to keep it positive.
        /// </summary>
        private byte[] ReadUnsignedInteger()
        {
            byte[] integer = ReadContent(0x02);
            return integer.SkipWhile((value, index) => value == 0 && index < integer.Length - 1).ToArray();
        }
    }
}
