using Ionic.Zlib;
using System;
using System.IO;
using System.Text;

namespace App.Telemetry
{
    /// <summary>
    /// Wraps encryption, zlib compression and transport encodings in matched pairs. Encoders
    /// encrypt before compressing, so decoders decompress before decrypting. The Base64 variants
    /// also swap characters through MakeUrlSafe and RestoreBase64. Public methods log failures and
    /// return null, or false, instead of throwing.
    /// </summary>
    public static class CipherHelper
    {
        /// <summary>
        /// Takes the passed bytes, encrypts and then deflates/encodes it into a string. Logs
        /// on its own.
        /// </summary>
        ///
        /// <param name="cipher">
        /// The cipher.
        /// </param>
        /// <param name="data">
        /// The data to encrypt and encode.
        /// </param>
        /// <param name="addNull">
        /// Optional argument, not used by the encoding.
        /// </param>
        ///
        /// <returns>
        /// The a string representing the passed data.
        /// </returns>
        public static string EncryptCompressToText(string cipher, byte[] data, bool addNull = true)
        {
            // These checks come before any work, so a missing cipher or empty data never reaches
            // encryption.
            if (StringHelper.IsNullOrEmpty(cipher))
            {
                Log.Warn("No cipher");
                return null;
            }

            //---- Post needs data!
            if ((data == null) || (0 == data.Length))
            {
                Log.Warn("No data.");
                return null;
            }

            // Any exception from the copy, encryption, compression or encoding is logged and
            // turned into null.
            try
            {
                //---- Copy the data over so we don't modify the original.
                byte[] bytes = new byte[data.Length];
                // The copy matters because EncryptWithBlowfish changes the buffer it is given, as
                // EncryptBytesInPlace relies on.
                System.Buffer.BlockCopy(data, 0, bytes, 0, data.Length);

                //---- Don't even try to do this if we can't encrypt the stupid data!
                if (!SecureStorage.EncryptWithBlowfish(cipher, bytes, 0))
                {
                    Log.Warn("Could not encrypt data.");
                    return null;
                }

                //---- Compress the buffer.
                byte[] dataZipped = Compress(bytes);
                // Compression runs on the ciphertext, which is the order DecryptAndDecompress
                // undoes.
                if ((dataZipped == null) || (0 == dataZipped.Length))
                {
                    Log.Warn("Could not deflate data.");
                    return null;
                }
                bytes = null;

                //---- Encode the bytes so it is transport friendly.
                String dataB64 = Convert.ToBase64String(dataZipped);
                if (dataB64 == null)
                {
                    Log.Warn("Could not convert data to base64.");
                    return null;
                }

                //---- We're done!
                return MakeUrlSafe(dataB64);
            }
            catch (Exception e)
            {
                Log.Error(e, null);
                return null;
            }
        }

        /// <summary>
        /// Takes the passed text as UTF8 bytes, encrypts and then deflates/encodes it into a
        /// string. Hands the bytes over to EncryptCompressToText (above)
        /// to take care of the details.
        /// </summary>
        ///
        /// <param name="cipher">
        /// The cipher.
        /// </param>
        /// <param name="data">
        /// The data to encrypt and encode.
        /// </param>
        /// <param name="addNull">
        /// Optional argument passed on to EncryptCompressToText.
        /// </param>
        ///
        /// <returns>
        /// The a string representing the passed data.
        /// </returns>
        public static string EncryptEncodedData(string cipher, string data, bool addNull = true)
        {
            byte[] compressed = JsonStore.StringToUtf8Bytes(data, true);
            if (compressed == null)
            {
                //ALREADY LOGGED
                return null;
            }

            // The UTF-8 bytes go through the same encrypt, compress and encode chain, and
            // DecryptToUtf8Text reads the result back.
            return EncryptCompressToText(cipher, compressed, addNull);
        }

        //=====================================================================================
        /// <summary>
        /// Takes in an ASCII string with a trailing null and returns the results of an encrypted
        /// and encoded string of the same data.
        /// </summary>
        /// <param name="cipher">The cipher.</param>
        /// <param name="data">The unencoded, unencrypted data.</param>
        /// <param name="addNull">Passed on to EncryptCompressToText.</param>
        /// <returns>The safely encoded, and encrypted string containing the data.</returns>
        public static string EncryptAsciiTextOptions(string cipher, string data, bool addNull = true)
        {
            // A null data throws at data.Length and is logged here like any other failure.
            try
            {
                // The one extra byte stays zero, giving the trailing NUL that DecryptToUtf8Text
                // checks for and strips when usesNull is true. For example, "ab" becomes 61 62 00.
                byte[] body = new byte[data.Length + 1];
                // ASCII encoding writes exactly one byte per character, so data.Length bytes
                // always fit. Characters outside ASCII become '?'.
                Encoding.ASCII.GetBytes(data, 0, data.Length, body, 0);

                return EncryptCompressToText(cipher, body, addNull);
            }
            catch (Exception e)
            {
                Log.Error(e, null);
                return null;
            }
        }

        /// <summary>
        /// Takes an array of bytes and returns a safely
        /// encoded string containing the data. This function does not run any compression or
        /// encryption on the buffer, but it will run the were necessary replacements to provide
        /// safe base 64 encoding using the Convert library.
        /// </summary>
        ///
        /// <param name="data">The data.</param>
        /// <returns>A string version of the passed data.</returns>
        public static string ToUrlSafeBase64(byte[] data)
        {
            // Empty input is rejected, so a returned string always holds at least one Base64
            // group.
            if ((data == null) || (0 == data.Length))
            {
                Log.Warn("No data.");
                return null;
            }

            try
            {
                //---- Encode the bytes so it is transport friendly.
                var b64 = Convert.ToBase64String(data);
                if (b64 == null)
                {
                    Log.Warn("Could not convert data to base64.");
                    return null;
                }

                //---- We're done!
                return MakeUrlSafe(b64);
            }
            catch (Exception e)
            {
                Log.Error(e, null);
                return null;
            }
        }

