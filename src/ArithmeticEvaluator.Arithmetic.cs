/*
 * Performs subtraction, multiplication, division and remainder on two TypedValue operands for the
 * evaluator. Each method picks a TypeCode, reads both operands as that width, computes in signed
 * or unsigned form as the caller asks, and wraps the result in a new value object of the matching
 * kind. Subtract also handles UInt32 and UInt64 codes by treating the difference as an address and
 * producing a PointerValue. Codes that no branch handles end in InvalidOperationException.
 */
using System;
using System.Reflection;

public partial class ArithmeticEvaluator {
    /// <summary>
    /// Unsafe is needed for the pointer branches, which turn the integer difference into a raw
    /// pointer before boxing it. When checkOverflow is set, an out-of-range difference throws
    /// OverflowException. Otherwise it wraps: unsigned 3 - 5 gives 4294967294, which the cast to
    /// int stores as -2.
    /// </summary>
    private unsafe TypedValue Subtract(TypedValue left, TypedValue right, bool checkOverflow, bool isUnsigned) {
        // Every branch below reads both operands at the width named by this merged code, not by
        // each operand's own code.
        TypeCode typeCode = MergeTypeCodes(left, right);
        switch (typeCode) {
        case TypeCode.Int32: {
            int result;
            if (isUnsigned) {
                uint first = left.ToUInt32();
                uint second = right.ToUInt32();
                // The unsigned difference is computed first and only then reinterpreted as int, so
                // the overflow check uses unsigned rules.
                result = (int)(checkOverflow ? checked(first - second) : first - second);
            } else {
                int first = left.ToInt32();
                int second = right.ToInt32();
                result = checkOverflow ? checked(first - second) : first - second;
            }
            return new Int32Value(result);
        }
        case TypeCode.Int64: {
            long result;
            if (isUnsigned) {
                ulong first = left.ToUInt64();
                ulong second = right.ToUInt64();
                result = (long)(checkOverflow ? checked(first - second) : first - second);
            } else {
                long first = left.ToInt64();
                long second = right.ToInt64();
                result = checkOverflow ? checked(first - second) : first - second;
            }
            return new Int64Value(result);
        }
        case TypeCode.Single: {
            // For floating codes the unsigned flag does not change the arithmetic; it only decides
            // whether each operand goes through Resolve() before conversion.
            float first = (isUnsigned ? left.Resolve() : left).ToSingle();
            float second = (isUnsigned ? right.Resolve() : right).ToSingle();
            return new FloatValue(first - second);
        }
        case TypeCode.Double: {
            double first = (isUnsigned ? left.Resolve() : left).ToDouble();
            double second = (isUnsigned ? right.Resolve() : right).ToDouble();
            return new DoubleValue(first - second);
        }
        // The UInt32 code takes the pointer path: the 32-bit difference becomes an address, and
        // the pointer operand supplies the pointed-to type.
        case TypeCode.UInt32: {
            int result;
            if (isUnsigned) {
                uint first = left.ToUInt32();
                uint second = right.ToUInt32();
                result = (int)(checkOverflow ? checked(first - second) : first - second);
            } else {
                int first = left.ToInt32();
                int second = right.ToInt32();
                result = checkOverflow ? checked(first - second) : first - second;
            }
            // The pointer operand is the one whose own code equals the merged code; if left's code
            // differs, right is taken, otherwise left is.
            PointerValue pointer = left.GetTypeCode() != typeCode ? (PointerValue)right : (PointerValue)left;
            // On a 64-bit process any int fits in IntPtr.
            IntPtr address = new IntPtr(result);
            // Pointer.Box wraps the raw address together with its pointer type so it can be stored
            // as an object inside the new PointerValue.
            object boxed = Pointer.Box(address.ToPointer(), pointer.GetValueType());
            return new PointerValue(boxed, pointer.GetValueType());
        }
        case TypeCode.UInt64: {
            long result;
            if (isUnsigned) {
                ulong first = left.ToUInt64();
                ulong second = right.ToUInt64();
                result = (long)(checkOverflow ? checked(first - second) : first - second);
            } else {
                long first = left.ToInt64();
                long second = right.ToInt64();
                result = checkOverflow ? checked(first - second) : first - second;
            }
            PointerValue pointer = left.GetTypeCode() != typeCode ? (PointerValue)right : (PointerValue)left;
            // Constructing an IntPtr from a long throws OverflowException in a 32-bit process when
            // the value lies outside the int range.
            IntPtr address = new IntPtr(result);
            object boxed = Pointer.Box(address.ToPointer(), pointer.GetValueType());
            return new PointerValue(boxed, pointer.GetValueType());
        }
        default:
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Follows the same per-width pattern as Subtract but has no pointer branches. With
    /// checkOverflow, unsigned 65536 * 65536 throws; without it the product wraps to 0.
    /// </summary>
    private TypedValue Multiply(TypedValue left, TypedValue right, bool checkOverflow, bool isUnsigned) {
        switch (MergeTypeCodes(left, right)) {
        case TypeCode.Int32: {
            int result;
            if (isUnsigned) {
                uint first = left.ToUInt32();
                uint second = right.ToUInt32();
                result = (int)(checkOverflow ? checked(first * second) : first * second);
            } else {
                int first = left.ToInt32();
                int second = right.ToInt32();
                result = checkOverflow ? checked(first * second) : first * second;
            }
            return new Int32Value(result);
        }
        case TypeCode.Int64: {
            long result;
            if (isUnsigned) {
                ulong first = left.ToUInt64();
                ulong second = right.ToUInt64();
                result = (long)(checkOverflow ? checked(first * second) : first * second);
            } else {
                long first = left.ToInt64();
                long second = right.ToInt64();
                result = checkOverflow ? checked(first * second) : first * second;
            }
            return new Int64Value(result);
        }
        case TypeCode.Single: {
            float first = (isUnsigned ? left.Resolve() : left).ToSingle();
            float second = (isUnsigned ? right.Resolve() : right).ToSingle();
            return new FloatValue(first * second);
        }
        case TypeCode.Double: {
            double first = (isUnsigned ? left.Resolve() : left).ToDouble();
            double second = (isUnsigned ? right.Resolve() : right).ToDouble();
            return new DoubleValue(first * second);
        }
        default:
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Division takes no overflow flag. The unsigned flag changes the integer result: -6 read as
    /// uint is 4294967290, which divided by 2 gives 2147483645, while signed division gives -3.
    /// </summary>
    private TypedValue Divide(TypedValue left, TypedValue right, bool isUnsigned) {
        switch (MergeTypeCodes(left, right)) {
        case TypeCode.Int32:
            if (isUnsigned) {
                uint first = left.ToUInt32();
                uint second = right.ToUInt32();
                return new Int32Value((int)(first / second));
            } else {
                int first = left.ToInt32();
                int second = right.ToInt32();
                // An integer divisor of zero throws DivideByZeroException here and in the other
                // integer branches.
                return new Int32Value(first / second);
            }
        case TypeCode.Int64:
            if (isUnsigned) {
                ulong first = left.ToUInt64();
                ulong second = right.ToUInt64();
                return new Int64Value((long)(first / second));
            } else {
                long first = left.ToInt64();
                long second = right.ToInt64();
                return new Int64Value(first / second);
            }
        case TypeCode.Single: {
            float first = (isUnsigned ? left.Resolve() : left).ToSingle();
            float second = (isUnsigned ? right.Resolve() : right).ToSingle();
            // Float and double division by zero does not throw; it yields infinity or NaN under
            // IEEE rules.
            return new FloatValue(first / second);
        }
        case TypeCode.Double: {
            double first = (isUnsigned ? left.Resolve() : left).ToDouble();
            double second = (isUnsigned ? right.Resolve() : right).ToDouble();
            return new DoubleValue(first / second);
        }
        default:
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Unlike the other methods, this one switches on the left operand's code alone and only
    /// supports the two integer widths.
    /// </summary>
    private TypedValue Remainder(TypedValue left, TypedValue right, bool isUnsigned) {
        switch (left.GetTypeCode()) {
        case TypeCode.Int32:
            if (isUnsigned) {
                uint first = left.ToUInt32();
                uint second = right.ToUInt32();
                return new Int32Value((int)(first % second));
            } else {
                int first = left.ToInt32();
                int second = right.ToInt32();
                // The signed remainder takes the sign of the dividend, so -7 % 3 gives -1. The
                // unsigned branch above instead reads both operands as unsigned.
                return new Int32Value(first % second);
            }
        case TypeCode.Int64:
            if (isUnsigned) {
                ulong first = left.ToUInt64();
                ulong second = right.ToUInt64();
                return new Int64Value((long)(first % second));
            } else {
                long first = left.ToInt64();
                long second = right.ToInt64();
                return new Int64Value(first % second);
            }
        // Float and double operands, and any other code, reach this branch and throw.
        default:
            throw new InvalidOperationException();
        }
    }
}
