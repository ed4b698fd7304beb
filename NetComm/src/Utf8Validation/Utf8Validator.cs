/*
 * Checks byte arrays for multi-byte text layouts by turning each byte into an eight-character
 * binary string and testing its prefix. Two validators walk the array with their own cursor: one
 * follows UTF-8-style lead and continuation bytes, the other two-byte pairs. Both report through
 * hasMultiByte whether they accepted any multi-byte sequence. A third check only looks for any
 * byte of 128 or more. No state is shared, and an empty array validates as true.
 */
using System;
using System.Runtime.CompilerServices;

namespace Utf8Validation
{
    class Utf8Validator
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ValidateUtf8(byte[] bytes, out bool hasMultiByte)
        {
            hasMultiByte = false;

            for (int index = 0; index < bytes.Length;)
            {
                byte current = bytes[index];

                string bits = Convert.ToString(current, 2).PadLeft(8, '0');
                if (bits.StartsWith("1"))
                {
                    bool isLeadByte = bits.StartsWith("11");
                    if (isLeadByte)
                    {
                        // The count of leading one bits gives the sequence length: 0xC3 is
                        // 11000011, so the first zero sits at index 2 and one continuation byte
                        // follows.
                        int sequenceLength = bits.IndexOf("0");
                        if (sequenceLength > 0)
                        {
                            for (int offset = 1; offset < sequenceLength; offset++)
                            {
                                // A sequence that runs past the end of the array rejects the
                                // input.
                                if (index + offset >= bytes.Length)
                                {
                                    return false;
                                }

                                byte continuation = bytes[index + offset];
                                string continuationBits = Convert.ToString(continuation, 2).PadLeft(8, '0');
                                // Every continuation byte must match 10xxxxxx.
                                if (!continuationBits.StartsWith("10"))
                                {
                                    return false;
                                }
                            }

                            hasMultiByte = true;
                            int skip = sequenceLength - 1;
                            if (skip > 0)
                            {
                                // This moves past the continuation bytes, and the index++ below
                                // then steps over the lead byte, so 0xC3 0xA9 advances the cursor
                                // by two.
                                index += skip;
                            }
                        }
                    }
                    else
                    {
                        // A 10xxxxxx byte with no lead byte before it is rejected.
                        return false;
                    }
                }

                index++;
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ValidateDoubleByteLayout(byte[] bytes, out bool hasMultiByte)
        {
            hasMultiByte = false;

            for (int index = 0; index < bytes.Length;)
            {
                byte first = bytes[index];
                string bits = Convert.ToString(first, 2).PadLeft(8, '0');
                if (bits.StartsWith("1"))
                {
                    // A high-bit byte needs a partner byte, so a high-bit byte in the last
                    // position fails.
                    if (index + 1 >= bytes.Length)
                    {
                        return false;
                    }

                    byte second = bytes[index + 1];
                    string secondBits = Convert.ToString(second, 2).PadLeft(8, '0');
                    // Both bytes must lie in 64 to 254. For example, 0x81 0x40 passes, while 0xFF
                    // or a second byte below 64 fails.
                    if ((first >= 64 && first <= 254) && (second >= 64 && second <= 254))
                    {
                        hasMultiByte = true;
                    }
                    else
                    {
                        return false;
                    }
                    // Together with the index++ below, this skips the whole pair.
                    index++;
                }

                index++;
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ContainsHighBitByte(byte[] bytes)
        {
            for (int index = 0; index < bytes.Length; index++)
            {
                byte current = bytes[index];

                string bits = Convert.ToString(current, 2).PadLeft(8, '0');
                // Returns at the first byte of 128 or more. An empty array gives false.
                if (bits.StartsWith("1"))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