        /// <summary>
        /// Takes a string and returns a safely encoded string containing its UTF8 bytes.
        /// This function does not run any compression or
        /// encryption on the buffer, but it will run the were necessary replacements to provide
        /// safe base 64 encoding using the Convert library.
        /// </summary>
        ///
        /// <param name="data">The data.</param>
        /// <returns>A string version of the passed data.</returns>
        public static string ReencodeAsBase64Url(string data)
        {
            byte[] body = JsonStore.StringToUtf8Bytes(data, true);
            if (body == null)
            {
                //ALREADY LOGGED
                return null;
            }

            // No compression or encryption is applied, so DecodeBase64UrlBytes alone restores
            // these bytes.
            return ToUrlSafeBase64(body);
        }

        //=====================================================================================
        /// <summary>
        /// Takes in an ASCII string and returns a safe-encoded string of the data with a trailing
        /// null (without encryption or compression.)
        /// </summary>
        /// <param name="data">The unencoded data</param>
        /// <returns>A safely encoded string of the data provided.</returns>
        public static string AsciiToBase64Url(string data)
        {
            try
            {
                // The zero byte left at the end is the trailing NUL named in the summary.
                byte[] body = new byte[data.Length + 1];
                Encoding.ASCII.GetBytes(data, 0, data.Length, body, 0);

                return ToUrlSafeBase64(body);
            }
            catch (Exception e)
            {
                Log.Error(e, null);
                return null;
            }
        }

        /// <summary>
        /// Replaces the base 64 characters '+', '/' and '=' of the passed string with the
        /// transport safe characters '-', '.' and '_'.
        /// </summary>
        ///
        /// <param name="value">The base 64 value to make safe.</param>
        /// <returns>The safe-encoded string, or null if value was null.</returns>
        public static string MakeUrlSafe(string value)
        {
            // Null passes through, so callers can chain the result without a separate check.
            if (value == null)
            {
                return null;
            }

            // Standard Base64 output never contains '-', '.' or '_'. Each replacement can
            // therefore be undone by RestoreBase64 without ambiguity, and the order of the three
            // steps does not matter.
            if (value.Contains("+"))
            {
                value = value.Replace('+', '-');
            }

            if (value.Contains("/"))
            {
                value = value.Replace('/', '.');
            }

            // Padding '=' becomes '_'. This differs from the common base64url alphabet, which uses
            // '_' for '/', so only RestoreBase64 reads this form back.
            if (value.Contains("="))
            {
                value = value.Replace('=', '_');
            }

            return value;
        }

        //=====================================================================================
        /// <summary>
        /// Converts the safe-encoded string probably created by MakeUrlSafe (base64 encoded
        /// data) into the equivalend base64 encoded string as supported by the standard library.
        /// </summary>
        /// <param name="value">The safe-encoded value</param>
        /// <returns>The equivalend base64 encoded string, or null if value was null.</returns>
        public static string RestoreBase64(string value)
        {
            if (value == null)
            {
                return null;
            }

            // This must stay the exact inverse of MakeUrlSafe. A standard Base64 string with no
            // '-', '.' or '_' passes through unchanged.
            if (value.Contains("-"))
            {
                value = value.Replace('-', '+');
            }

            if (value.Contains("."))
            {
                value = value.Replace('.', '/');
            }

            if (value.Contains("_"))
            {
                value = value.Replace('_', '=');
            }

            return value;
        }

        /// <summary>
        /// Decodes, decompresses and decrypts the provided data.
        /// </summary>
        /// <param name="cipher">The cipher.</param>
        /// <param name="data">The buffer.</param>
        /// <returns>The plaintext value.</returns>
        public static byte[] DecryptAndDecompress(string cipher, string data)
        {
            if (StringHelper.IsNullOrEmpty(cipher))
            {
                Log.Warn("No cipher");
                return null;
            }

            if (StringHelper.IsNullOrEmpty(data) == true)
            {
                Log.Warn("No data.");
                return null;
            }

            // FromBase64String throws FormatException on characters or lengths it cannot read.
            // That lands in the catch below and becomes null.
            try
            {
                //---- This will decode the string by to it's pure data form (all bytes).
                byte[] dataArray = Convert.FromBase64String(RestoreBase64(data));
                if ((dataArray == null) || (0 == dataArray.Length))
                {
                    Log.Warn("Could not decode data.");
                    return null;
                }

                //---- This will decompress the buffer if we compressed it before sending this message.
                byte[] dataRaw = Decompress(dataArray);
                // Decompression comes first because the encoder compressed the ciphertext. dataRaw
                // is then decrypted in place and returned.
                if ((dataRaw == null) || (0 == dataRaw.Length))
                {
                    Log.Warn("Could not decompress data.");
                    return null;
                }
                dataArray = null;

                //---- This will decrypt the array if we encrypted it before sending the message.
                if (!SecureStorage.DecryptWithBlowfish(cipher, dataRaw))
                {
                    Log.Warn("Could not decrypt data.");
                    return null;
                }

                //---- We're done!
                return dataRaw;
            }
            catch (Exception e)
            {
                Log.Error(e, null);
                return null;
            }
        }

        /// <summary>
        /// Decodes, decompresses and decrypts the provided data. If usesNull is true the
        /// plain text is expected to have the UTF8 NULL character at its end; null is returned
        /// if it is missing, otherwise it is removed.
        /// </summary>
        /// <param name="cipher">The cipher.</param>
        /// <param name="data">The buffer.</param>
        /// <param name="usesNull">True if the plain text ends with a NULL character.</param>
        /// <returns>The plaintext value.</returns>
        public static string DecryptToUtf8Text(string cipher, string data, bool usesNull = true)
        {
            byte[] plainText = DecryptAndDecompress(cipher, data);
            if (plainText == null)
            {
                //NLogger is already invoked.
                return null;
            }

            // With usesNull false every byte is treated as text, including any trailing NUL.
            if (usesNull == false)
            {
                try
                {
                    return Encoding.UTF8.GetString(plainText, 0, plainText.Length);
                }
                catch (Exception x)
                {
                    Log.Error(x, null);
                    return null;
                }
            }
            else if (plainText.Length < 1)
            {
                Log.Warn("No bytes.");
                return null;
            }
            else if (plainText[plainText.Length - 1] != 0x00)
            {
                Log.Warn("Not null terminated.");
                return null;
            }

            // Only the final NUL is dropped, so 61 62 00 decodes to "ab". A missing terminator was
            // rejected above, not guessed.
            try
            {
                return Encoding.UTF8.GetString(plainText, 0, plainText.Length - 1);
            }
            catch (Exception x)
            {
                Log.Error(x, null);
                return null;
            }
        }

