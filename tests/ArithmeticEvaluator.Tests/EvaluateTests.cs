/*
 * Checks an evaluator that applies an IL opcode to boxed operands and returns the boxed result,
 * with one fact per group of opcodes. Each test calls Evaluate with an OpCodes value and its
 * operands, then asserts either the returned value or the exception thrown. Plain opcodes wrap on
 * overflow, ovf opcodes throw, and un variants read the bits as unsigned. Reference tests take an
 * address with Ldelema, Ldflda, Ldsflda or Box, then pass that object to Stobj and Ldobj, so
 * writes land in the array element, field or box.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Xunit;

public class EvaluateTests {
	/// <summary>
	/// xUnit builds a new class instance for each fact, so no evaluator state is carried between
	/// tests.
	/// </summary>
	private readonly ArithmeticEvaluator evaluator = new ArithmeticEvaluator();

	[Fact]
	public void Arithmetic() {
		Assert.Equal(-3, evaluator.Evaluate(OpCodes.Sub, 7, 10));
		// A long mixed with an int gives a long result: 10L minus 3 is 7L.
		Assert.Equal(7L, evaluator.Evaluate(OpCodes.Sub, 10L, 3));
		Assert.Equal(1.5, evaluator.Evaluate(OpCodes.Sub, 2.5, 1.0));
		// 65536 times 65536 is 2^32, whose low 32 bits are all zero, so the result wraps to 0.
		Assert.Equal(0, evaluator.Evaluate(OpCodes.Mul, 65536, 65536));
		Assert.Equal(3f, evaluator.Evaluate(OpCodes.Mul, 1.5f, 2f));
		// -2 read as unsigned is 4294967294, and half of that is 2147483647.
		Assert.Equal(2147483647, evaluator.Evaluate(OpCodes.Div_Un, -2, 2));
		// Rem takes the sign of the dividend: -7 = -2 * 3 + (-1).
		Assert.Equal(-1, evaluator.Evaluate(OpCodes.Rem, -7, 3));
	}

	[Fact]
	public void OverflowChecks() {
		// Plain Sub wraps from int.MinValue to int.MaxValue, while the ovf forms throw instead. An
		// unsigned 1 - 2 falls below zero, and an unsigned 2^32 does not fit in 32 bits.
		Assert.Equal(int.MaxValue, evaluator.Evaluate(OpCodes.Sub, int.MinValue, 1));
		Assert.Throws<OverflowException>(() => evaluator.Evaluate(OpCodes.Sub_Ovf, int.MinValue, 1));
		Assert.Throws<OverflowException>(() => evaluator.Evaluate(OpCodes.Sub_Ovf_Un, 1, 2));
		Assert.Throws<OverflowException>(() => evaluator.Evaluate(OpCodes.Mul_Ovf_Un, 65536, 65536));
	}

	[Fact]
	public unsafe void PointerMinusInteger() {
		// Subtracting 4 from an int* removes 4 bytes, not 4 elements, so 0x1000 becomes 0xFFC.
		int* address = (int*)0x1000;
		object result = evaluator.Evaluate(OpCodes.Sub, Pointer.Box(address, typeof(int*)), 4);
		Assert.Equal((IntPtr)0xFFC, (IntPtr)Pointer.Unbox(result));
	}

	[Fact]
	public void OperandsThatOperationsRefuse() {
		// A string, a double remainder with an int, and a bitwise Not on a double are all refused
		// with InvalidOperationException.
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
		// Shift counts are masked: 33 & 31 = 1 for int and 65 & 63 = 1 for long, so both results
		// are 2.
		Assert.Equal(2, evaluator.Evaluate(OpCodes.Shl, 1, 33));
		Assert.Equal(-4, evaluator.Evaluate(OpCodes.Shr, -8, 1));
		// -8 is 0xFFFFFFF8, and a logical shift right gives 0x7FFFFFFC = 2147483644.
		Assert.Equal(2147483644, evaluator.Evaluate(OpCodes.Shr_Un, -8, 1));
		Assert.Equal(2L, evaluator.Evaluate(OpCodes.Shl, 1L, 65));
		Assert.Equal(-1, evaluator.Evaluate(OpCodes.Not, 0));
		// Negating int.MinValue wraps back to itself.
		Assert.Equal(int.MinValue, evaluator.Evaluate(OpCodes.Neg, int.MinValue));
	}

	[Fact]
	public void Comparison() {
		Assert.Equal(1, evaluator.Evaluate(OpCodes.Clt, 1, 2));
		// -1 read as unsigned is 0xFFFFFFFF, so it is not below 1 but above it.
		Assert.Equal(0, evaluator.Evaluate(OpCodes.Clt_Un, -1, 1));
		Assert.Equal(1, evaluator.Evaluate(OpCodes.Cgt_Un, -1, 1));
		Assert.Equal(1, evaluator.Evaluate(OpCodes.Ceq, (short)3, (short)3));
		string text = "ab";
		// For references, Ceq compares identity: the same instance gives 1, while equal text built
		// at run time gives 0.
		Assert.Equal(1, evaluator.Evaluate(OpCodes.Ceq, text, text));
		Assert.Equal(0, evaluator.Evaluate(OpCodes.Ceq, text, new string('a', 1) + "b"));
		// NaN is unordered, so Clt gives 0, while Cgt_Un counts an unordered pair as true.
		Assert.Equal(0, evaluator.Evaluate(OpCodes.Clt, double.NaN, 1.0));
		Assert.Equal(1, evaluator.Evaluate(OpCodes.Cgt_Un, float.NaN, 1f));
	}

	[Fact]
	public unsafe void Truth() {
		// Brtrue returns the truth value instead of branching. Zero, null, IntPtr.Zero and a null
		// boxed pointer are false, and any other object, even an empty string, is true.
		Assert.Equal(false, evaluator.Evaluate(OpCodes.Brtrue, 0));
		Assert.Equal(true, evaluator.Evaluate(OpCodes.Brtrue, ""));
		Assert.Equal(false, evaluator.Evaluate(OpCodes.Brtrue, (object)null));
		Assert.Equal(false, evaluator.Evaluate(OpCodes.Brtrue, IntPtr.Zero));
		Assert.Equal(false, evaluator.Evaluate(OpCodes.Brtrue, Pointer.Box(null, typeof(int*))));
		Assert.Equal(true, evaluator.Evaluate(OpCodes.Brfalse, 0));
	}

	private enum Mask : uint {
		All = 0xFFFFFFFF
	}

	[Fact]
	public void Conversions() {
		// 300 is 0x12C, and keeping the low byte 0x2C gives 44.
		Assert.Equal((sbyte)44, evaluator.Evaluate(OpCodes.Conv_I1, 300));
		Assert.Equal((byte)255, evaluator.Evaluate(OpCodes.Conv_U1, -1));
		Assert.Equal((sbyte)44, evaluator.Evaluate(OpCodes.Conv_I1, (short)300));
		// (short)-1 sign-extends to 0xFFFFFFFF, which is 4294967295 as a uint.
		Assert.Equal(4294967295u, evaluator.Evaluate(OpCodes.Conv_U4, (short)-1));
		Assert.Equal((short)-1, evaluator.Evaluate(OpCodes.Conv_I2, (char)0xFFFF));
		Assert.Equal(1, evaluator.Evaluate(OpCodes.Conv_I4, true));
		// Converting a floating value to an integer truncates toward zero.
		Assert.Equal(3, evaluator.Evaluate(OpCodes.Conv_I4, 3.9));
		// An int -1 is zero-extended by Conv_U8 but sign-extended by Conv_I8.
		Assert.Equal(4294967295ul, evaluator.Evaluate(OpCodes.Conv_U8, -1));
		Assert.Equal(-1L, evaluator.Evaluate(OpCodes.Conv_I8, -1));
		Assert.Equal(-1.0, evaluator.Evaluate(OpCodes.Conv_R8, -1));
	}

	[Fact]
	public void CheckedConversions() {
		// A checked conversion truncates 3.9 to 3 before the range check, while 200 exceeds the
		// sbyte maximum of 127 and throws.
		Assert.Equal((sbyte)3, evaluator.Evaluate(OpCodes.Conv_Ovf_I1, 3.9));
		Assert.Throws<OverflowException>(() => evaluator.Evaluate(OpCodes.Conv_Ovf_I1, 200.0));
		Assert.Equal((sbyte)-5, evaluator.Evaluate(OpCodes.Conv_Ovf_I1, -5.0));
		// The _Un forms read the source as unsigned, so -1 becomes 4294967295, which fits a uint
		// but not an int.
		Assert.Throws<OverflowException>(() => evaluator.Evaluate(OpCodes.Conv_Ovf_I1_Un, -5.0));
		Assert.Throws<OverflowException>(() => evaluator.Evaluate(OpCodes.Conv_Ovf_U1, -1));
		Assert.Equal(4294967295u, evaluator.Evaluate(OpCodes.Conv_Ovf_U4_Un, -1));
		Assert.Throws<OverflowException>(() => evaluator.Evaluate(OpCodes.Conv_Ovf_I4_Un, -1));
		Assert.Throws<OverflowException>(() => evaluator.Evaluate(OpCodes.Conv_Ovf_I, 1e300));
	}

	[Fact]
	public void UnsignedToFloating() {
		// -1 read as unsigned is 2^32 - 1 as an int and 2^64 - 1 as a long. Div_Un likewise
		// divides 4294967295 by 2.0 to get 2147483647.5.
		Assert.Equal(4294967295.0, evaluator.Evaluate(OpCodes.Conv_R_Un, -1));
		Assert.Equal(18446744073709551615.0, evaluator.Evaluate(OpCodes.Conv_R_Un, -1L));
		Assert.Equal(2147483647.5, evaluator.Evaluate(OpCodes.Div_Un, -1, 2.0));
	}

	[Fact]
	public void ConversionsOfWrappedValues() {
		// The enum is converted through its uint value 0xFFFFFFFF.
		Assert.Equal(-1, evaluator.Evaluate(OpCodes.Conv_I4, Mask.All));
		Assert.Equal(4294967295ul, evaluator.Evaluate(OpCodes.Conv_U8, Mask.All));
		Assert.Equal(5, evaluator.Evaluate(OpCodes.Conv_I4, (IntPtr)5));
		MethodInfo method = typeof(EvaluateTests).GetMethod(nameof(Conversions));
		// Conv_I of a MethodInfo yields the method's function pointer.
		Assert.Equal(method.MethodHandle.GetFunctionPointer(), evaluator.Evaluate(OpCodes.Conv_I, method));
		Assert.Throws<InvalidOperationException>(() => evaluator.Evaluate(OpCodes.Conv_I4, "x"));
	}

	[Fact]
	public void ArrayElementReference() {
		int[] array = { 1, 2, 3 };
		// The reference aliases array[1]: Stobj returns null and changes the array itself.
		object reference = evaluator.Evaluate(OpCodes.Ldelema, array, 1);
		Assert.Equal(2, evaluator.Evaluate(OpCodes.Ldobj, reference));
		Assert.Null(evaluator.Evaluate(OpCodes.Stobj, reference, 42));
		Assert.Equal(42, array[1]);
		// Pinning keeps the array at a fixed address while the two Conv_U results are compared.
		// They differ by 4L bytes, one int element.
		GCHandle pin = GCHandle.Alloc(array, GCHandleType.Pinned);
		try {
			object first = evaluator.Evaluate(OpCodes.Conv_U, evaluator.Evaluate(OpCodes.Ldelema, array, 0));
			object second = evaluator.Evaluate(OpCodes.Conv_U, reference);
			Assert.Equal(4L, evaluator.Evaluate(OpCodes.Sub, second, first));
		} finally {
			pin.Free();
		}
	}

	private class Holder {
		public int Number;
		public static string Text;
	}

	[Fact]
	public void FieldReferences() {
		Holder holder = new Holder();
		// Ldflda takes the object and the field, while Ldsflda takes only a static field.
		object number = evaluator.Evaluate(OpCodes.Ldflda, holder, typeof(Holder).GetField("Number"));
		evaluator.Evaluate(OpCodes.Stobj, number, 9);
		Assert.Equal(9, holder.Number);
		object text = evaluator.Evaluate(OpCodes.Ldsflda, typeof(Holder).GetField("Text"));
		evaluator.Evaluate(OpCodes.Stobj, text, "x");
		Assert.Equal("x", Holder.Text);
		Assert.Equal("x", evaluator.Evaluate(OpCodes.Ldobj, text));
	}

	[Fact]
	public void BoxReference() {
		// Box yields a reference to the boxed copy, so Stobj writes 7 into the box, and a non-null
		// reference is true.
		object reference = evaluator.Evaluate(OpCodes.Box, 5);
		evaluator.Evaluate(OpCodes.Stobj, reference, 7);
		Assert.Equal(7, evaluator.Evaluate(OpCodes.Ldobj, reference));
		Assert.Equal(true, evaluator.Evaluate(OpCodes.Brtrue, reference));
	}

	private struct Pair {
		public int First;
		public int Second;
	}

	[Fact]
	public void NativeMemory() {
		IntPtr address = Marshal.AllocHGlobal(Marshal.SizeOf<Pair>());
		try {
			Marshal.StructureToPtr(new Pair { First = 1, Second = 2 }, address, false);
			// With an IntPtr and a Type, Ldobj and Stobj read and write the struct in native
			// memory, and a string type is refused.
			Assert.Equal(new Pair { First = 1, Second = 2 }, evaluator.Evaluate(OpCodes.Ldobj, address, typeof(Pair)));
			evaluator.Evaluate(OpCodes.Stobj, address, new Pair { First = 3, Second = 4 }, typeof(Pair));
			Assert.Equal(new Pair { First = 3, Second = 4 }, evaluator.Evaluate(OpCodes.Ldobj, address, typeof(Pair)));
			Assert.Throws<InvalidOperationException>(() => evaluator.Evaluate(OpCodes.Ldobj, address, typeof(string)));
		} finally {
			Marshal.FreeHGlobal(address);
		}
	}
}
