/*
 * Converts between bytes and standard Base64 text, using the alphabet A–Z, a–z, 0–9, '+' and '/'
 * with '=' padding. The static constructor builds two tables before any call. base64Alphabet maps
 * a character code to its 6-bit value, with 255 for characters outside the alphabet, and
 * lookUpBase64Alphabet maps a 6-bit value back to its character. encode packs each 3 bytes into 4
 * characters and pads the last group. decode strips whitespace, checks the length and the
 * characters, and returns null instead of throwing on malformed input.
 */
namespace Talsanix.Data.Api.BLL
{
    using System;
    using System.Linq;
    /**
     base64编码解码工具包 
     */
    public static class Base64Util
    {
        private static int BASE_LENGTH = 256;
        private static int LOOKUP_LENGTH = 64;
        private static int TWENTY_FOUR_BIT_GROUP = 24;
        private static int EIGHT_BIT = 8;
        private static int SIXTEEN_BIT = 16;
        private static int FOUR_BYTE = 4;
        private static int SIGN = 0;
        private static char PAD = '=';
        private static bool fDebug = false;
        /// <summary>
        /// Indexed by character code, so lookups are only valid below 256; isData checks that bound
        /// first.
        /// </summary>
        private static byte[] base64Alphabet = new byte[BASE_LENGTH];
        private static char[] lookUpBase64Alphabet = new char[LOOKUP_LENGTH];

        static Base64Util()
        {
            // Every entry starts as 255, so any code not set below counts as non-data.
            for (int i = 0; i < BASE_LENGTH; i++)
            {
                //255代表非base64字符
                base64Alphabet[i] = Convert.ToByte(255);
            }
            for (int i = 'Z'; i >= 'A'; i--)
            {
                base64Alphabet[i] = (byte)(i - 'A');
            }
            for (int i = 'z'; i >= 'a'; i--)
            {
                base64Alphabet[i] = (byte)(i - 'a' + 26);
            }

            for (int i = '9'; i >= '0'; i--)
            {
                base64Alphabet[i] = (byte)(i - '0' + 52);
            }

            base64Alphabet['+'] = 62;
            base64Alphabet['/'] = 63;

            // Reverse table: indexes 0–25 give 'A'–'Z', 26–51 give 'a'–'z', 52–61 give '0'–'9',
            // then 62 gives '+' and 63 gives '/'.
            for (int i = 0; i <= 25; i++)
                lookUpBase64Alphabet[i] = (char)('A' + i);

            for (int i = 26, j = 0; i <= 51; i++, j++)
                lookUpBase64Alphabet[i] = (char)('a' + j);

            for (int i = 52, j = 0; i <= 61; i++, j++)
                lookUpBase64Alphabet[i] = (char)('0' + j);
            lookUpBase64Alphabet[62] = (char)'+';
            lookUpBase64Alphabet[63] = (char)'/';
        }

        private static bool isWhiteSpace(char octect)
        {
            // Space, carriage return, line feed and tab are the only characters that decode skips.
            return (octect == 0x20 || octect == 0xd || octect == 0xa || octect == 0x9);
        }

        private static bool isPad(char octect)
        {
            return (octect == PAD);
        }

        private static bool isData(char octect)
        {
            // '=' is not data here, because its table entry stays 255; padding is recognised
            // separately by isPad.
            return (octect < BASE_LENGTH && base64Alphabet[octect] != 255);
        }

