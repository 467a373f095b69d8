/*
 * Static helpers for protecting and serialising license data with RSA and a symmetric cipher.
 * EncryptKey and DecryptKey carry a symmetric key and IV, RSA-encrypted, in one Base64 blob.
 * EncryptTable and DecryptTable turn a Hashtable into encrypted XML and back, and the string
 * variants do the same for single strings. The remaining helpers cover RSA key XML, SHA-1 signing,
 * Base32/Base64/hex text forms and small hashes. Encode/Decode and ToBase32/FromBase32 are inverse
 * pairs, so changing one side of any pair breaks data written by the other.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;

namespace DraroTec.ManagementEndpoint.Licensing;

internal static class LicenseCrypto
{
    /// <summary>
    /// Static and process-wide: errors swallowed by TryDeleteDirectory are controlled by this, and
    /// it starts as true.
    /// </summary>
    private static bool ignoreErrors = true;
    private static bool enabled = false;

    public static bool IgnoreErrors { get => ignoreErrors; set => ignoreErrors = value; }
    public static bool Enabled { get => enabled; set => enabled = value; }

    private const string Base32Characters = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    public static string GetShortHash(string text)
    {
        // A null text hashes to 0, so the result is "0".
        int hash = text == null ? 0 : text.GetHashCode();
        // The remainder of hash % 1000 lies in -999..999, so after Math.Abs the result has at most
        // three digits.
        hash = Math.Abs(hash % 1000);
        return hash.ToString(CultureInfo.InvariantCulture);
    }

    public static byte[] Decode(string text, TextEncoding encoding)
    {
        // Every encoding other than Base32 falls through to Base64.
        if (encoding == TextEncoding.Base32) return FromBase32(text);
        return Convert.FromBase64String(text);
    }

    public static void DecryptKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm algorithm, string encryptedData)
    {
        // The blob layout mirrors EncryptKey: a 4-byte key length, the encrypted key, a 4-byte IV
        // length, then the encrypted IV. BitConverter uses machine byte order on both sides.
        byte[] rgb = Convert.FromBase64String(encryptedData);
        MemoryStream ms = new MemoryStream(rgb);

        byte[] header = new byte[4];
        ms.Read(header, 0, 4);
        int encryptedKeyLength = BitConverter.ToInt32(header, 0);

        byte[] encryptedKey = new byte[encryptedKeyLength];
        ms.Read(encryptedKey, 0, encryptedKeyLength);

        ms.Read(header, 0, 4);
        int encryptedIVLength = BitConverter.ToInt32(header, 0);

        byte[] encryptedIV = new byte[encryptedIVLength];
        ms.Read(encryptedIV, 0, encryptedIV.Length);

        // Both values are decrypted with PKCS#1 v1.5 padding (false), matching EncryptKey, and are
        // installed directly on the caller's algorithm.
        algorithm.Key = rsa.Decrypt(encryptedKey, false);
        algorithm.IV = rsa.Decrypt(encryptedIV, false);
    }

    public static string DecryptString(SymmetricAlgorithm algorithm, byte[] data)
    {
        // The whole buffer is decrypted in one call. The bytes are read as UTF-16 because
        // EncryptString writes UTF-16.
        byte[] rgb = algorithm.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
        return Encoding.Unicode.GetString(rgb);
    }

    public static Hashtable DecryptTable(SymmetricAlgorithm key, byte[] licenseData)
    {
        Hashtable product = new Hashtable();
        using (MemoryStream ms = new MemoryStream(licenseData))
        using (CryptoStream cs = new CryptoStream(ms, key.CreateDecryptor(), CryptoStreamMode.Read))
        using (XmlTextReader reader = new XmlTextReader(cs, XmlNodeType.Element, null))
        {
            // Any DTD in the decrypted XML raises an exception instead of being processed.
            reader.DtdProcessing = DtdProcessing.Prohibit;
            reader.ReadStartElement(pmfpx.hxalj(49205));
            // Each child element becomes one entry keyed by its element name. A repeated name
            // makes Hashtable.Add throw.
            while (reader.IsStartElement())
                product.Add(reader.Name, reader.ReadElementString());
            reader.ReadEndElement();
        }
        return product;
    }

    public static string Encode(byte[] data, TextEncoding encoding)
    {
        if (encoding == TextEncoding.Base32) return ToBase32(data);
        return Convert.ToBase64String(data);
    }

    public static string EncryptKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm algorithm)
    {
        var memoryStream = new MemoryStream();

        var encryptedKey = rsa.Encrypt(algorithm.Key, false);
        var encryptedIV = rsa.Encrypt(algorithm.IV, false);

        // Lengths are written first so that DecryptKey can size its buffers before reading each
        // encrypted part.
        memoryStream.Write(BitConverter.GetBytes(encryptedKey.Length), 0, 4);
        memoryStream.Write(encryptedKey, 0, encryptedKey.Length);

        memoryStream.Write(BitConverter.GetBytes(encryptedIV.Length), 0, 4);
        memoryStream.Write(encryptedIV, 0, encryptedIV.Length);

        memoryStream.Close();
        // ToArray still returns the written bytes after Close, so closing first is harmless.
        return Convert.ToBase64String(memoryStream.ToArray());
    }

    public static byte[] EncryptString(SymmetricAlgorithm algorithm, string text)
    {
        byte[] data = Encoding.Unicode.GetBytes(text);
        return algorithm.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
    }

    public static byte[] EncryptTable(SymmetricAlgorithm key, Hashtable product)
    {
        MemoryStream ms = new MemoryStream();
        CryptoStream cs = new CryptoStream(ms, key.CreateEncryptor(), CryptoStreamMode.Write);
        XmlTextWriter writer = new XmlTextWriter(cs, Encoding.Unicode);

        // Elements follow Hashtable enumeration order, which is unspecified, so two encryptions of
        // equal tables may differ. DecryptTable does not depend on that order.
        writer.WriteStartElement(pmfpx.hxalj(58777));
        foreach (DictionaryEntry entry in product)
            writer.WriteElementString(entry.Key.ToString(), entry.Value.ToString());
        writer.WriteEndElement();

        // The order matters: Flush pushes the buffered XML into the crypto stream, and
        // FlushFinalBlock writes the final padded block. Without it the tail of the data is lost.
        writer.Flush();
        cs.FlushFinalBlock();
        ms.Close();
        return ms.ToArray();
    }

    public static byte[] FromBase32(string text)
    {
        // Characters in the removed set are dropped before decoding, and case is folded so
        // lower-case input decodes the same.
        text = RemoveCharacters(text, pmfpx.hxalj(63204));
        text = text.ToUpperInvariant();
        // Each character carries 5 bits, so 8 characters give 40 bits and 5 bytes. Leftover bits
        // that do not fill a byte are discarded.
        int steps = text.Length * 5 / 8;
        byte[] bytes = new byte[steps];
        if (text.Length < 3)
        {
            // With two characters at alphabet indexes a and b, the one byte is a | b << 5,
            // truncated to 8 bits. This is the same low-bits-first packing that ToBase32 produces
            // for one input byte.
            bytes[0] = (byte)(pmfpx.hxalj(63214).IndexOf(text[0]) | pmfpx.hxalj(63214).IndexOf(text[1]) << 5);
            return bytes;
        }

        // The buffer starts with 10 bits. The loop emits its low 8 bits, then refills 5 bits at a
        // time until at least 8 are held or the input runs out.
        int buffer = pmfpx.hxalj(63214).IndexOf(text[0]) | pmfpx.hxalj(63214).IndexOf(text[1]) << 5;
        int bits = 10;
        int position = 2;
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = (byte)buffer;
            buffer >>= 8;
            bits -= 8;
            for (; bits < 8 && position < text.Length; bits += 5)
                buffer |= pmfpx.hxalj(63214).IndexOf(text[position++]) << bits;
        }
        return bytes;
    }

    public static byte[] FromHex(string text)
    {
        string hex = RemoveCharacters(text, pmfpx.hxalj(33340));

        // A null text stays null through RemoveCharacters and ends up here, as does an odd digit
        // count.
        if (hex == null || hex.Length % 2 != 0) throw new ArgumentException(pmfpx.hxalj(33478));

        var ret = new byte[hex.Length / 2];
        for (int i = 0, index = 0; i < hex.Length; i += 2, index++)
        {
            string status = hex.Substring(i, 2);
            ret[index] = Byte.Parse(status, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        return ret;
    }

    public static byte[] ReadBinary(XmlReader reader)
    {
        string data = reader.ReadElementString();
        // The element text has the removed character set stripped before Base64 decoding.
        return Convert.FromBase64String(RemoveCharacters(data, pmfpx.hxalj(40767)));
    }

    public static byte[] ReadBinary(XmlReader reader, string elementName)
    {
        // This overload reads only an element with the given name, so the reader must be
        // positioned on it.
        string status = reader.ReadElementString(elementName);
        return Convert.FromBase64String(RemoveCharacters(status, pmfpx.hxalj(40760)));
    }

    public static void ReadRsaKey(RSACryptoServiceProvider rsa, XmlReader reader, string elementName)
    {
        var rsaKeyValue = new RSAParameters();
        reader.ReadStartElement(elementName);
        while (reader.IsStartElement())
        {
            string nodeName = reader.Name;
            if (nodeName != null)
            {
                // Dispatch is by name length, then by one character, then by full comparison. The
                // character tests only skip comparisons and never accept a name alone.
                switch (nodeName.Length)
                {
                    case 8:
                        if (nodeName[0] == 'E' && String.Equals(nodeName, pmfpx.hxalj(43339)))
                        {
                            rsaKeyValue.Exponent = ReadBinary(reader);
                            // continue skips the throw below. ReadBinary has already advanced the
                            // reader past the element.
                            continue;
                        }
                        if (nodeName[0] == 'I' && String.Equals(nodeName, pmfpx.hxalj(44330)))
                        {
                            rsaKeyValue.InverseQ = ReadBinary(reader);
                            continue;
                        }
                        break;

                    case 1:
                        if (nodeName[0] == 'D')
                        {
                            rsaKeyValue.D = ReadBinary(reader);
                            continue;
                        }
                        if (nodeName[0] == 'P')
                        {
                            rsaKeyValue.P = ReadBinary(reader);
                            continue;
                        }
                        if (nodeName[0] == 'Q')
                        {
                            rsaKeyValue.Q = ReadBinary(reader);
                            continue;
                        }
                        break;

                    case 2:
                        if (nodeName[1] == 'P' && String.Equals(nodeName, pmfpx.hxalj(41355)))
                        {
                            rsaKeyValue.DP = ReadBinary(reader);
                            continue;
                        }
                        if (nodeName[1] == 'Q' && String.Equals(nodeName, pmfpx.hxalj(41366)))
                        {
                            rsaKeyValue.DQ = ReadBinary(reader);
                            continue;
                        }
                        break;

                    case 7:
                        if (String.Equals(nodeName, pmfpx.hxalj(36928)))
                        {
                            rsaKeyValue.Modulus = ReadBinary(reader);
                            continue;
                        }
                        break;
                }
            }

            string message = pmfpx.hxalj(47686);
            // Any child element not matched above ends the read with the offending name appended
            // to the message.
            throw new CryptographicException(message + reader.Name);
        }

        reader.ReadEndElement();
        // Elements may come in any order. Components that never appeared stay null in the
        // parameters passed to ImportParameters.
        rsa.ImportParameters(rsaKeyValue);
    }

    public static byte[] SignData(RSACryptoServiceProvider rsa, byte[] data)
    {
        HashAlgorithm hash = SHA1.Create();
        byte[] hashbytes = hash.ComputeHash(data);

        // The data is hashed with SHA-1 first. VerifyData uses the same scheme, so signatures made
        // here verify there.
        return rsa.SignHash(hashbytes, null);
    }

    public static string RemoveCharacters(string text, string characters)
    {
        if (text == null) return null;

        var sb = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Each character of text is kept only if it is absent from characters; for example,
            // removing "-" from "AB-CD" gives "ABCD".
            if (characters.IndexOf(c, 0) < 0)
                sb.Append(c);
        }

        return sb.ToString();
    }

    public static string ToBase32(byte[] data)
    {
        byte ch = 0;
        // hi - 5 is the number of bits of data[i] already consumed. Above 8, fewer than 5 bits
        // remain and the rest comes from the next byte, or is zero at the end. At exactly 8, five
        // bits remain. Below 8, five are taken from the current byte.
        int hi = 5;
        int i = 0;
        StringBuilder sb = new StringBuilder();
        while (i < data.Length)
        {
            if (hi > 8)
            {
                ch = (byte)(data[i++] >> (hi - 5));
                if (i != data.Length)
                    ch = (byte)((byte)(data[i] << (16 - hi)) >> 3 | ch);
                hi -= 3;
            }
            else if (hi == 8)
            {
                ch = (byte)(data[i++] >> 3);
                hi -= 3;
            }
            else
            {
                // Shifting left and truncating to a byte drops the consumed bits. The >> 3 then
                // keeps the next 5, so the first character is the low 5 bits of data[0].
                ch = (byte)((byte)(data[i] << (8 - hi)) >> 3);
                hi += 5;
            }
            sb.Append(pmfpx.hxalj(88095)[ch]);

            // A dash is inserted after every fourth character: 5 bytes give 8 characters as
            // "XXXX-XXXX", with the trailing dash removed below.
            int length = sb.Length + 1;
            if (length > 0 && length % 5 == 0)
                sb.Append('-');
        }

        if (sb.Length > 0 && sb[sb.Length - 1] == '-')
            sb.Remove(sb.Length - 1, 1);

        return sb.ToString();
    }

    public static string ToHex(byte[] data)
    {
        int o = 0;
        var sb = new StringBuilder();
        while (o < data.Length)
        {
            // A separator goes before every even index except 0, so bytes appear in pairs.
            if (o != 0 && o % 2 == 0)
            {
                sb.Append(pmfpx.hxalj(90159));
            }
            sb.Append(data[o].ToString(pmfpx.hxalj(96488), CultureInfo.InvariantCulture));
            o++;
        }
        return sb.ToString();
    }

    public static bool VerifyData(RSACryptoServiceProvider rsa, byte[] data, byte[] sig)
    {
        HashAlgorithm hash = SHA1.Create();

        byte[] hashbytes = hash.ComputeHash(data);
        return rsa.VerifyHash(hashbytes, null, sig);
    }

    public static void WriteBinary(XmlWriter writer, string elementName, byte[] data)
    {
        writer.WriteElementString(elementName, Convert.ToBase64String(data));
    }

    public static void WriteRsaKey(RSACryptoServiceProvider rsa, XmlWriter writer, string elementName, bool includePrivateParameters)
    {
        // Exporting private parameters needs the key to hold them. Modulus and exponent are always
        // written first.
        var rsaKeyValue = rsa.ExportParameters(includePrivateParameters);

        writer.WriteStartElement(elementName);
        WriteBinary(writer, pmfpx.hxalj(94516), rsaKeyValue.Modulus);
        WriteBinary(writer, pmfpx.hxalj(94511), rsaKeyValue.Exponent);

        if (includePrivateParameters)
        {
            WriteBinary(writer, pmfpx.hxalj(95658), rsaKeyValue.P);
            WriteBinary(writer, pmfpx.hxalj(66268), rsaKeyValue.Q);
            WriteBinary(writer, pmfpx.hxalj(69246), rsaKeyValue.DP);
            WriteBinary(writer, pmfpx.hxalj(95656), rsaKeyValue.DQ);
            WriteBinary(writer, pmfpx.hxalj(69245), rsaKeyValue.InverseQ);
            WriteBinary(writer, pmfpx.hxalj(66266), rsaKeyValue.D);
        }

        writer.WriteEndElement();
    }

    private static string[] FormatXmlLines(string xml)
    {
        string[] separators = new string[] { pmfpx.hxalj(73653), pmfpx.hxalj(69691), pmfpx.hxalj(69689) };

        StringWriter sw = new StringWriter();
        XmlTextWriter writer = new XmlTextWriter(sw);

        XmlDocument document = new XmlDocument();
        document.LoadXml(xml);
        writer.Formatting = Formatting.Indented;
        document.WriteTo(writer);

        // The indented output is split into lines on any of the three separator strings.
        return sw.ToString().Split(separators, StringSplitOptions.None);
    }

    private static int ComputeStringHash(string text)
    {
        int p = 5381;
        for (int i = 0; i < text.Length; i++)
            p = (p << 5) + p ^ text[i];
        return p;
    }

    internal static bool AreEqual(byte[] first, byte[] second)
    {
        // Two nulls, or the same array, compare equal. The loop stops at the first differing byte.
        if (first == second) return true;
        if (first == null || second == null) return false;
        if (first.Length != second.Length) return false;

        for (int i = 0; i < first.Length; i++)
        {
            if (first[i] != second[i])
                return false;
        }

        return true;
    }

    internal static int Identity(int value)
    {
        return value;
    }

    internal static ushort ComputeChecksum(byte[] data)
    {
        int p = 5381;
        for (int i = 0; i < data.Length; i++)
            p = (p << 5) + p ^ data[i];

        // Empty data gives 5381. A negative p leaves a negative remainder, which wraps on the
        // ushort cast.
        p %= 65535;
        return (ushort)p;
    }

    internal static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path);
        }
        catch (Exception)
        {
            if (!IgnoreErrors)
                throw;
        }
    }
}
