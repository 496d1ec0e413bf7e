/*
 * Runs one command-line command through RecordProcessor's parts and prints the result with the
 * invariant culture. For neg and div, values go into channel; for sig, hex bytes go into a
 * ByteBuffer; for tree and rtree, hex bytes feed a RangeDecoder that a BitTreeDecoder reads. Any
 * exception, including IndexOutOfRangeException from a missing argument, is written to the error
 * stream with exit code 1.
 */
using System;
using System.Globalization;
using System.IO;

// The start: runs one command of RecordProcessor's jobs and prints its result.
public partial class RecordProcessor {
	public static int Main(string[] args) {
		CultureInfo invariant = CultureInfo.InvariantCulture;
		RecordProcessor processor = new RecordProcessor();
		try {
			// With no arguments this is null, which matches no case and falls to the usage
			// message.
			switch (args.Length > 0 ? args[0] : null) {
			case "neg":
				processor.channel.Add(new FloatValue(float.Parse(args[1], invariant)));
				processor.EmitNegate();
				Console.WriteLine(processor.channel.GetFirst().ReadSingle().ToString(invariant));
				return 0;
			case "div":
				// LEFT is added before RIGHT; the tests expect "7 2" to print 3 and "-7 2" to
				// print -3.
				processor.channel.Add(new LongValue(long.Parse(args[1], invariant)));
				processor.channel.Add(new LongValue(long.Parse(args[2], invariant)));
				processor.EmitDivide();
				Console.WriteLine(processor.channel.GetFirst().ReadInt64().ToString(invariant));
				return 0;
			case "sig":
				Console.WriteLine(new ByteBuffer(ParseBytes(args, 1)).ReadTypeSignature(typeof(RecordProcessor).Module));
				return 0;
			case "tree":
			case "rtree":
				BitTreeDecoder tree = new BitTreeDecoder(int.Parse(args[1], invariant));
				tree.InitProbabilities();
				string[] symbols = new string[int.Parse(args[2], invariant)];
				RangeDecoder decoder = new RangeDecoder(new MemoryStream(ParseBytes(args, 3)));
				for (int i = 0; i < symbols.Length; i++)
					symbols[i] = (args[0] == "tree" ? tree.Decode(decoder) : tree.DecodeReverse(decoder)).ToString(invariant);
				Console.WriteLine(string.Join(" ", symbols));
				return 0;
			default:
				Console.Error.WriteLine("usage: Program neg VALUE | div LEFT RIGHT | sig HEX... | tree LEVELS COUNT HEX... | rtree LEVELS COUNT HEX...");
				return 1;
			}
		} catch (Exception e) {
			Console.Error.WriteLine(e.Message);
			return 1;
		}
	}

	private static byte[] ParseBytes(string[] args, int start) {
		// Each argument from start on is one hex byte, so "1D" gives 0x1D. A non-hex argument
		// throws FormatException, which Main reports.
		byte[] bytes = new byte[args.Length - start];
		for (int i = 0; i < bytes.Length; i++)
			bytes[i] = byte.Parse(args[start + i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
		return bytes;
	}
}