        /// <summary>
        /// Decodes and decompresses the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>The plaintext.</returns>
        public static byte[] DecodeAndDecompress(string data)
        {
            if (StringHelper.IsNullOrEmpty(data))
            {
                Log.Warn("No data.");
                return null;
            }

            try
            {
                //---- This will decode the string by to it's pure data form (all bytes).
                byte[] dataArray = Convert.FromBase64String(RestoreBase64(data));
                if ((dataArray == null) || (0 == dataArray.Length))
                {
                    Log.Warn("Could not decode data.");
                    return null;
                }

                //---- This will decompress the buffer if we compressed it before sending this message.
                byte[] dataRaw = Decompress(dataArray);
                if ((dataRaw == null) || (0 == dataRaw.Length))
                {
                    Log.Warn("Could not decompress data.");
                    return null;
                }

                //---- We're done!
                return dataRaw;
            }
            catch (Exception e)
            {
                Log.Error(e, null);
                return null;
            }
        }

        /// <summary>
        /// Decodes and decompresses the provided data and returns it as UTF8 text.
        /// </summary>
        /// <param name="data">The buffer.</param>
        /// <returns>The plaintext.</returns>
        public static string DecodeAndDecompressToText(string data)
        {
            byte[] plainText = DecodeAndDecompress(data);
            if (plainText == null)
            {
                //NLogger is already invoked.
                return null;
            }

            //---- Don't complain about null terminators... :)
            try
            {
                // Every byte is decoded, so a trailing NUL, if the encoded bytes carry one, stays
                // in the returned string.
                return Encoding.UTF8.GetString(plainText, 0, plainText.Length);
            }
            catch (Exception x)
            {
                Log.Error(x, null);
                return null;
            }
        }

        //==========================================================================
        /// <summary>
        /// Takes a string with Base32 encoded characters and returns a string 
        /// with the normalized characters. Character capitalization,
        /// and conversion of '1' and 'L' to 'I' take place here.
        /// Also removes characters (-) as well that are not valid.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <returns>The converted string value.</returns>
        public static string SanitizeBase32(string value)
        {
            //---- Nothngeessss
            if (value == null)
            {
                // Null is rejected with a log entry. An empty string returns an empty result.
                Log.InvalidArgument(null);
                return null;
            }

            //---- Build a return string...
            string result = "";

            //---- For each character in the string, convert...
            for (int n = 0; n < value.Length; n++)
            {
                char ch = value[n];
                // Values 97 to 122 are 'a' to 'z', and subtracting 32 gives 'A' to 'Z'. Every
                // other character keeps its value.
                if (ch >= 97 && ch <= 122)
                    ch = (char)(ch - 97 + 65);

                // 'L' and '1' are not in Base32Alphabet, so they are read as 'I' instead of being
                // dropped.
                if (ch == '1' || ch == 'L')
                    ch = 'I';

                // Characters not found in the alphabet, such as '-', spaces and '=' padding, are
                // left out of the result.
                for (int index = 0; index < 32; index++)
                {
                    if (ch == Base32.Base32Alphabet[index])
                    {
                        result += ch.ToString();
                        // Setting index to 32 ends the scan after the first match.
                        index = 32;
                    }
                }
            }

            return result;
        }

        //==========================================================================
        /// <summary>
        /// Decodes a Base32 string, decompresses it, decrypts it
        /// and returns the plain bytes.
        /// </summary>
        /// <param name="cipher">The cipher</param>
        /// <param name="data">The Base32 encoded data</param>
        /// <returns>The decrypted data.</returns>
        public static byte[] DecryptBase32ToBytes(string cipher, string data)
        {
            if (StringHelper.IsNullOrEmpty(cipher))
            {
                Log.Warn("No cipher");
                return null;
            }

            if ((data == null) || StringHelper.IsNullOrEmpty(data))
            {
                Log.Warn("No data.");
                return null;
            }

            // Sanitizing lets typed input with lowercase letters, dashes or the mapped look-alike
            // characters still decode.
            string safeData = SanitizeBase32(data);
            // Input with no alphabet characters sanitizes to an empty string and also ends here.
            if (StringHelper.IsNullOrEmpty(safeData))
            {
                //---- Already logged.
                return null;
            }

            byte[] compressed = null;
            try
            {
                // DecodeBase32 throws on an empty string or any character outside the alphabet.
                // The exception is logged and the null result is handled below.
                compressed = Base32.DecodeBase32(safeData);
            }
            catch (Exception e)
            {
                Log.Error(e, null);
            }

            if ((compressed == null) || (0 == compressed.Length))
            {
                Log.Warn("Could not decode from base 32");
                return null;
            }

            // The Base32 text carries compressed ciphertext, so it is inflated before decryption.
            byte[] results = Decompress(compressed);
            if ((results == null) || (0 == results.Length))
            {
                Log.Warn("Could not inflate data.");
                return null;
            }

            if (!SecureStorage.DecryptWithBlowfish(cipher, results))
            {
                Log.Warn("Could not decrypt data.");
                return null;
            }

            //---- Send 'em back!
            return results;
        }

