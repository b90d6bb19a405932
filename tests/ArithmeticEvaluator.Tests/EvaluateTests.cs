using System;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

public class EvaluateTests {
	private readonly ArithmeticEvaluator evaluator = new ArithmeticEvaluator();

	[Fact]
	public void Arithmetic() {
		Assert.Equal(-3, evaluator.Evaluate(OpCodes.Sub, 7, 10));
		Assert.Equal(7L, evaluator.Evaluate(OpCodes.Sub, 10L, 3));
		Assert.Equal(1.5, evaluator.Evaluate(OpCodes.Sub, 2.5, 1.0));
		Assert.Equal(0, evaluator.Evaluate(OpCodes.Mul, 65536, 65536));
		Assert.Equal(3f, evaluator.Evaluate(OpCodes.Mul, 1.5f, 2f));
		Assert.Equal(2147483647, evaluator.Evaluate(OpCodes.Div_Un, -2, 2));
		Assert.Equal(-1, evaluator.Evaluate(OpCodes.Rem, -7, 3));
	}

	[Fact]
	public void OverflowChecks() {
		Assert.Equal(int.MaxValue, evaluator.Evaluate(OpCodes.Sub, int.MinValue, 1));
		Assert.Throws<OverflowException>(() => evaluator.Evaluate(OpCodes.Sub_Ovf, int.MinValue, 1));
		Assert.Throws<OverflowException>(() => evaluator.Evaluate(OpCodes.Sub_Ovf_Un, 1, 2));
		Assert.Throws<OverflowException>(() => evaluator.Evaluate(OpCodes.Mul_Ovf_Un, 65536, 65536));
	}

	[Fact]
	public unsafe void PointerMinusInteger() {
		int* address = (int*)0x1000;
		object result = evaluator.Evaluate(OpCodes.Sub, Pointer.Box(address, typeof(int*)), 4);
		Assert.Equal((IntPtr)0xFFC, (IntPtr)Pointer.Unbox(result));
	}

	[Fact]
	public void OperandsThatOperationsRefuse() {
		Assert.Throws<InvalidOperationException>(() => evaluator.Evaluate(OpCodes.Sub, "a", 1));
		Assert.Throws<DivideByZeroException>(() => evaluator.Evaluate(OpCodes.Div, 1, 0));
		Assert.Throws<InvalidOperationException>(() => evaluator.Evaluate(OpCodes.Rem, 7.0, 2));
		Assert.Throws<InvalidOperationException>(() => evaluator.Evaluate(OpCodes.Not, 1.5));
	}

	[Fact]
	public void BitwiseAndUnary() {
		Assert.Equal(5, evaluator.Evaluate(OpCodes.Xor, 6, 3));
		Assert.Equal(7, evaluator.Evaluate(OpCodes.Or, 6, 3));
		Assert.Equal(2, evaluator.Evaluate(OpCodes.And, 6, 3));
		Assert.Equal(2, evaluator.Evaluate(OpCodes.Shl, 1, 33));
		Assert.Equal(-4, evaluator.Evaluate(OpCodes.Shr, -8, 1));
		Assert.Equal(2147483644, evaluator.Evaluate(OpCodes.Shr_Un, -8, 1));
		Assert.Equal(2L, evaluator.Evaluate(OpCodes.Shl, 1L, 65));
		Assert.Equal(-1, evaluator.Evaluate(OpCodes.Not, 0));
		Assert.Equal(int.MinValue, evaluator.Evaluate(OpCodes.Neg, int.MinValue));
	}

	[Fact]
	public void Comparison() {
		Assert.Equal(1, evaluator.Evaluate(OpCodes.Clt, 1, 2));
		Assert.Equal(0, evaluator.Evaluate(OpCodes.Clt_Un, -1, 1));
		Assert.Equal(1, evaluator.Evaluate(OpCodes.Cgt_Un, -1, 1));
		Assert.Equal(1, evaluator.Evaluate(OpCodes.Ceq, (short)3, (short)3));
		string text = "ab";
		Assert.Equal(1, evaluator.Evaluate(OpCodes.Ceq, text, text));
		Assert.Equal(0, evaluator.Evaluate(OpCodes.Ceq, text, new string('a', 1) + "b"));
	}

	[Fact]
	public void Truth() {
		Assert.Equal(false, evaluator.Evaluate(OpCodes.Brtrue, 0));
		Assert.Equal(true, evaluator.Evaluate(OpCodes.Brtrue, ""));
		Assert.Equal(false, evaluator.Evaluate(OpCodes.Brtrue, (object)null));
		Assert.Equal(false, evaluator.Evaluate(OpCodes.Brtrue, IntPtr.Zero));
		Assert.Equal(true, evaluator.Evaluate(OpCodes.Brfalse, 0));
	}
}
