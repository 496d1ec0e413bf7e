/*
 * Takes two values from the channel and adds back their quotient.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Windows.Forms;

public partial class RecordProcessor
{
private void EmitDivide()
{
Handle left, right;
// The value taken first becomes the right operand, so swapping these calls swaps the operands.
right = channel.GetFirst();
left = channel.GetFirst();
channel.Add(LongValue.Divide(left, right));
}
}
