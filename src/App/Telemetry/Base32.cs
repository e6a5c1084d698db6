using System;

namespace App.Telemetry
{
    /// <summary>
    /// A static class holding helper functions to encode and decode Base32
    /// strings.  Base32 encoding is useful where case-insensitive identifiers
    /// are needed, i.e. filepaths, URLs etc. 
    /// </summary>
    public static class Base32
    {
        /// <summary>
        /// A string holding all of the valid Base32 characters. Max value (value
        /// of index), is 31.
        /// </summary>
        public static readonly char[] Base32Alphabet = "ABCDEFGHIJKMNPQRSTUVWXYZ23456789".ToCharArray();

        /// <summary>
        /// Each input byte supplies 8 bits and each output character carries 5, so 5 bytes (40
        /// bits) map to exactly 8 characters.
        /// </summary>
        private const int BitsPerByte = 8;
        private const int BitsPerCharacter = 5;

        /// <summary>
        /// Converts the provided byte array into a Base32 encoded string.
        /// </summary>
        /// <param name="bytes">The data to be encoded</param>
        /// <returns>The encoded Base32 string.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if the data is null or empty.
        /// </exception>
        public static string EncodeBase32(byte[] bytes)
        {
            //---- Not one byte of data. Always bad.
            if (bytes == null || bytes.Length == 0)
                throw new ArgumentNullException("input");

            //---- Calc and init our string size.
            int outputLength = (int)Math.Ceiling((double)bytes.Length / 5d) * 8;
            // The length is rounded up to whole 8-character groups: 1 byte gives 8, 5 bytes give 8
            // and 6 bytes give 16. Slots not filled by data become '='.
            char[] returnArray = new char[outputLength];

            //---- Init our working variables.
            byte currentByte = 0, bitsRemaining = BitsPerCharacter;
            // bitsRemaining counts the bits still needed to complete the 5-bit value in
            // currentByte. At the top of each pass it cycles through 5, 2, 4, 1, 3 and back to 5
            // after every fifth byte.
            int arrayIndex = 0;

            //---- Convert each input byte to Base32
            foreach (byte b in bytes)
            {
                //---- Add as much of the current byte as possible.
                currentByte = (byte)(currentByte | (b >> (BitsPerByte - bitsRemaining)));
                // The top bitsRemaining bits of b complete the pending value. For a fresh group,
                // where 5 bits are needed, this is b >> 3.
                returnArray[arrayIndex++] = ValueToChar(currentByte);
                
                //---- If its NOT the end of the byte...
                if (bitsRemaining < 4)
                {
                    //---- Get the remaining bits of this byte.
                    currentByte = (byte)((b >> (3 - bitsRemaining)) & 31);
                    // When fewer than 4 bits were needed, at least 5 unused bits are left in b,
                    // enough for a whole extra character. With 2 needed, bits 5 to 1 of b form it.
                    returnArray[arrayIndex++] = ValueToChar(currentByte);

                    //---- Calc remaining bits.
                    bitsRemaining += BitsPerCharacter;
                }

                //---- Calc next pass info.
                bitsRemaining -= 3;
                // The unused low bits of b move to the top of the next 5-bit value, and
                // bitsRemaining becomes the count still missing. After the first byte, its 3 low
                // bits are shifted left by 2 and 2 bits are still needed.
                currentByte = (byte)((b << bitsRemaining) & 31);
            }

            //---- If there are remaining bits, create the last character out them.
            if (arrayIndex != outputLength)
                returnArray[arrayIndex++] = ValueToChar(currentByte);

            //---- If any characters are left over, add '=' to pad.
            while (arrayIndex != outputLength)
                returnArray[arrayIndex++] = '=';

            //---- Convert back to a string and return it.
            return new string(returnArray);
        }