        /// <summary>
        /// Takes the passed bytes, encrypts and then encodes it into a string without
        /// compression. Logs on its own.
        /// </summary>
        ///
        /// <param name="cipher">
        /// The cipher.
        /// </param>
        /// <param name="data">
        /// The data to encrypt and encode.
        /// </param>
        ///
        /// <returns>
        /// The a string representing the passed data.
        /// </returns>
        public static string EncryptToUrlSafeBase64(string cipher, byte[] data)
        {
            //---- No cipher?
            if (StringHelper.IsNullOrEmpty(cipher))
            {
                Log.Warn("No cipher");
                return null;
            }

            //---- Post needs data!
            if ((data == null) || (0 == data.Length))
            {
                Log.Warn("No data.");
                return null;
            }

            // This path skips compression. DecryptBase64Bytes and DecryptTextFromBase64 are its
            // readers, and both decrypt straight after decoding.
            try
            {
                //---- Copy the data over so we don't modify the original.
                byte[] bytes = new byte[data.Length];
                System.Buffer.BlockCopy(data, 0, bytes, 0, data.Length);

                //---- Don't even try to do this if we can't encrypt the stupid data!
                if (!SecureStorage.EncryptWithBlowfish(cipher, bytes, 0))
                {
                    Log.Warn("Could not encrypt data.");
                    return null;
                }

                //---- Encode the bytes so it is transport friendly.
                String result = Convert.ToBase64String(bytes);
                if (result == null)
                {
                    Log.Warn("Could not convert data to base64.");
                    return null;
                }

                //---- We're done!
                return MakeUrlSafe(result);
            }
            catch (Exception e)
            {
                Log.Error(e, null);
                return null;
            }
        }

        /// <summary>
        /// Takes the passed ASCII text with a trailing null, encrypts and then encodes it into a
        /// string without compression. Hands the bytes over to EncryptToUrlSafeBase64 (above)
        /// to take care of the details.
        /// </summary>
        ///
        /// <param name="cipher">
        /// The cipher.
        /// </param>
        /// <param name="data">
        /// The data to encrypt and encode.
        /// </param>
        ///
        /// <returns>
        /// The a string representing the passed data.
        /// </returns>
        public static string EncryptAsciiText(string cipher, string data)
        {
            try
            {
                // The extra zero byte is encrypted along with the text, so DecryptTextFromBase64
                // with usesNull true finds it and strips it.
                byte[] body = new byte[data.Length + 1];
                Encoding.ASCII.GetBytes(data, 0, data.Length, body, 0);

                return EncryptToUrlSafeBase64(cipher, body);
            }
            catch (Exception e)
            {
                Log.Error(e, null);
                return null;
            }
        }

        /// <summary>
        /// Decodes and decipheres but does not decompress the data.
        /// </summary>
        /// <param name="cipher">The cipher.</param>
        /// <param name="data">The data buffer.</param>
        /// <returns>The resulting decoded, unencrypted buffer.</returns>
        public static byte[] DecryptBase64Bytes(string cipher, string data)
        {
            if (StringHelper.IsNullOrEmpty(cipher))
            {
                Log.Warn("No cipher");
                return null;
            }

            if (StringHelper.IsNullOrEmpty(data) == true)
            {
                Log.Warn("No data.");
                return null;
            }

            // There is no decompression step, so input must come from an uncompressed encoder such
            // as EncryptToUrlSafeBase64.
            try
            {
                //---- This will decode the string by to it's pure data form (all bytes).
                byte[] dataArray = Convert.FromBase64String(RestoreBase64(data));
                if ((dataArray == null) || (0 == dataArray.Length))
                {
                    Log.Warn("Could not decode data.");
                    return null;
                }

                //---- This will decrypt the array if we encrypted it before sending the message.
                if (!SecureStorage.DecryptWithBlowfish(cipher, dataArray))
                {
                    Log.Warn("Could not decrypt data.");
                    return null;
                }

                //---- We're done!
                return dataArray;
            }
            catch (Exception e)
            {
                Log.Error(e, null);
                return null;
            }
        }

        /// <summary>
        /// Decodes and decipheres, but does not decompress the string. If usesNull is true,
        /// null is returned when the plain text lacks a trailing null, otherwise the null is removed.
        /// </summary>
        /// <param name="cipher">The cipher.</param>
        /// <param name="data">The buffer.</param>
        /// <param name="usesNull">True if the plain text ends with a NULL character.</param>
        /// <returns>The plaintext value.</returns>
        public static string DecryptTextFromBase64(string cipher, string data, bool usesNull = true)
        {
            byte[] plainText = DecryptBase64Bytes(cipher, data);
            if (plainText == null)
            {
                //NLogger is already invoked.
                return null;
            }
            else if (plainText.Length < 1)
            {
                Log.Warn("No bytes.");
                return null;
            }
            else if (usesNull == true && plainText[plainText.Length - 1] != 0x00)
            {
                Log.Warn("Not null terminated.");
                return null;
            }          

            try
            {
                // usesNull decides whether the final byte, already checked to be 0, is left out of
                // the string.
                return Encoding.UTF8.GetString(plainText, 0, usesNull == true ? plainText.Length - 1 : plainText.Length);
            }
            catch (Exception x)
            {
                Log.Error(x, null);
                return null;
            }
        }


        //=====================================================================================
        /// <summary>
        /// Takes an array of bytes and returns a safely
        /// encoded string containing the data. This function does not run any compression or
        /// encryption on the buffer, but it will run the were necessary replacements to provide
        /// safe base 64 encoding using the Convert library.
        /// </summary>
        ///
        /// <param name="data">The data.</param>
        /// <returns>A string version of the passed data.</returns>
        public static string EncodeBytesUrlSafe(byte[] data)
        {
            if ((data == null) || (0 == data.Length))
            {
                Log.Warn("No data.");
                return null;
            }

            string b64;
            try
            {
                //---- Encode the bytes so it is transport friendly.
                b64 = Convert.ToBase64String(data);
                //---- We're done!
            }
            catch (Exception e)
            {
                Log.Error(e, null);
                return null;
            }

            // MakeUrlSafe runs outside the try because it only replaces characters.
            return MakeUrlSafe(b64);
        }

        //=====================================================================================
        /// <summary>
        /// Takes in a string and returns its ASCII bytes as a safely encoded base 64 string,
        /// without encryption or compression.
        /// </summary>
        /// <param name="data">The text to encode.</param>
        /// <returns>The encoded text or null if something went wrong.</returns>
        public static string EncodeTextToBase64Url(string data)
        {
            //---- Must have text.
            if (data == null || data.Length == 0)
            {
                Log.Warn("No text");
                return null;
            }

            // The text goes out as ASCII bytes, and DecodeBase64UrlText reads it back with the
            // matching ASCII conversion.
            byte[] dataBytes = JsonStore.StringToAsciiBytes(data, false);
            if ((dataBytes == null) || (0 == dataBytes.Length))
            {
                Log.Warn("No data");
                return null;
            }
            return EncodeBytesUrlSafe(dataBytes);
        }

