#if NETFRAMEWORK
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Belvevik;

/// <summary>.NET Framework has no RSA.ImportFromPem: this reads the PEM public key that Verify is given.</summary>
static class RsaPem
{
    public static void ImportFromPem(this RSA rsa, ReadOnlySpan<char> input)
    {
        var pem = Regex.Match(input.ToString(), "-----BEGIN (RSA PUBLIC KEY|PUBLIC KEY)-----(.*?)-----END \\1-----", RegexOptions.Singleline);
        if (!pem.Success) throw new ArgumentException("No supported key was found in the PEM input.");
        var key = new AsnReader(Convert.FromBase64String(pem.Groups[2].Value), AsnEncodingRules.DER).ReadSequence();
        // A SubjectPublicKeyInfo wraps the PKCS#1 key in a bit string after its rsaEncryption identifier.
        if (pem.Groups[1].Value == "PUBLIC KEY")
        {
            if (key.ReadSequence().ReadObjectIdentifier() != "1.2.840.113549.1.1.1") throw new CryptographicException("The key is not an RSA key.");
            key = new AsnReader(key.ReadBitString(out _), AsnEncodingRules.DER).ReadSequence();
        }
        rsa.ImportParameters(new RSAParameters { Modulus = Unsigned(key.ReadIntegerBytes()), Exponent = Unsigned(key.ReadIntegerBytes()) });
    }

    static byte[] Unsigned(ReadOnlyMemory<byte> value) => (value.Span[0] == 0 ? value.Slice(1) : value).ToArray();
}
#endif
