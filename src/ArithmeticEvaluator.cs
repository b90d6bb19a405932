/*
 * Computes the results of single CIL instructions on given operand values. Evaluate wraps each raw
 * operand in a TypedValue subclass chosen by CreateValue, Execute dispatches on the opcode name,
 * and the result is unwrapped unless it is a reference. Binary bitwise folds pick their working
 * type through MergeTypeCodes and MergeOrder. Comparisons go through CompareOperands, whose -1, 0
 * or 1 the ceq, cgt and clt cases turn into 1 or 0. Accessors built by ldelema, ldflda and ldsflda
 * can be passed back as the address operand of a later ldobj or stobj call, so those calls must
 * come after the one that built the accessor.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

public partial class ArithmeticEvaluator {
	/// <summary>
	/// Evaluates one instruction. operands are its stack operands in push order, followed by its
	/// inline operand where it has one. A reference comes back as itself, so that a later call can
	/// take it; any other result comes back as its value.
	/// </summary>
	public object Evaluate(OpCode opCode, params object[] operands) {
		// CreateValue hands a TypedValue operand back unchanged, so an accessor from an earlier
		// call keeps its identity here.
		object result = Execute(opCode.Name, Array.ConvertAll(operands, CreateValue));
		// Comparison results (int), branch results (bool) and the null from stobj are not
		// TypedValue, so `as` gives null and they return as they are.
		TypedValue value = result as TypedValue;
		if (value == null || value.IsReference())
			return result;
		return value.GetValue();
	}

	private object Execute(string name, TypedValue[] values) {
		// ".ovf" may appear anywhere, so both "sub.ovf" and "sub.ovf.un" set it. ".un" counts only
		// as a suffix, so "conv.r.un" also sets isUnsigned, though its case does not read it.
		bool checkOverflow = name.Contains(".ovf");
		bool isUnsigned = name.EndsWith(".un");
		switch (name) {
		case "sub":
		case "sub.ovf":
		case "sub.ovf.un":
			return Subtract(values[0], values[1], checkOverflow, isUnsigned);
		case "mul":
		case "mul.ovf":
		case "mul.ovf.un":
			return Multiply(values[0], values[1], checkOverflow, isUnsigned);
		case "div":
		case "div.un":
			return Divide(values[0], values[1], isUnsigned);
		case "rem":
		case "rem.un":
			return Remainder(values[0], values[1], isUnsigned);
		case "and":
			return FoldBitwiseAnd(values[0], values[1]);
		case "or":
			return FoldBitwiseOr(values[0], values[1]);
		case "xor":
			return FoldBitwiseXor(values[0], values[1]);
		case "shl":
			return FoldShiftLeft(values[0], values[1]);
		case "shr":
		case "shr.un":
			return FoldShiftRight(values[0], values[1], isUnsigned);
		case "not":
			return FoldBitwiseNot(values[0]);
		case "neg":
			return FoldNegate(values[0]);
		// A pair that CompareOperands does not compare gives true for the .un forms, as an
		// unordered pair does in CIL, and false for the others.
		case "ceq":
			return CompareOperands(values[0], values[1], false, 1) == 0 ? 1 : 0;
		case "cgt":
		case "cgt.un":
			// For example, cgt on Int32 values 5 and 3 gives CompareTo positive, normalized to 1,
			// so the result is 1. With a NaN operand, cgt.un keeps its default of 1 and returns 1,
			// while cgt keeps -1 and returns 0.
			return CompareOperands(values[0], values[1], isUnsigned, isUnsigned ? 1 : -1) == 1 ? 1 : 0;
		case "clt":
		case "clt.un":
			return CompareOperands(values[0], values[1], isUnsigned, isUnsigned ? -1 : 1) == -1 ? 1 : 0;
		case "brtrue":
			// The bool goes back to the caller as is, because Evaluate unwraps only TypedValue
			// results.
			return values[0].ToBoolean();
		case "brfalse":
			return !values[0].ToBoolean();
		case "conv.i1":
			return values[0].ToSByte();
		case "conv.i2":
			return values[0].ToInt16();
		case "conv.i4":
			return values[0].ToInt32();
		case "conv.i8":
			return values[0].ToInt64();
		case "conv.u1":
			return values[0].ToByte();
		case "conv.u2":
			return values[0].ToUInt16();
		case "conv.u4":
			return values[0].ToUInt32();
		case "conv.u8":
			return values[0].ToUInt64();
		case "conv.r4":
			return values[0].ToSingle();
		case "conv.r8":
			return values[0].ToDouble();
		case "conv.i":
			return values[0].ToIntPtr();
		case "conv.u":
			return values[0].ToUIntPtr();
		case "conv.r.un":
			return values[0].Resolve().ToDouble();
		case "conv.ovf.i1":
		case "conv.ovf.i1.un":
			// Only the .un flag and the target type reach ConvertTo; checkOverflow is not passed.
			return values[0].ConvertTo(typeof(sbyte), isUnsigned);
		case "conv.ovf.i2":
		case "conv.ovf.i2.un":
			return values[0].ConvertTo(typeof(short), isUnsigned);
		case "conv.ovf.i4":
		case "conv.ovf.i4.un":
			return values[0].ConvertTo(typeof(int), isUnsigned);
		case "conv.ovf.i8":
		case "conv.ovf.i8.un":
			return values[0].ConvertTo(typeof(long), isUnsigned);
		case "conv.ovf.u1":
		case "conv.ovf.u1.un":
			return values[0].ConvertTo(typeof(byte), isUnsigned);
		case "conv.ovf.u2":
		case "conv.ovf.u2.un":
			return values[0].ConvertTo(typeof(ushort), isUnsigned);
		case "conv.ovf.u4":
		case "conv.ovf.u4.un":
			return values[0].ConvertTo(typeof(uint), isUnsigned);
		case "conv.ovf.u8":
		case "conv.ovf.u8.un":
			return values[0].ConvertTo(typeof(ulong), isUnsigned);
		case "conv.ovf.i":
		case "conv.ovf.i.un":
			return values[0].ConvertTo(typeof(IntPtr), isUnsigned);
		case "conv.ovf.u":
		case "conv.ovf.u.un":
			return values[0].ConvertTo(typeof(UIntPtr), isUnsigned);
		case "ldelema":
			// Push order puts the array first and the index second.
			return new ArrayElementAccessor((Array)values[0].GetValue(), values[1].ToInt32());
		case "ldflda":
			// The object is pushed first and the inline field comes last, hence the swapped
			// indexes.
			return new FieldAccessor((FieldInfo)values[1].GetValue(), values[0].GetValue());
		case "ldsflda":
			// A static field has only its inline operand, so the accessor gets a null target.
			return new FieldAccessor((FieldInfo)values[0].GetValue(), null);
		case "box":
			return new BoxedItem(values[0]);
		case "ldobj":
			// ldobj takes the address then the inline type. stobj takes the address, the value,
			// then the inline type, so values[1] is the value to store.
			return Dereference(values).GetValue();
		case "stobj":
			Dereference(values).SetValue(values[1].GetValue());
			// stobj has no result; this null passes through Evaluate unchanged.
			return null;
		}
		// Any name with no case, including one spelled differently, reaches this throw.
		throw new ArgumentException(name);
	}

	/// <summary>
	/// A reference is read and written as it is; a native address gets a PointerAccessor of the
	/// instruction's type, its last operand.
	/// </summary>
	private static TypedValue Dereference(TypedValue[] values) {
		if (values[0].IsReference())
			return values[0];
		// Reading the type from the last index serves both ldobj (values[1]) and stobj
		// (values[2]).
		return new PointerAccessor(values[0].ToIntPtr(), (Type)values[values.Length - 1].GetValue());
	}

	/// <summary>
	/// Picks an operand's value class from its runtime type. A reference that an earlier call gave
	/// back is used as it is.
	/// </summary>
	private static TypedValue CreateValue(object operand) {
		// TypedValue must stay first so earlier references pass through. Enum, IntPtr and UIntPtr
		// must precede the ValueType case, since their boxed values are also ValueType.
		switch (operand) {
		case TypedValue value:
			return value;
		case Enum value:
			return new EnumAccessor(value);
		case int value:
			return new Int32Value(value);
		case long value:
			return new Int64Value(value);
		case float value:
			return new FloatValue(value);
		case double value:
			return new DoubleValue(value);
		case short value:
			return new Int16Value(value);
		case ushort value:
			return new UInt16Value(value);
		case sbyte value:
			return new SByteValue(value);
		case byte value:
			return new ByteValue(value);
		case char value:
			return new CharValue(value);
		case bool value:
			return new BoolValue(value);
		case uint value:
			return new UInt32Value(value);
		case ulong value:
			return new UInt64Value(value);
		case string value:
			return new StringValue(value);
		case IntPtr value:
			return new IntPtrAccessor(value);
		case UIntPtr value:
			return new UIntPtrAccessor(value);
		// A boxed pointer does not tell its type.
		case Pointer value:
			return new PointerValue(value, typeof(void*));
		case Array value:
			return new ArrayValue(value);
		case MethodBase value:
			return new MethodAccessor(value);
		// Catches every remaining struct not matched above.
		case ValueType value:
			return new HandleValue(value);
		}
		// A null operand matches no type pattern and ends up here too, as ObjectValue(null).
		return new ObjectValue(operand);
	}

	/// <summary>
	/// The first code in this array that either operand has wins. For example, Int32 with Int64
	/// gives Int64, and Single with Double gives Double. Int16 with Byte matches none and gives
	/// Empty.
	/// </summary>
	private static readonly TypeCode[] MergeOrder = { TypeCode.Object, TypeCode.Double, TypeCode.Single, TypeCode.UInt64, TypeCode.UInt32, TypeCode.Int64, TypeCode.Int32 };

	/// <summary>
	/// The type code an operation works at: Object when either operand is an object, else the
	/// widest present in the order Double, Single, the pointer codes, Int64, Int32. A pair with
	/// none of these gives Empty, which no operation takes.
	/// </summary>
	private static TypeCode MergeTypeCodes(TypedValue left, TypedValue right) {
		TypeCode leftType = left.GetTypeCode();
		TypeCode rightType = right.GetTypeCode();
		foreach (TypeCode type in MergeOrder) {
			if (leftType == type || rightType == type)
				return type;
		}
		return TypeCode.Empty;
	}

	private TypedValue FoldBitwiseXor(TypedValue left, TypedValue right) {
		// A merge to UInt32, UInt64, Object or Empty has no case and throws. Int32 with UInt32
		// merges to UInt32, so it throws. Int32 with Int64 works at Int64, widening the Int32 side
		// through ToInt64.
		TypeCode type = MergeTypeCodes(left, right);
		switch (type) {
		case TypeCode.Int32:
			return new Int32Value(left.ToInt32() ^ right.ToInt32());
		case TypeCode.Int64:
			return new Int64Value(left.ToInt64() ^ right.ToInt64());
		case TypeCode.Single:
			return new FloatValue(IntPtr.Size == 4 ? float.NaN : 0f);
		case TypeCode.Double:
			return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0d);
		}
		throw new InvalidOperationException();
	}

	private TypedValue FoldBitwiseOr(TypedValue left, TypedValue right) {
		TypeCode type = MergeTypeCodes(left, right);
		switch (type) {
		case TypeCode.Int32:
			return new Int32Value(left.ToInt32() | right.ToInt32());
		case TypeCode.Int64:
			return new Int64Value(left.ToInt64() | right.ToInt64());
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
			return new Int32Value(left.ToInt32() & right.ToInt32());
		case TypeCode.Int64:
			return new Int64Value(left.ToInt64() & right.ToInt64());
		case TypeCode.Single:
			return new FloatValue(IntPtr.Size == 4 ? float.NaN : 0f);
		case TypeCode.Double:
			return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0d);
		}
		throw new InvalidOperationException();
	}

	/// <summary>
	/// Operands are compared at the widest type present, in the order Double, Single, Int64, Int32.
	/// If no branch matches, or a floating operand is NaN, defaultResult is returned.
	/// </summary>
	private int CompareOperands(TypedValue left, TypedValue right, bool isUnsigned, int defaultResult) {
		TypeCode leftType = left.GetTypeCode();
		TypeCode rightType = right.GetTypeCode();
		int result = defaultResult;

		// == on the two objects compares references. Any two distinct objects give -1, or 1 when
		// the right one is null, so ceq on them yields 0.
		if (leftType == TypeCode.Object || rightType == TypeCode.Object) {
			object leftValue = left.GetValue();
			object rightValue = right.GetValue();
			if (leftValue == rightValue)
				return 0;
			return rightValue != null ? -1 : 1;
		}

		// A NaN operand leaves the pair unordered, so defaultResult stands.
		if (leftType == TypeCode.Double || rightType == TypeCode.Double) {
			if (!double.IsNaN(left.ToDouble()) && !double.IsNaN(right.ToDouble()))
				result = left.ToDouble().CompareTo(right.ToDouble());
		} else if (leftType == TypeCode.Single || rightType == TypeCode.Single) {
			if (!float.IsNaN(left.ToSingle()) && !float.IsNaN(right.ToSingle()))
				result = left.ToSingle().CompareTo(right.ToSingle());
		} else if (leftType == TypeCode.Int64 || rightType == TypeCode.Int64) {
			// isUnsigned only affects the integer branches; floating comparisons ignore it.
			if (isUnsigned)
				result = left.ToUInt64().CompareTo(right.ToUInt64());
			else
				result = left.ToInt64().CompareTo(right.ToInt64());
		} else if (leftType == TypeCode.Int32 || rightType == TypeCode.Int32) {
			if (isUnsigned)
				result = left.ToUInt32().CompareTo(right.ToUInt32());
			else
				result = left.ToInt32().CompareTo(right.ToInt32());
		}

		// CompareTo may return any negative or positive number, but callers test for exactly -1 or
		// 1, so the sign is clamped here.
		if (result < 0)
			result = -1;
		else if (result > 0)
			result = 1;
		return result;
	}

	private TypedValue FoldBitwiseNot(TypedValue operand) {
		// Only the operand's own type code counts, so Int16, floating or object operands throw.
		TypeCode type = operand.GetTypeCode();
		if (type == TypeCode.Int32)
			return new Int32Value(~operand.ToInt32());
		if (type == TypeCode.Int64)
			return new Int64Value(~operand.ToInt64());
		throw new InvalidOperationException();
	}

	private TypedValue FoldNegate(TypedValue operand) {
		// Float and double are negated here, unlike not, which takes integers only.
		switch (operand.GetTypeCode()) {
		case TypeCode.Int32:
			return new Int32Value(-operand.ToInt32());
		case TypeCode.Int64:
			return new Int64Value(-operand.ToInt64());
		case TypeCode.Single:
			return new FloatValue(-operand.ToSingle());
		case TypeCode.Double:
			return new DoubleValue(-operand.ToDouble());
		}
		throw new InvalidOperationException();
	}

	private TypedValue FoldShiftRight(TypedValue left, TypedValue right, bool isUnsigned) {
		// The working type comes from the left operand alone; the right only supplies the shift
		// count.
		TypeCode type = left.GetTypeCode();
		if (type == TypeCode.Int32) {
			if (isUnsigned) {
				uint value = left.ToUInt32();
				// The shift is logical on the unsigned bits. If ToUInt32 keeps the bit pattern, -8
				// shifted by 1 gives 2147483644 here, against -4 from the signed shr below.
				return new Int32Value((int)(value >> (right.ToInt32() & 31)));
			}
			return new Int32Value(left.ToInt32() >> (right.ToInt32() & 31));
		}
		if (type == TypeCode.Int64) {
			if (isUnsigned) {
				ulong value = left.ToUInt64();
				return new Int64Value((long)(value >> (right.ToInt32() & 63)));
			}
			return new Int64Value(left.ToInt64() >> (right.ToInt32() & 63));
		}
		throw new InvalidOperationException();
	}

	private TypedValue FoldShiftLeft(TypedValue left, TypedValue right) {
		TypeCode type = left.GetTypeCode();
		if (type == TypeCode.Int32)
			return new Int32Value(left.ToInt32() << (right.ToInt32() & 31));
		if (type == TypeCode.Int64)
			return new Int64Value(left.ToInt64() << (right.ToInt32() & 63));
		throw new InvalidOperationException();
	}
}