        //==========================================================================
        /// <summary>
        /// Converts a string to a byte array, decoding it from Base32.
        /// </summary>
        /// <param name="input">The string to be decoded.</param>
        /// <returns>A byte array.</returns>
        public static byte[] DecodeBase32(string input)
        {
            //---- Nothing, nein, nada...
            if (string.IsNullOrEmpty(input))
                throw new ArgumentNullException("input");

            //---- Unwrap the bloody thing.
            input = input.TrimEnd(new char[] { '=' });

            //---- Init our array to return..
            int outputSize = input.Length * 5 / 8;
            // Trailing bits that do not make a whole byte are dropped. 8 characters give 5 bytes,
            // and a 1-byte value trimmed to its 2 data characters gives 10 / 8 = 1 byte.
            byte[] returnArray = new byte[outputSize];

            //---- Init working vars.
            byte currentByte = 0, bitsRemaining = BitsPerByte;
            // bitsRemaining counts the free bits left in currentByte. It starts at 8 and stays
            // between 1 and 8 after each character.
            int mask, arrayIndex = 0;

            //---- Handle each character...
            foreach (char c in input)
            {
                // This throws ArgumentException for any character outside the alphabet, including
                // lowercase letters.
                int cValue = CharToValue(c);

                //---- If the entire character fits into the current byte, 
                //---- add all of it... 
                if (bitsRemaining > BitsPerCharacter)
                {
                    // This places the 5-bit value just below the bits already filled. With 8 free
                    // bits it lands in bits 7 to 3.
                    mask = cValue << (bitsRemaining - 5);
                    currentByte = (byte)(currentByte | mask);
                    bitsRemaining -= 5;
                }
                else
                {
                    //---- Part that will fit... 
                    mask = cValue >> (5 - bitsRemaining);
                    // Exactly 5 free bits also takes this branch, so a byte is emitted as soon as
                    // it is full.
                    currentByte = (byte)(currentByte | mask);
                    returnArray[arrayIndex++] = currentByte;

                    //---- Whats left... 
                    currentByte = (byte)(cValue << (3 + bitsRemaining));
                    bitsRemaining += 3;
                }
            }

            //---- Return our hard work.
            if (arrayIndex != outputSize)
                returnArray[arrayIndex] = currentByte;

            // A partial byte is stored only while a slot is still free. Bits beyond outputSize are
            // discarded.
            return returnArray;
        }

        //=====================================================================================
        /// <summary>
        /// Converts a provided Base-32 character to its (byte) value.  If the character
        /// is invalid, an exception is thrown.
        /// </summary>
        /// <param name="c">The Base-32 character to convert tot eh equivalent byte value.</param>
        /// <returns>The (byte) value for the provided character, if it was valid.</returns>
        /// <exception cref="System.ArgumentException">Thrown if the provided character is not
        /// a valid Base-32 character.</exception>
        private static int CharToValue(char c)
        {
            //---- Scan for a matching character...
            for (int index = 0; index < Base32Alphabet.Length; index++)
            {
                // The match is case-sensitive, so callers that accept lowercase must convert it
                // first.
                if (c == Base32Alphabet[index])
                    return index;
            }

            //---- Bad char...
            throw new ArgumentException("Character '" + c + "' is not a Base32 character.", "c");
        }

        //=====================================================================================
        /// <summary>
        /// Converts the (byte) value of a provided Base-32 character in to the representative 
        /// character.  If the byte value is not in the range of a valid Base32 character,
        /// an exception is thrown.
        /// </summary>
        /// <param name="b">The (byte value) to encode to the equivalent Base32 character.</param>
        /// <returns>The equivalent Base32 character of the provided byte.</returns>
        /// <exception cref="System.ArgumentException">Thrown if the provided (byte) value was
        /// not a valid Base32 character.</exception>
        private static char ValueToChar(byte b)
        {
            //---- Check valid ranges.
            if (b < 0 || b >= Base32Alphabet.Length)
                throw new ArgumentException("Byte " + b + " is not a value Base32 value.", "b");

            // b lies within 0 to 31 here, one index for each of the 32 alphabet entries.
            return Base32Alphabet[b];
        }
    }
}
