using System.IO;

/// <summary>
/// Decodes bits from a range-coded stream using adaptive 11-bit probabilities, and builds multi-bit
/// symbols from binary trees of those models. Each bit splits the decoder's range by the model's
/// probability, updates that probability toward the decoded bit, and pulls in a byte once range
/// falls below 2^24. Prob starts at zero until Reset or InitProbabilities sets it to half.
/// </summary>
internal struct BitModel
{
    const int kNumBitModelTotalBits = 11;
    const uint kBitModelTotal = (1 << kNumBitModelTotalBits);
    const int kNumMoveBits = 5;
    const uint kTopValue = (1u << 24);

    uint Prob;

    public uint DecodeBit(RangeDecoder rangeDecoder)
    {
        // Prob is out of 2048, so range 2^24 with Prob 1024 gives a bound of 2^23.
        uint newBound = (rangeDecoder.range >> kNumBitModelTotalBits) * Prob;
        if (rangeDecoder.code < newBound)
        {
            rangeDecoder.range = newBound;
            // Moves Prob 1/32 toward 2048, for example 1024 becomes 1056.
            Prob += (kBitModelTotal - Prob) >> kNumMoveBits;
            if (rangeDecoder.range < kTopValue)
            {
                rangeDecoder.code = (rangeDecoder.code << 8) | (byte)rangeDecoder.inputStream.ReadByte();
                rangeDecoder.range <<= 8;
            }
            return 0;
        }
        else
        {
            rangeDecoder.range -= newBound;
            rangeDecoder.code -= newBound;
            // For example, 1024 becomes 992.
            Prob -= Prob >> kNumMoveBits;
            if (rangeDecoder.range < kTopValue)
            {
                rangeDecoder.code = (rangeDecoder.code << 8) | (byte)rangeDecoder.inputStream.ReadByte();
                rangeDecoder.range <<= 8;
            }
            return 1;
        }
    }
    public void Reset() { Prob = kBitModelTotal >> 1; }
}

internal struct BitTreeDecoder
{
    readonly BitModel[] Models;
    readonly int NumBitLevels;

    public BitTreeDecoder(int numBitLevels)
    {
        NumBitLevels = numBitLevels;
        // Index 0 is unused because the root node is at index 1.
        Models = new BitModel[1 << numBitLevels];
    }

    public void InitProbabilities()
    {
        for (uint i = 1; i < (1 << NumBitLevels); i++)
            Models[i].Reset();
    }

    public uint Decode(RangeDecoder rangeDecoder)
    {
        uint m = 1;
        for (int bitIndex = NumBitLevels; bitIndex > 0; bitIndex--)
            m = (m << 1) + Models[m].DecodeBit(rangeDecoder);
        // For example, with three levels, bits 1,0,1 give m=13 and a result of 5.
        return m - (1u << NumBitLevels);
    }

    public uint DecodeReverse(RangeDecoder rangeDecoder)
    {
        uint m = 1;
        uint symbol = 0;
        for (int bitIndex = 0; bitIndex < NumBitLevels; bitIndex++)
        {
            uint bit = Models[m].DecodeBit(rangeDecoder);
            m <<= 1;
            m += bit;
            // The first bit decoded becomes the lowest bit, so bits 1,1,0 give 3.
            symbol |= (bit << bitIndex);
        }
        return symbol;
    }

    public static uint DecodeReverseAt(BitModel[] Models, uint startIndex,
        RangeDecoder rangeDecoder, int NumBitLevels)
    {
        uint m = 1;
        uint symbol = 0;
        for (int bitIndex = 0; bitIndex < NumBitLevels; bitIndex++)
        {
            // The tree lives inside a shared array, so Models needs startIndex + 2^NumBitLevels -
            // 1 slots.
            uint bit = Models[startIndex + m].DecodeBit(rangeDecoder);
            m <<= 1;
            m += bit;
            symbol |= (bit << bitIndex);
        }
        return symbol;
    }
}

/// <summary>
/// The decoder's state that BitModel reads and writes: the current range, the code read so far
/// and the stream that further bytes are pulled from. A class, so that each bit's changes reach
/// the next.
/// </summary>
internal class RangeDecoder
{
    public uint range;
    public uint code;
    public Stream inputStream;

    /// <summary>
    /// Range starts full, and code is made from the stream's first five bytes, each shifted in
    /// from the right.
    /// </summary>
    public RangeDecoder(Stream stream)
    {
        inputStream = stream;
        range = 0xFFFFFFFF;
        for (int i = 0; i < 5; i++)
            code = (code << 8) | (byte)inputStream.ReadByte();
    }
}