        /**
         * 将二进制数据转化为base64字符
         * @param binaryData
         * @return
         */
        public static string encode(byte[] binaryData)
        {
            if (binaryData == null)
            {
                return null;
            }

            // Lengths are worked out in bits. The remainder after whole 24-bit groups is 0, 8 or
            // 16, and any remainder adds one padded quartet. Example: 5 bytes are 40 bits, which
            // is one full triplet with 16 bits left over, so 8 characters are produced.
            int lengthDataBits = binaryData.Length * EIGHT_BIT;
            if (lengthDataBits == 0)
            {
                return "";
            }

            int fewerThan24bits = lengthDataBits % TWENTY_FOUR_BIT_GROUP;
            int numberTriplets = lengthDataBits / TWENTY_FOUR_BIT_GROUP;
            int numberQuartet = fewerThan24bits != 0 ? numberTriplets + 1 : numberTriplets;
            char[] encodedData = null;

            encodedData = new char[numberQuartet * 4];

            byte k = 0, l = 0, b1 = 0, b2 = 0, b3 = 0;

            int encodedIndex = 0;
            int dataIndex = 0;

            for (int i = 0; i < numberTriplets; i++)
            {
                b1 = binaryData[dataIndex++];
                b2 = binaryData[dataIndex++];
                b3 = binaryData[dataIndex++];

                l = (byte)(b2 & 0x0f);
                k = (byte)(b1 & 0x03);

                byte val1 = ((b1 & SIGN) == 0) ? (byte)(b1 >> 2) : (byte)((b1) >> 2 ^ 0xc0);

                byte val2 = ((b2 & SIGN) == 0) ? (byte)(b2 >> 4) : (byte)((b2) >> 4 ^ 0xf0);
                byte val3 = ((b3 & SIGN) == 0) ? (byte)(b3 >> 6) : (byte)((b3) >> 6 ^ 0xfc);

                encodedData[encodedIndex++] = lookUpBase64Alphabet[val1];
                // Each of the four characters takes 6 bits: the top 6 of b1; the low 2 of b1 above
                // the top 4 of b2; the low 4 of b2 above the top 2 of b3; and the low 6 of b3.
                encodedData[encodedIndex++] = lookUpBase64Alphabet[val2 | (k << 4)];
                encodedData[encodedIndex++] = lookUpBase64Alphabet[(l << 2) | val3];
                encodedData[encodedIndex++] = lookUpBase64Alphabet[b3 & 0x3f];
            }

            // form integral number of 6-bit groups
            if (fewerThan24bits == EIGHT_BIT)
            {
                // One leftover byte gives two characters from its 8 bits, with the second
                // character padded out by zero bits, followed by two '=' signs.
                b1 = binaryData[dataIndex];
                k = (byte)(b1 & 0x03);
                byte val1 = ((b1 & SIGN) == 0) ? (byte)(b1 >> 2) : (byte)((b1) >> 2 ^ 0xc0);
                encodedData[encodedIndex++] = lookUpBase64Alphabet[val1];
                encodedData[encodedIndex++] = lookUpBase64Alphabet[k << 4];
                encodedData[encodedIndex++] = PAD;
                encodedData[encodedIndex++] = PAD;
            }
            else if (fewerThan24bits == SIXTEEN_BIT)
            {
                // Two leftover bytes give three characters and one '='. Example: 0x4D 0x61 gives
                // val1 19 ('T'), then 6 | (1 << 4) = 22 ('W'), then 1 << 2 = 4 ('E'), so the
                // result is "TWE=".
                b1 = binaryData[dataIndex];
                b2 = binaryData[dataIndex + 1];
                l = (byte)(b2 & 0x0f);
                k = (byte)(b1 & 0x03);

                byte val1 = ((b1 & SIGN) == 0) ? (byte)(b1 >> 2) : (byte)((b1) >> 2 ^ 0xc0);
                byte val2 = ((b2 & SIGN) == 0) ? (byte)(b2 >> 4) : (byte)((b2) >> 4 ^ 0xf0);

                encodedData[encodedIndex++] = lookUpBase64Alphabet[val1];
                encodedData[encodedIndex++] = lookUpBase64Alphabet[val2 | (k << 4)];
                encodedData[encodedIndex++] = lookUpBase64Alphabet[l << 2];
                encodedData[encodedIndex++] = PAD;
            }

            return new string(encodedData);
        }

