using System;

public partial class ArithmeticEvaluator {
	private TypedValue FoldBinaryInt(TypedValue left, TypedValue right) {
		TypeCode type = MergeTypeCodes(left, right);
		switch (type) {
		case TypeCode.Int32:
			return new Int32Value(left.ToInt322() ^ right.ToInt322());
		case TypeCode.Int64:
			return new Int64Value(left.ToInt642() ^ right.ToInt642());
		case TypeCode.Single:
			// On a 32-bit process the floating-point cases yield NaN and on a 64-bit process they
			// yield zero. The same rule holds for or and and, so all three must stay in step.
			return new FloatValue(IntPtr.Size == 4 ? float.NaN : 0f);
		case TypeCode.Double:
			return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0d);
		}
		throw new InvalidOperationException();
	}

	private TypedValue FoldBinaryLong(TypedValue left, TypedValue right) {
		TypeCode type = MergeTypeCodes(left, right);
		switch (type) {
		case TypeCode.Int32:
			return new Int32Value(left.ToInt322() | right.ToInt322());
		case TypeCode.Int64:
			return new Int64Value(left.ToInt642() | right.ToInt642());
		case TypeCode.Single:
			return new FloatValue(IntPtr.Size == 4 ? float.NaN : 0f);
		case TypeCode.Double:
			return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0d);
		}
		throw new InvalidOperationException();
	}

	private TypedValue FoldBitwiseAnd(TypedValue left, TypedValue right) {
		TypeCode type = MergeTypeCodes(left, right);
		switch (type) {
		case TypeCode.Int32:
			return new Int32Value(left.ToInt322() & right.ToInt322());
		case TypeCode.Int64:
			return new Int64Value(left.ToInt642() & right.ToInt642());
		case TypeCode.Single:
			return new FloatValue(IntPtr.Size == 4 ? float.NaN : 0f);
		case TypeCode.Double:
			return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0d);
		}
		throw new InvalidOperationException();
	}

	/// <summary>
	/// Operands are compared at the widest type present, in the order Double, Single, Int64, Int32.
	/// If no branch matches, defaultResult is returned.
	/// </summary>
	private int CompareOperands(TypedValue left, TypedValue right, bool isUnsigned, int defaultResult) {
		TypeCode leftType = left.GetTypeCode();
		TypeCode rightType = right.GetTypeCode();
		int result = defaultResult;

		// Object operands are compared by reference only. A non-null right operand always ranks
		// the left one first.
		if (leftType == TypeCode.Object || rightType == TypeCode.Object) {
			object leftValue = left.GetValue();
			object rightValue = right.GetValue();
			if (leftValue == rightValue)
				return 0;
			return rightValue != null ? -1 : 1;
		}

		if (leftType == TypeCode.Double || rightType == TypeCode.Double) {
			result = left.ToDouble().CompareTo(right.ToDouble());
		} else if (leftType == TypeCode.Single || rightType == TypeCode.Single) {
			result = left.ToSingle().CompareTo(right.ToSingle());
		} else if (leftType == TypeCode.Int64 || rightType == TypeCode.Int64) {
			// With the unsigned flag set, -1 compares greater than 1, because its bits read as the
			// largest value.
			if (isUnsigned)
				result = left.ToUInt64().CompareTo(right.ToUInt64());
			else
				result = left.ToInt642().CompareTo(right.ToInt642());
		} else if (leftType == TypeCode.Int32 || rightType == TypeCode.Int32) {
			if (isUnsigned)
				result = left.ToUInt32().CompareTo(right.ToUInt32());
			else
				result = left.ToInt322().CompareTo(right.ToInt322());
		}

		// CompareTo may return any sign-carrying value, so it is clamped to -1, 0 or 1.
		if (result < 0)
			result = -1;
		else if (result > 0)
			result = 1;
		return result;
	}

	/// <summary>
	/// Bitwise not is defined only for integers, and every other type throws.
	/// </summary>
	private TypedValue FoldBitwiseNot(TypedValue operand) {
		TypeCode type = operand.GetTypeCode();
		if (type == TypeCode.Int32)
			return new Int32Value(~operand.ToInt322());
		if (type == TypeCode.Int64)
			return new Int64Value(~operand.ToInt642());
		throw new InvalidOperationException();
	}

	private TypedValue FoldNegate(TypedValue operand) {
		switch (operand.GetTypeCode()) {
		case TypeCode.Int32:
			// Negating int.MinValue wraps back to itself unless the code runs in a checked
			// context.
			return new Int32Value(-operand.ToInt322());
		case TypeCode.Int64:
			return new Int64Value(-operand.ToInt642());
		case TypeCode.Single:
			return new FloatValue(-operand.ToSingle());
		case TypeCode.Double:
			return new DoubleValue(-operand.ToDouble());
		}
		throw new InvalidOperationException();
	}

	private TypedValue FoldShiftRight(TypedValue left, TypedValue right, bool isUnsigned) {
		TypeCode type = left.GetTypeCode();
		if (type == TypeCode.Int32) {
			if (isUnsigned) {
				uint value = left.ToUInt32();
				// The shift count is masked to its low five bits, so a count of 33 shifts by 1.
				// The value is shifted as unsigned, filling with zeros, so -8 shifted by 1 gives
				// 0x7FFFFFFC.
				return new Int32Value((int)(value >> (right.ToInt322() & 31)));
			}
			return new Int32Value(left.ToInt322() >> (right.ToInt322() & 31));
		}
		if (type == TypeCode.Int64) {
			if (isUnsigned) {
				ulong value = left.ToUInt64();
				// The 64-bit count keeps its low six bits, so a count of 65 shifts by 1.
				return new Int64Value((long)(value >> (right.ToInt322() & 63)));
			}
			return new Int64Value(left.ToInt642() >> (right.ToInt322() & 63));
		}
		throw new InvalidOperationException();
	}

	private TypedValue FoldShiftLeft(TypedValue left, TypedValue right) {
		TypeCode type = left.GetTypeCode();
		if (type == TypeCode.Int32)
			return new Int32Value(left.ToInt322() << (right.ToInt322() & 31));
		if (type == TypeCode.Int64)
			return new Int64Value(left.ToInt642() << (right.ToInt322() & 63));
		throw new InvalidOperationException();
	}
}