        //=====================================================================================
        /// <summary>
        /// Takes a string which has been safely base 64 encoded and returns the
        /// decoded version of it. If if for some reason the decoding cannot take place
        /// then this method will return null.  It will also log any errors.
        /// </summary>
        /// <param name="data">The safely base 64 encoded data string</param>
        /// <returns>The decoded version of data, null if cannot be done.</returns>
        public static byte[] DecodeBase64UrlBytes(string data)
        {
            if (data == null || data.Length == 0)
            {
                Log.Warn("No data.");
                return null;
            }

            // Standard Base64 input is also accepted, since RestoreBase64 leaves it unchanged.
            string safeData = RestoreBase64(data);

            byte[] dataBytes;
            try
            {
                dataBytes = Convert.FromBase64String(safeData);
            }
            catch (Exception e)
            {
                Log.Error(e, null);
                return null;
            }

            // Whitespace-only input decodes to an empty array. That array is returned rather than
            // null, so callers must test for both.
            if ((dataBytes == null) || (0 == dataBytes.Length))
            {
                Log.Warn("No decoded data.");
                return dataBytes;
            }

            //---- Return it!
            return dataBytes;
        }

        //=====================================================================================
        /// <summary>
        /// Takes in a safely base 64 encoded string and returns the equivalent ASCII text if possible,
        /// or null if not.
        /// </summary>
        /// <param name="data">The data string to convert</param>
        /// <returns>The decoded text.</returns>
        public static string DecodeBase64UrlText(string data)
        {
            if (data == null || data.Length == 0)
            {
                Log.Warn("No text");
                return null;
            }

            byte[] dataBytes = DecodeBase64UrlBytes(data);
            // Null and empty are treated alike here.
            if ((dataBytes == null) || (0 == dataBytes.Length))
            {
                Log.Warn("No data");
                return null;
            }
            return JsonStore.AsciiBytesToString(dataBytes, false);
        }

        /// <summary>
        /// Takes an array of bytes, encrypts and deflates it and returns the deflated bytes.
        /// </summary>
        ///
        /// <param name="cipher">
        /// An identifier of the cipher.
        /// </param>
        /// <param name="data">
        /// The plain text buffer as an array.
        /// </param>
        /// <param name="addNull">
        /// Not used by the processing.
        /// </param>
        ///
        /// <returns>
        /// An encrypted and deflated array of bytes.
        /// </returns>
        ///
        /// <remarks>
        /// Make sure to pass in your cipher appropriately. We do not check to see if the cipher is correct
        /// or not!
        /// </remarks>
        public static byte[] EncryptAndCompressBytes(string cipher, byte[] data, bool addNull = true)
        {
            //---- No cipher?
            if (StringHelper.IsNullOrEmpty(cipher))
            {
                Log.Warn("No cipher");
                return null;
            }

            //---- No data?
            if ((data == null) || (0 == data.Length))
            {
                Log.Warn("No data.");
                return null;
            }

            // EncryptBytesFromOffset works on a copy, so data is left unencrypted for the caller.
            byte[] xdata = EncryptBytesFromOffset(cipher, data, 0);
            if (xdata == null) {
                //---- Already logged.
                return null;
            }

            //---- Compress the array.
            byte[] results = Compress(xdata);
            // Compressing after encryption matches EncryptCompressToText, and
            // DecryptAndDecompressBytes reverses it.
            if ((results == null) || (0 == results.Length))
            {
                Log.Warn("Could not deflate data.");
                return null;
            }

            //---- We're done.
            return results;
        }

        /// <summary>
        /// Takes an array of bytes, deflates it and returns the deflated bytes.
        /// </summary>
        ///
        /// <param name="data">
        /// The plain text buffer as an array.
        /// </param>
        /// <param name="addNull">
        /// Not used by the processing.
        /// </param>
        ///
        /// <returns>
        /// A deflated array of bytes.
        /// </returns>
        public static byte[] CompressBytes(byte[] data, bool addNull = true)
        {
            //---- No data?
            if ((data == null) || (0 == data.Length))
            {
                Log.Warn("No data.");
                return null;
            }

            try
            {
                //---- Compress the array.
                byte[] results = Compress(data);
                if ((results == null) || (0 == results.Length))
                {
                    Log.Warn("Could not deflate data.");
                    return null;
                }

                //---- We're done.
                return results;
            }
            catch (Exception e)
            {
                Log.Error(e, null);
                return null;
            }
        }

        /// <summary>
        /// Takes an array of bytes, and inflates it (i.e. uncompresses it).
        /// </summary>
        ///
        /// <param name="data">
        /// The raw (source) array of bytes to decompress.
        /// </param>
        ///
        /// <returns>
        /// The resulting uncompressed array of bytes.
        /// </returns>
        public static byte[] DecompressBytes(byte[] data)
        {
            //---- No data?
            if ((data == null) || (0 == data.Length))
            {
                Log.Warn("No data.");
                return null;
            }

            //---- Decompress the array.  There's no clean up for the deflater so we
            //---- don't even bother to use a using. The GC will handle it for us.

            byte[] results = Decompress(data);
            if ((results == null) || (0 == results.Length))
            {
                Log.Warn("Could not inflate data.");
                return null;
            }

            //---- We're done.
            return results;
        }

        /// <summary>
        /// Takes a string, converts it to UTF8 bytes and deflates them.
        /// </summary>
        ///
        /// <param name="data">
        /// The string to compress.
        /// </param>
        ///
        /// <returns>
        /// The compressed array of bytes or null if it could not happen.
        /// </returns>
        public static byte[] CompressEncodedText(string data)
        {
            // These bytes are only compressed, and DecompressToEncodedText reads them back.
            byte[] dataBytes = JsonStore.StringToUtf8Bytes(data, true);
            if (dataBytes == null)
            {
                //NLog Logged Already
                return null;
            }
            return CompressBytes(dataBytes, true);
        }