        /**
         * 将base64字符串解码为二进制数据
         * @param encoded
         * @return
         */
        public static byte[] decode(string encoded)
        {
            if (encoded == null)
            {
                return null;
            }

            // ToArray gives a new char array, so the whitespace removal below changes only this
            // copy, not the caller's string.
            char[] base64Data = encoded.ToArray();
            int len = removeWhiteSpace(base64Data);

            // Once whitespace is removed, the length must be a multiple of 4, or null is returned;
            // an empty or all-whitespace string returns an empty array.
            if (len % FOUR_BYTE != 0)
            {
                return null;//should be divisible by four
            }

            int numberQuadruple = (len / FOUR_BYTE);

            if (numberQuadruple == 0)
            {
                return new byte[0];
            }

            byte[] decodedData = null;
            byte b1 = 0, b2 = 0, b3 = 0, b4 = 0;
            char d1 = '0', d2 = '0', d3 = '0', d4 = '0';

            int i = 0;
            int encodedIndex = 0;
            int dataIndex = 0;
            // Sized for full triplets; when the last quartet has padding, a shorter array is built
            // instead.
            decodedData = new byte[(numberQuadruple) * 3];

            // Every quartet except the last must hold four data characters, so an '=' anywhere but
            // the end makes the result null.
            for (; i < numberQuadruple - 1; i++)
            {
                if (!isData((d1 = base64Data[dataIndex++])) || !isData((d2 = base64Data[dataIndex++]))
                        || !isData((d3 = base64Data[dataIndex++])) || !isData((d4 = base64Data[dataIndex++])))
                {
                    return null;
                }//if found "no data" just return null

                b1 = base64Alphabet[d1];
                b2 = base64Alphabet[d2];
                b3 = base64Alphabet[d3];
                b4 = base64Alphabet[d4];

                decodedData[encodedIndex++] = (byte)((b1 << 2) | (b2 >> 4));
                decodedData[encodedIndex++] = (byte)(((b2 & 0xf) << 4) | ((b3 >> 2) & 0xf));
                decodedData[encodedIndex++] = (byte)((b3 << 6) | b4);
            }

            if (!isData((d1 = base64Data[dataIndex++])) || !isData((d2 = base64Data[dataIndex++])))
            {
                return null;//if found "no data" just return null
            }
            b1 = base64Alphabet[d1];
            b2 = base64Alphabet[d2];

            // The last quartet decides the output length: '=' in both of its last two places adds
            // one byte, '=' in only the last place adds two, and no '=' adds three. Any other mix
            // of '=' and non-data characters returns null.
            d3 = base64Data[dataIndex++];
            d4 = base64Data[dataIndex++];
            if (!isData(d3) || !isData(d4))
            {//Check if they are PAD characters
                if (isPad(d3) && isPad(d4))
                {               //Two PAD e.g. 3c[Pad][Pad]
                    // With two pads, only the top 2 bits of b2 are used, so its low 4 bits must be
                    // zero or the text is rejected.
                    if ((b2 & 0xf) != 0)//last 4 bits should be zero
                    {
                        return null;
                    }
                    // encodedIndex equals i * 3 here, the number of bytes already decoded, so the
                    // final byte goes right after them.
                    byte[] tmp = new byte[i * 3 + 1];
                    Array.Copy(decodedData, 0, tmp, 0, i * 3);
                    tmp[encodedIndex] = (byte)((b1 << 2) | (b2 >> 4));
                    return tmp;
                }
                else if (!isPad(d3) && isPad(d4))
                {               //One PAD e.g. 3cQ[Pad]
                    b3 = base64Alphabet[d3];
                    // Example: "TWE=" gives b1 19, b2 22 and b3 4. The low 2 bits of b3 are zero,
                    // and the bytes are (19 << 2) | (22 >> 4) = 77 and (6 << 4) | 1 = 97, i.e.
                    // 0x4D 0x61.
                    if ((b3 & 0x3) != 0)//                         last 2 bits should be zero
                    {
                        return null;
                    }
                    byte[] tmp = new byte[i * 3 + 2];
                    Array.Copy(decodedData, 0, tmp, 0, i * 3);
                    tmp[encodedIndex++] = (byte)((b1 << 2) | (b2 >> 4));
                    tmp[encodedIndex] = (byte)(((b2 & 0xf) << 4) | ((b3 >> 2) & 0xf));
                    return tmp;
                }
                else
                {
                    return null;
                } //an error  like "3c[Pad]r", "3cdX", "3cXd", "3cXX" where X is non data
            }
            else
            { //No PAD e.g 3cQl
                b3 = base64Alphabet[d3];
                b4 = base64Alphabet[d4];
                decodedData[encodedIndex++] = (byte)((b1 << 2) | (b2 >> 4));
                decodedData[encodedIndex++] = (byte)(((b2 & 0xf) << 4) | ((b3 >> 2) & 0xf));
                decodedData[encodedIndex++] = (byte)((b3 << 6) | b4);
            }

            return decodedData;
        }

        /**
         * 删除base64编码的字符串中的空格
         * @param data
         * @return
         */
        private static int removeWhiteSpace(char[] data)
        {
            if (data == null)
            {
                return 0;
            }

            // count characters that's not whitespace
            int newSize = 0;
            int len = data.Length;
            // Moves the non-whitespace characters to the front in place and returns how many there
            // are; characters after that count are left as they were, and decode ignores them.
            for (int i = 0; i < len; i++)
            {
                if (!isWhiteSpace(data[i]))
                {
                    data[newSize++] = data[i];
                }
            }
            return newSize;
        }
    }
}
