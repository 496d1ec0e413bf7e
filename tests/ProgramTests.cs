/*
 * Tests the commands end to end by running Main with both console streams captured. Also tests the
 * decoders directly: BitTreeDecoder's forward and reverse reads, how its probabilities adapt, when
 * RangeDecoder pulls input bytes, and DecodeReverseAt on a shared model array. Private members
 * such as channel, FloatValue, EmitNegate and ByteBuffer are reached by reflection, so renaming
 * them breaks these tests only at run time.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

public class ProgramTests
{
    private static readonly Module ProgramModule = typeof(RecordProcessor).Module;

    /// <summary>
    /// Returns the exit code with trimmed output and error text. The finally block puts the old
    /// writers back even if Main throws, so later tests do not write into a stale StringWriter.
    /// </summary>
    private static Tuple<int, string, string> Run(params string[] args)
    {
        StringWriter output = new StringWriter(), error = new StringWriter();
        TextWriter oldOutput = Console.Out, oldError = Console.Error;
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            int code = RecordProcessor.Main(args);
            return Tuple.Create(code, output.ToString().Trim(), error.ToString().Trim());
        }
        finally
        {
            Console.SetOut(oldOutput);
            Console.SetError(oldError);
        }
    }

    /// <summary>
    /// Checks for exit code 0 first, so a failing command shows up as a code mismatch rather than
    /// as an empty string.
    /// </summary>
    private static string Print(params string[] args)
    {
        Tuple<int, string, string> result = Run(args);
        Assert.Equal(0, result.Item1);
        return result.Item2;
    }

    [Fact]
    public void NegPrintsTheNegatedValue()
    {
        Assert.Equal("-2.5", Print("neg", "2.5"));
    }

    [Fact]
    public void DivPrintsTruncatedQuotientWithFirstValueTakenAsRight()
    {
        Assert.Equal("3", Print("div", "7", "2"));
        Assert.Equal("0", Print("div", "2", "7"));
        // -7 by 2 gives -3, not -4, so the quotient is truncated toward zero.
        Assert.Equal("-3", Print("div", "-7", "2"));
    }

    [Fact]
    public void NoOrUnknownCommandPrintsUsageAndFails()
    {
        foreach (string[] args in new[] { new string[0], new[] { "foo" } })
        {
            Tuple<int, string, string> result = Run(args);
            Assert.Equal(1, result.Item1);
            Assert.StartsWith("usage:", result.Item3);
        }
    }

    [Fact]
    public void BadInputPrintsTheMessageAndFails()
    {
        // The division error is caught in Main, so standard output stays empty and the error text
        // is exactly the exception's message.
        Tuple<int, string, string> result = Run("div", "7", "0");
        Assert.Equal(Tuple.Create(1, "", new DivideByZeroException().Message), result);
        // "x" is not an integer, so int.Parse throws before any decoding starts.
        Assert.Equal(1, Run("tree", "x", "1", "00").Item1);
    }

    [Fact]
    public void NegateFlipsTheSignOfZeroAndKeepsNaN()
    {
        // Negating +0 must give -0. Widening -0f to double keeps the sign, and the only set bit is
        // then the sign bit, which is the bit pattern of long.MinValue.
        Assert.Equal(long.MinValue, BitConverter.DoubleToInt64Bits(Negate(0f)));
        Assert.True(float.IsNaN(Negate(float.NaN)));
    }

    // Runs EmitNegate on the processor's own channel, so the sign of zero survives.
    private static float Negate(float value)
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        RecordProcessor processor = (RecordProcessor)Activator.CreateInstance(typeof(RecordProcessor), true);
        object channel = typeof(RecordProcessor).GetField("channel", Private).GetValue(processor);
        Type floatValue = typeof(RecordProcessor).GetNestedType("FloatValue", BindingFlags.NonPublic);
        channel.GetType().GetMethod("Add").Invoke(channel, new[] { Activator.CreateInstance(floatValue, value) });
        typeof(RecordProcessor).GetMethod("EmitNegate", Private).Invoke(processor, null);
        object result = channel.GetType().GetMethod("GetFirst").Invoke(channel, null);
        return (float)result.GetType().GetMethod("ReadSingle").Invoke(result, null);
    }

    [Fact]
    public void SigPrintsTheType()
    {
        // Any extra or missing byte in the reader's parsing changes this printed name.
        Assert.Equal("System.Int32[]", Print("sig", "1D", "08"));
    }

    [Fact]
    public void SigMarkersAndTokens()
    {
        Assert.Equal("System.Int32[]&", Print("sig", "10", "1D", "08"));
        Assert.Equal("System.Int32", Print("sig", "41", "45", "08"));
        Assert.Equal("System.Int32", Print("sig", "1F", "05", "08"));
        Assert.Equal("System.Int32", Print("sig", "12", "0B", "08"));
        // The bytes 08, 80 08 and C0 00 00 08 after 12 or 11 must all resolve to the type with
        // token 0x02000002, while 09 must resolve to token 0x01000002.
        string typeDef = ProgramModule.ResolveType(0x02000002).ToString();
        Assert.Equal(typeDef, Print("sig", "12", "08"));
        Assert.Equal(typeDef, Print("sig", "11", "80", "08"));
        Assert.Equal(typeDef, Print("sig", "12", "C0", "00", "00", "08"));
        Assert.Equal(ProgramModule.ResolveType(0x01000002).ToString(), Print("sig", "12", "09"));
    }

    [Fact]
    public void SigUnmappedKindThrowsComException()
    {
        Type byteBuffer = typeof(RecordProcessor).GetNestedType("ByteBuffer", BindingFlags.NonPublic);
        object reader = Activator.CreateInstance(byteBuffer, new object[] { new byte[] { 0x13 } });
        TargetInvocationException thrown = Assert.Throws<TargetInvocationException>(
            () => byteBuffer.GetMethod("ReadTypeSignature").Invoke(reader, new object[] { ProgramModule }));
        // Invoke wraps the thrown COMException in a TargetInvocationException, so the error code
        // is read from the inner exception. Through Main, the same byte gives only exit code 1.
        Assert.Equal(unchecked((int)0x80131247), Assert.IsType<COMException>(thrown.InnerException).ErrorCode);
        Assert.Equal(1, Run("sig", "13").Item1);
    }

    [Fact]
    public void TreeAndRtreePrintTheSymbols()
    {
        // With three levels, 4 is 100 in binary, and reading those three bits in reverse order
        // gives 001, which is why rtree prints 1 for the same bytes.
        Assert.Equal("4", Print("tree", "3", "1", "00", "80", "00", "00", "00", "00", "00", "00"));
        Assert.Equal("1", Print("rtree", "3", "1", "00", "80", "00", "00", "00", "00", "00", "00"));
        Assert.Equal("0 0", Print("tree", "3", "2", "00", "00", "00", "00", "00", "00", "00"));
    }

    /// <summary>
    /// Input for the decoder tests. Decoder wraps a new MemoryStream on each call, so every decoder
    /// reads these bytes from the start, independently of the others.
    /// </summary>
    private static readonly byte[] Stream = { 0x00, 0x5A, 0xC3, 0x17, 0x9E, 0x42, 0xF0, 0x0D, 0x81, 0x66, 0x3B, 0xD4, 0x29, 0xA7, 0x70, 0x1C };

    private static RangeDecoder Decoder()
    {
        return new RangeDecoder(new MemoryStream(Stream));
    }

    private static BitTreeDecoder Tree(int levels)
    {
        // InitProbabilities must run before decoding, as Main also does.
        BitTreeDecoder tree = new BitTreeDecoder(levels);
        tree.InitProbabilities();
        return tree;
    }

    [Fact]
    public void DecodeAndDecodeReverseReadTheSameBitsInOppositeOrder()
    {
        BitTreeDecoder forward = Tree(6), reverse = Tree(6);
        RangeDecoder forwardDecoder = Decoder(), reverseDecoder = Decoder();
        for (int i = 0; i < 8; i++)
        {
            uint symbol = forward.Decode(forwardDecoder), reversed = 0;
            // Mirrors the six low bits, so bit 0 moves to bit 5; for example, 000011 becomes
            // 110000.
            for (int bit = 0; bit < 6; bit++)
                reversed |= ((symbol >> bit) & 1) << (5 - bit);
            Assert.Equal(reversed, reverse.DecodeReverse(reverseDecoder));
        }
    }

    [Fact]
    public void ProbabilitiesAdaptBetweenSymbols()
    {
        // The first 1 lowers the model's Prob to 992; the code left then lies between 992 and 1024 parts of the range.
        byte[] bytes = { 0x00, 0xBE, 0xFF, 0xFC, 0x00 };
        BitTreeDecoder tree = Tree(1);
        RangeDecoder decoder = new RangeDecoder(new MemoryStream(bytes));
        Assert.Equal(1u, tree.Decode(decoder));
        // The copy takes this decoder's range and code into a tree with untouched probabilities.
        // Getting 0 there but 1 from the used tree shows that the second result comes from the
        // adapted model, not from the decoder state.
        RangeDecoder copy = new RangeDecoder(new MemoryStream(bytes)) { range = decoder.range, code = decoder.code };
        Assert.Equal(0u, Tree(1).Decode(copy));
        Assert.Equal(1u, tree.Decode(decoder));
    }

    [Fact]
    public void ByteIsPulledOnlyWhenRangeFallsBelow2To24()
    {
        RangeDecoder decoder = Decoder();
        BitModel model = new BitModel();
        model.Reset();
        model.DecodeBit(decoder);
        // Position 5 after the first bit is the baseline. Over the next 40 bits, range must stay
        // at or above 2^24 after each bit while only one to five more bytes are read.
        Assert.Equal(5, decoder.inputStream.Position);
        for (int i = 0; i < 40; i++)
        {
            model.DecodeBit(decoder);
            Assert.True(decoder.range >= 1u << 24);
        }
        Assert.InRange(decoder.inputStream.Position, 6, 10);
    }

    [Fact]
    public void DecodeReverseAtReadsItsTreeInsideASharedArray()
    {
        const uint start = 10;
        // Only entries start + 1 through start + 15 are reset. DecodeReverseAt at this offset,
        // using its own decoder over the same bytes, must give the same six symbols as a
        // standalone four-level tree.
        BitModel[] shared = new BitModel[start + 16];
        for (uint i = start + 1; i < shared.Length; i++)
            shared[i].Reset();
        BitTreeDecoder tree = Tree(4);
        RangeDecoder sharedDecoder = Decoder(), treeDecoder = Decoder();
        for (int i = 0; i < 6; i++)
            Assert.Equal(tree.DecodeReverse(treeDecoder), BitTreeDecoder.DecodeReverseAt(shared, start, sharedDecoder, 4));
    }
}