        /// <summary>
        /// Takes an array of bytes, decompresses (it's assumed this was compressed) it and makes the
        /// resulting buffer into a string.
        /// </summary>
        ///
        /// <param name="data">
        /// The data.
        /// </param>
        /// <param name="usesNull">
        /// True if the resulting buffer ends with a NULL character.
        /// </param>
        ///
        /// <returns>
        /// The resulting string.
        /// </returns>
        public static string DecompressToEncodedText(byte[] data, bool usesNull = true)
        {
            if (data == null)
            {
                Log.InvalidArgument(null);
                return null;
            }

            byte[] plainText = DecompressBytes(data);
            if (plainText == null)
            {
                //NLogger is already invoked.
                return null;
            }

            return JsonStore.Utf8BytesToString(plainText, usesNull);         
        }

        //=====================================================================================
        /// <summary>
        /// Takes in the raw data, inflates (i.e. uncompresses) it, and then returns the binary
        /// equivalent.  At this point, the data may still be encrypted in which case
        /// a decrypt() call would be made, but we don't do that here.
        /// </summary>
        /// <param name="data">The data bytes to uncompress and return.</param>
        /// <param name="offset">Offset in data where compressed data begins.</param>
        /// <param name="length">Length of the compressed data.</param>
        /// <param name="start">The point at which decompressed data should end up in.</param>
        /// <returns>The resulting array of uncompressed data.</returns>
        public static byte[] InflateBytesRange(byte[] data, int offset, int length, int start = 0)
        {
            //---- Make sure we were handed something... actually I don't think this can
            //---- ever fail!
            if (ArrayHelper.IsNullOrEmpty<byte>(data, false))
            {
                Log.Warn("No data.");
                return null;
            }

            // offset and length select the compressed slice. start reserves that many leading
            // bytes in the result, so zero is allowed but a negative value is not.
            if ((offset < 0) || (length <= 0) || (start < 0))
            {
                Log.InvalidArgument(null);
                return null;
            }

            // The slice must lie wholly inside data. With offset 4 and length 10, data needs at
            // least 14 bytes.
            if ((offset + length) > data.Length)
            {
                Log.Warn("Not enough data.");
                return null;
            }

            if ((data == null) || (data.Length <= offset))
            {
                Log.Warn("No data.");
                return null;
            }

            //---- Decompress the array.  There's no clean up for the deflater so we
            //---- don't even bother to use a using. The GC will handle it for us.

            byte[] results = InflateRangeSafe(data, offset, length, start);
            if ((results == null) || (0 == results.Length))
            {
                Log.Warn("Could not inflate data.");
                return null;
            }

            //---- We're done.
            return results;
        }

        //=====================================================================================
        /// <summary>
        /// Takes an array of bytes, inflates it and then provides a string representation of it.
        /// </summary>
        /// <param name="data">The data to inflate and stringify</param>
        /// <returns>The stringified version of inflated data.</returns>
        public static string DecompressToUtf8Text(byte[] data)
        {
            byte[] uncompressed = DecompressBytes(data);
            if (uncompressed == null)
            {
                //NLog HAs been invoked
                return null;
            }

            //---- Don't complain about null terminators... :)
            try
            {
                return Encoding.UTF8.GetString(uncompressed, 0, uncompressed.Length);
            }
            catch (Exception e)
            {
                Log.Error(e, null);
                return null;
            }
        }

