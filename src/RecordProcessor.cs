public partial class RecordProcessor {
	private void EmitNegate() {
		Handle value = channel.GetFirst();
		// Float negation flips the sign, so 0 becomes -0 and NaN stays NaN.
		channel.Add(new FloatValue(-value.ReadSingle()));
	}
}
