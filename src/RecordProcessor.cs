using System.Collections.Generic;

public partial class RecordProcessor {
	private readonly ValueChannel channel = new ValueChannel();

	private void EmitNegate() {
		Handle value = channel.GetFirst();
		// Float negation flips the sign, so 0 becomes -0 and NaN stays NaN.
		channel.Add(new FloatValue(-value.ReadSingle()));
	}

	// The handlers' values: GetFirst takes the value added last, and an empty channel throws as Pop does.
	private sealed class ValueChannel : Stack<Handle> {
		public void Add(Handle value) { Push(value); }
		public Handle GetFirst() { return Pop(); }
	}

	private abstract class Handle {
		public abstract float ReadSingle();
		public abstract long ReadInt64();
	}

	private sealed class FloatValue : Handle {
		private readonly float value;
		public FloatValue(float value) { this.value = value; }
		public override float ReadSingle() { return value; }
		public override long ReadInt64() { return (long)value; }
	}

	private sealed class LongValue : Handle {
		private readonly long value;
		public LongValue(long value) { this.value = value; }
		public override float ReadSingle() { return value; }
		public override long ReadInt64() { return value; }

		// Signed 64-bit division, truncated toward zero; a zero divisor throws DivideByZeroException.
		public static LongValue Divide(Handle left, Handle right) {
			return new LongValue(left.ReadInt64() / right.ReadInt64());
		}
	}
}