        /// <summary>
        /// Takes the passed data, decompresses and then decipheres it.
        /// </summary>
        ///
        /// <param name="cipher">
        /// The cipher.
        /// </param>
        /// <param name="data">
        /// The data to decompress and decipher.
        /// </param>
        ///
        /// <returns>
        /// The resulting buffer or null if it can't be done.
        /// </returns>
        ///
        /// <remarks>
        /// Make sure to pass in your cipher appropriately. We do not check to see if the cipher is correct
        /// or not!
        /// </remarks>
        public static byte[] DecryptAndDecompressBytes(string cipher, byte[] data)
        {
            //---- No cipher?
            if (StringHelper.IsNullOrEmpty(cipher))
            {
                Log.Warn("No cipher");
                return null;
            }

            //---- No data?
            if ((data == null) || (0 == data.Length))
            {
                Log.Warn("No data.");
                return null;
            }

            //---- Decompress the array.  There's no clean up for the deflater so we
            //---- don't even bother to use a using. The GC will handle it for us.
            byte[] results = Decompress(data);
            // This uses the same order as the other decoders: inflate first, then decrypt the
            // result in place.
            if ((results == null) || (0 == results.Length))
            {
                Log.Warn("Could not inflate data.");
                return null;
            }

            //---- Now the decipher.
            if (!SecureStorage.DecryptWithBlowfish(cipher, results))
            {
                Log.Warn("Could not decrypt data.");
                return null;
            }

            //---- Final results.
            return results;
        }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// Takes a byte buffer (assumed to have been deflated), uncompresses a range of it
        /// and decrypts the result from the starting point on. Available with no base 64
        /// encoding. Could be used locally... 
        /// </summary>
        /// <param name="cipher">The cipher to use</param>
        /// <param name="data">The data buffer (deflated)</param>
        /// <param name="offset">Where the deflated data begins.</param>
        /// <param name="length">Length of the deflated data.</param>
        /// <param name="start">The starting point of the data (ciphered)</param>
        /// <returns>The uncompressed and decrypted data.</returns>
        public static byte[] UncompressAndDecryptRange(string cipher, byte[] data, int offset, int length, int start = 0)
        {
            //---- Make sure we ahve a decipher to use.
            if (StringHelper.IsNullOrEmpty(cipher))
            {
                Log.Warn("No cipher");
                return null;
            }

            //---- Make sure we were handed something... actually I don't think this can
            //---- ever fail!
            if (ArrayHelper.IsNullOrEmpty<byte>(data, false))
            {
                Log.Warn("No data.");
                return null;
            }

            //---- Vet the other arguments.
            if ((offset < 0) || (length <= 0) || (start < 0))
            {
                Log.InvalidArgument(null);
                return null;
            }

            if ((offset + length) > data.Length)
            {
                Log.Warn("Not enough data.");
                return null;
            }

            // With start 4 the result holds 4 zero bytes ahead of the inflated data.
            byte[] results = InflateRangeSafe(data, offset, length, start);
            if ((results == null) || (0 == results.Length))
            {
                Log.Warn("Could not uncompress data.");
                return null;
            }

            // Only the inflated bytes after the reserved prefix are decrypted. The first start
            // bytes are left as they are.
            if (!SecureStorage.DecryptWithBlowfishRange(cipher, results, start, results.Length - start))
            {
                Log.Warn("Could not decrypt data.");
                return null;
            }
            return results;
        }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// Takes a copy of a byte buffer, and encrypts it for secure transport. Available
        /// with no deflate or base 64 encoding. Could be used locally... 
        /// </summary>
        /// <param name="cipher">The cipher to use</param>
        /// <param name="data">The data buffer to secure (should be deflated first)</param>
        /// <param name="start">Where in the data to begin encrypting</param>
        /// <returns>The encrypted data.</returns>
        public static byte[] EncryptBytesFromOffset(string cipher, byte[] data, int start = 0)
        {
            //---- Make sure we ahve a cipher to use.
            if (StringHelper.IsNullOrEmpty(cipher))
            {
                Log.Warn("No cipher");
                return null;
            }

            //---- Make sure we were handed something... actually I don't think this can
            //---- ever fail!
            if ((data == null) || (0 == data.Length))
            {
                Log.Warn("No data.");
                return null;
            }

            // start is the first index encrypted, and bytes before it stay plain.
            if (start < 0)
            {
                Log.InvalidArgument(null);
                return null;
            }

            // A positive start must leave at least one byte to encrypt. start 0 is allowed for any
            // non-empty array.
            if ((start > 0) && (data.Length <= start))
            {
                Log.Warn("Not enough data.");
                return null;
            }

            //---- Copy the data so the original is untouched.
            byte[] results = ArrayUtil.CloneArray<byte>(data, true);

            //---- Encrypt the bytes.
            if (!SecureStorage.EncryptWithBlowfish(cipher, results, start))
            {
                Log.Warn("Could not encrypt data.");
                return null;
            }

            //---- We're done!
            return results;
        }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// Takes a byte buffer, and encrypts it in place for secure transport. Available
        /// with no deflate or base 64 encoding. Could be used locally... 
        /// </summary>
        /// <param name="cipher">The cipher to use</param>
        /// <param name="data">The data buffer to secure (should be deflated first)</param>
        /// <param name="start">Where in the data to begin encrypting</param>
        /// <returns>True if the encryption worked or false if it was bad.</returns>
        public static bool EncryptBytesInPlace(string cipher, byte[] data, int start = 0)
        {
            //---- Make sure we ahve a cipher to use.
            if (StringHelper.IsNullOrEmpty(cipher))
            {
                Log.Warn("No cipher");
                return false;
            }

            //---- Make sure we were handed something... actually I don't think this can
            //---- ever fail!
            if ((data == null) || (0 == data.Length))
            {
                Log.Warn("No data.");
                return false;
            }

            if (start < 0)
            {
                Log.InvalidArgument(null);
                return false;
            }

            // The same bounds apply as in EncryptBytesFromOffset, but here data itself is changed.
            if ((start > 0) && (data.Length <= start))
            {
                Log.Warn("Not enough data.");
                return false;
            }

            //---- Encrypt the bytes.
            if (!SecureStorage.EncryptWithBlowfish(cipher, data, start))
            {
                Log.Warn("Could not encrypt data.");
                return false;
            }

            //---- We're done!
            return true;
        }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// Takes a copy of a byte buffer and decrypts it. Available with no deflate or
        /// base 64 encoding. Could be used locally... 
        /// </summary>
        /// <param name="cipher">The cipher to use</param>
        /// <param name="data">The data buffer to decrypt</param>
        /// <returns>The decrypted data.</returns>
        public static byte[] DecryptCopiedBytes(string cipher, byte[] data)
        {
            //---- Make sure we ahve a decipher to use.
            if (StringHelper.IsNullOrEmpty(cipher))
            {
                Log.Warn("No cipher");
                return null;
            }

            //---- Make sure we were handed something... actually I don't think this can
            //---- ever fail!
            if (ArrayHelper.IsNullOrEmpty<byte>(data, false))
            {
                Log.Warn("No data.");
                return null;
            }

            //---- Copy the data so the original is untouched.
            byte[] dataCiphered = ArrayUtil.CloneArray<byte>(data, true);
            if (dataCiphered == null)
            {
                //AL logged
                return null;
            }

            if (!SecureStorage.DecryptWithBlowfish(cipher, dataCiphered))
            {
                Log.Warn("Could not decrypt data.");
                return null;
            }
            return dataCiphered;
        }

        /// <summary>
        /// Decrypts a copy of data from offset for length bytes, so data itself is not changed.
        /// </summary>
        public static byte[] DecryptRangeCopy(string cipher, byte[] data, int offset, int length)
        {
            //---- Make sure we ahve a decipher to use.
            if (StringHelper.IsNullOrEmpty(cipher))
            {
                Log.Warn("No cipher");
                return null;
            }

            //---- Make sure we were handed something... actually I don't think this can
            //---- ever fail!
            if (ArrayHelper.IsNullOrEmpty<byte>(data, false))
            {
                Log.Warn("No data.");
                return null;
            }

            // Both bounds are checked before copying. Offset 2 with length 6 needs at least 8
            // bytes.
            if ((offset < 0) || (length <= 0))
            {
                Log.InvalidArgument(null);
                return null;
            }

            if ((offset + length) > data.Length)
            {
                Log.Warn("Not enough data.");
                return null;
            }

            byte[] subset = ArrayUtil.SubArray<byte>(data, offset, length, true, 0);
            if (subset == null)
            {
                //ALREADY INVOKED
                return null;
            }

            if (!SecureStorage.DecryptWithBlowfish(cipher, subset))
            {
                Log.Warn("Could not decrypt data.");
                return null;
            }
            return subset;
        }

        /// <summary>
        /// Like DecryptRangeCopy, but the returned array is decrypted from index skip to its end.
        /// </summary>
        public static byte[] DecryptRangeWithOffset(string cipher, byte[] data, int offset, int length, int skip)
        {
            //---- Make sure we ahve a decipher to use.
            if (StringHelper.IsNullOrEmpty(cipher))
            {
                Log.Warn("No cipher");
                return null;
            }

            //---- Make sure we were handed something... actually I don't think this can
            //---- ever fail!
            if (ArrayHelper.IsNullOrEmpty<byte>(data, false))
            {
                Log.Warn("No data.");
                return null;
            }

            // skip must be positive here. A zero skip is the case DecryptRangeCopy handles.
            if ((offset < 0) || (length <= 0) || (skip <= 0))
            {
                Log.InvalidArgument(null);
                return null;
            }

            if ((offset + length) > data.Length)
            {
                Log.Warn("Not enough data.");
                return null;
            }

            byte[] dataToDecipher = ArrayUtil.SubArray<byte>(data, offset, length, true, skip);
            if (dataToDecipher == null)
            {
                //ALREADY INVOKED
                return null;
            }

            if (!SecureStorage.DecryptWithBlowfishRange(cipher, dataToDecipher, skip, dataToDecipher.Length - skip))
            {
                Log.Warn("Could not decrypt data.");
                return null;
            }
            return dataToDecipher;
        }

        /// <summary>
        /// No arguments are checked here. If the copy or its encryption fails, false is returned
        /// and data is unchanged, because encryption works on the copy.
        /// </summary>
        public static bool EncryptRangeInPlace(string cipher, byte[] data, int offset, int length)
        {
            //---- The range is encrypted in a copy, which is then put back.
            byte[] subset = ArrayUtil.SubArray<byte>(data, offset, length, true, 0);
            if ((subset == null) || !SecureStorage.EncryptWithBlowfish(cipher, subset, 0))
            {
                return false;
            }
            // The encrypted copy is written back over the original range, length bytes from
            // offset.
            System.Buffer.BlockCopy(subset, 0, data, offset, length);
            return true;
        }

        //-----------------------------------------------------------------------------
        // Some helper functions...
        //-----------------------------------------------------------------------------


        /// <summary>
        /// Compresses dataIn.
        /// </summary>
        ///
        /// <param name="dataIn">
        /// The data in to deflate.
        /// </param>
        ///
        /// <returns>
        /// Compressed and deflated data.
        /// </returns>
        private static byte[] Compress(byte[] dataIn)
        {
            Ionic.Zlib.Extra.EnsureUsingCorrectVersion();
            // Exceptions are logged and turned into null, which every caller treats as failure.
            try
            {
                // ZlibStream produces zlib-framed output, so Decompress and InflateRange, which
                // also use ZlibStream, can read it, while raw deflate or gzip readers cannot.
                return Ionic.Zlib.ZlibStream.CompressBuffer(dataIn);
            }
            catch (Exception e)
            {
                Log.Error(e, null);
                return null;
            }
        }

        /// <summary>
        /// Decompresses dataIn.
        /// </summary>
        ///
        /// <param name="dataIn">
        /// The data in to inflate.
        /// </param>
        ///
        /// <returns>
        /// Decompressed and inflated data.
        /// </returns>
        private static byte[] Decompress(byte[] dataIn)
        {
            Ionic.Zlib.Extra.EnsureUsingCorrectVersion();
            try
            {
                // Input that is not zlib-framed throws and yields null.
                return Ionic.Zlib.ZlibStream.UncompressBuffer(dataIn);
            }
            catch (Exception e)
            {
                Log.Error(e, null);
                return null;
            }
        }

        /// <summary>
        /// Wraps InflateRange so that decompression errors are logged and returned as null.
        /// </summary>
        private static byte[] InflateRangeSafe(byte[] data, int offset, int length, int start)
        {

            Ionic.Zlib.Extra.EnsureUsingCorrectVersion();
            try
            {
                return InflateRange(data, offset, length, start);
            }
            catch (Exception e)
            {
                Log.Error(e, null);
                return null;
            }
        }

        /// <summary>
        /// Inflates a range of an array of bytes.
        /// </summary>
        ///
        /// <param name="data">The array of bytes to decompress.</param>
        /// <param name="offset">Offset in data where compressed data begins/</param>
        /// <param name="size">total length/size</param>
        /// <param name="skip">The point at which decompressed data should end up in.</param>
        /// <returns>The inflated data.</returns>
        private static byte[] InflateRange(byte[] data, int offset, int size, int skip)
        {
            // The MemoryStream reads the slice of data where it lies, without copying it.
            using (var msIn = new MemoryStream(data, offset, size))
            {
                Stream z = new ZlibStream(msIn, CompressionMode.Decompress);
                // A positive skip needs the reserved prefix that ReadToArray builds. Otherwise the
                // whole stream is inflated directly.
                if (skip > 0)
                {
                    return ReadToArray(z, skip);
                }
                else
                {
                    return ZlibBaseStream.UncompressBuffer(data, z);
                }
            }
        }

        /// <summary>
        /// Copies the stream through memory into a new array.
        /// </summary>
        ///
        /// <param name="compressor">
        /// The compressor.
        /// </param>
        /// <param name="start">
        /// The starting point from uncompressed data.
        /// </param>
        ///
        /// <returns>
        /// uncompressed data.
        /// </returns>
        private static byte[] ReadToArray(Stream compressor, int start)
        {
            byte[] buffer = new byte[1024];
            using (var memoryStream = new MemoryStream())
            {
                // Disposing compressor here closes the zlib stream once it is drained.
                using (compressor)
                {
                    int read;
                    // Read returns 0 only at the end of the inflated stream. Chunks of up to 1024
                    // bytes are appended until then.
                    while ((read = compressor.Read(buffer, 0, buffer.Length)) != 0)
                        memoryStream.Write(buffer, 0, read);
                }

                memoryStream.Flush();
                // Rewinding is needed before the written bytes can be read back out.
                memoryStream.Position = 0;

                // The first start bytes stay zero. With start 4 and 10 inflated bytes, the result
                // is 14 long with the data at 4 to 13.
                byte[] results = new byte[start + memoryStream.Length];
                // A MemoryStream returns every buffered byte asked for in one call, so a single
                // Read fills the rest of results.
                memoryStream.Read(results, start, results.Length - start);

                return results;
            }
        }
    }
}
