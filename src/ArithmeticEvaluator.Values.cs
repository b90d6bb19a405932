/*
 * Wraps single CLR values: each class holds one value, reports its type and type code, copies
 * itself, reads and writes it as an object, and reads it as each primitive type. Frame subclasses
 * are stack forms. The 8- and 16-bit wrappers, BoolValue, CharValue, UInt32Value and UInt64Value
 * each turn into a new Int32Value or Int64Value through AsFrame, and TypedValue sends every
 * reading they lack to that frame. A Frame that lacks a reading throws InvalidOperationException.
 * ConvertTo gives range-checked conversions through decimal or double, Resolve gives an unsigned
 * floating reading, and BoxedItem forwards to an inner value it shares with its clones.
 */
using System;
using System.Reflection;

public partial class ArithmeticEvaluator
{
	/// <summary>
	/// Stack form for 32-bit integers: Int16Value, UInt16Value, BoolValue, CharValue, ByteValue,
	/// SByteValue and UInt32Value all build one in AsFrame, so their missing readings are answered
	/// here. Narrowing readings keep the low bits: 300 gives 44 through ToByte, and 65535 gives -1
	/// through ToInt16.
	/// </summary>
	private sealed class Int32Value : Frame
	{
		private int intValue;

		public Int32Value(int value)
		{
			this.intValue = value;
		}

		public override Type GetValueType()
		{
			return typeof(int);
		}

		public override TypedValue Clone()
		{
			return new Int32Value(this.intValue);
		}

		public override object GetValue()
		{
			return this.intValue;
		}

		public override void SetValue(object value)
		{
			// Convert.ToInt32 rounds non-integral input to the nearest even integer (2.5 gives 2,
			// 3.5 gives 4) and throws OverflowException out of range, unlike the wrapping readings
			// below.
			this.intValue = Convert.ToInt32(value);
		}

		public override bool ToBoolean()
		{
			return this.intValue != 0;
		}

		public override sbyte ToSByte()
		{
			return unchecked((sbyte)this.intValue);
		}

		public override byte ToByte()
		{
			return unchecked((byte)this.intValue);
		}

		public override short ToInt16()
		{
			return unchecked((short)this.intValue);
		}

		public override ushort ToUInt16()
		{
			return unchecked((ushort)this.intValue);
		}

		public override int ToInt32()
		{
			return this.intValue;
		}

		public override uint ToUInt32()
		{
			return unchecked((uint)this.intValue);
		}

		public override long ToInt64()
		{
			return this.intValue;
		}

		/// <summary>
		/// The value is zero-extended, as conv.u8 does: -1 gives 4294967295.
		/// </summary>
		public override ulong ToUInt64()
		{
			return unchecked((uint)this.intValue);
		}

		public override float ToSingle()
		{
			// A float holds integers exactly only up to 2^24, so 16777217 reads as 16777216.
			return this.intValue;
		}

		public override double ToDouble()
		{
			return this.intValue;
		}

		/// <summary>
		/// The value is sign-extended, as conv.i does; ToUIntPtr zero-extends it, as conv.u does.
		/// </summary>
		public override IntPtr ToIntPtr()
		{
			return (IntPtr)this.intValue;
		}

		public override UIntPtr ToUIntPtr()
		{
			return (UIntPtr)unchecked((uint)this.intValue);
		}

		/// <summary>
		/// With the flag the bits are read as unsigned, so -1 is 4294967295; the checked conversion
		/// itself is Int64Value's.
		/// </summary>
		public override object ConvertTo(Type type, bool isUnsigned)
		{
			// The flag is applied here, by widening the uint reading to long, so Int64Value always
			// receives false. Passing true there would reinterpret the already widened value a
			// second time.
			return new Int64Value(isUnsigned ? (long)this.ToUInt32() : this.intValue).ConvertTo(type, false);
		}

		/// <summary>
		/// Gives a value whose floating readings see the bits as unsigned: -1 reads as 4294967295.0.
		/// </summary>
		public override TypedValue Resolve()
		{
			return new DoubleValue(this.ToUInt32());
		}
	}

	private sealed class Int64Value : Frame
	{
		private long longValue;

		public Int64Value(long value)
		{
			this.longValue = value;
		}

		public override Type GetValueType()
		{
			return typeof(long);
		}

		public override TypedValue Clone()
		{
			return new Int64Value(this.longValue);
		}

		public override object GetValue()
		{
			return this.longValue;
		}

		public override void SetValue(object value)
		{
			this.longValue = Convert.ToInt64(value);
		}

		public override bool ToBoolean()
		{
			return this.longValue != 0;
		}

		public override sbyte ToSByte()
		{
			return unchecked((sbyte)this.longValue);
		}

		public override byte ToByte()
		{
			return unchecked((byte)this.longValue);
		}

		public override short ToInt16()
		{
			return unchecked((short)this.longValue);
		}

		public override ushort ToUInt16()
		{
			return unchecked((ushort)this.longValue);
		}

		public override int ToInt32()
		{
			// Keeps the low 32 bits: 4294967296 gives 0 and 4294967295 gives -1.
			return unchecked((int)this.longValue);
		}

		public override uint ToUInt32()
		{
			return unchecked((uint)this.longValue);
		}

		public override long ToInt64()
		{
			return this.longValue;
		}

		public override ulong ToUInt64()
		{
			return unchecked((ulong)this.longValue);
		}

		public override float ToSingle()
		{
			return this.longValue;
		}

		public override double ToDouble()
		{
			return this.longValue;
		}

		public override IntPtr ToIntPtr()
		{
			return unchecked((IntPtr)this.longValue);
		}

		public override UIntPtr ToUIntPtr()
		{
			return unchecked((UIntPtr)(ulong)this.longValue);
		}

		/// <summary>
		/// Checked, as DoubleValue.ConvertTo is. With the flag the bits are read as unsigned, so -1
		/// is 18446744073709551615 and fits no target but UInt64.
		/// </summary>
		public override object ConvertTo(Type type, bool isUnsigned)
		{
			// decimal holds every long and ulong exactly, so the number is whole and true before
			// the casts. Explicit decimal-to-integer casts throw OverflowException when out of
			// range in any context: 255 to Byte gives 255, 256 throws.
			decimal value = isUnsigned ? this.ToUInt64() : this.longValue;
			// IntPtr and UIntPtr are tested before the switch because Type.GetTypeCode gives
			// Object for them. On a 32-bit platform their constructors throw OverflowException for
			// values beyond 32 bits.
			if (type == typeof(IntPtr))
			{
				return new IntPtr((long)value);
			}
			if (type == typeof(UIntPtr))
			{
				return new UIntPtr((ulong)value);
			}
			switch (Type.GetTypeCode(type))
			{
			case TypeCode.SByte:
				return (sbyte)value;
			case TypeCode.Byte:
				return (byte)value;
			case TypeCode.Int16:
				return (short)value;
			case TypeCode.UInt16:
				return (ushort)value;
			case TypeCode.Int32:
				return (int)value;
			case TypeCode.UInt32:
				return (uint)value;
			case TypeCode.Int64:
				return (long)value;
			case TypeCode.UInt64:
				return (ulong)value;
			// No floating target is handled here: Single, Double, Decimal, Boolean, Char and every
			// other code throw ArgumentException.
			default:
				throw new ArgumentException();
			}
		}

		/// <summary>
		/// Gives a value whose floating readings see the bits as unsigned: -1 reads as
		/// 18446744073709551615.0.
		/// </summary>
		public override TypedValue Resolve()
		{
			return new DoubleValue(this.ToUInt64());
		}
	}

	/// <summary>
	/// Holds a float. Its readings use the language's float casts, and its address readings and
	/// conversions go through a temporary DoubleValue.
	/// </summary>
	private sealed class FloatValue : Frame
	{
		private float floatValue;

		public FloatValue(float value)
		{
			this.floatValue = value;
		}

		public override Type GetValueType()
		{
			return typeof(float);
		}

		public override TypedValue Clone()
		{
			return new FloatValue(this.floatValue);
		}

		public override object GetValue()
		{
			return this.floatValue;
		}

		public override void SetValue(object value)
		{
			this.floatValue = Convert.ToSingle(value);
		}

		public override bool ToBoolean()
		{
			// NaN compares unequal to zero, so it reads as true.
			return this.floatValue != 0f;
		}

		public override sbyte ToSByte()
		{
			return unchecked((sbyte)this.floatValue);
		}

		public override byte ToByte()
		{
			return unchecked((byte)this.floatValue);
		}

		public override short ToInt16()
		{
			return unchecked((short)this.floatValue);
		}

		public override ushort ToUInt16()
		{
			return unchecked((ushort)this.floatValue);
		}

		public override int ToInt32()
		{
			// Fractions are cut toward zero: 2.7f gives 2 and -2.7f gives -2. Out-of-range results
			// of these unchecked casts are unspecified by the language.
			return unchecked((int)this.floatValue);
		}

		public override uint ToUInt32()
		{
			return unchecked((uint)this.floatValue);
		}

		public override long ToInt64()
		{
			return unchecked((long)this.floatValue);
		}

		public override ulong ToUInt64()
		{
			return unchecked((ulong)this.floatValue);
		}

		public override float ToSingle()
		{
			return this.floatValue;
		}

		public override double ToDouble()
		{
			return this.floatValue;
		}

		/// <summary>
		/// The address readings and ConvertTo are DoubleValue's, which holds every float exactly.
		/// </summary>
		public override IntPtr ToIntPtr()
		{
			return new DoubleValue(this.floatValue).ToIntPtr();
		}

		public override UIntPtr ToUIntPtr()
		{
			return new DoubleValue(this.floatValue).ToUIntPtr();
		}

		/// <summary>
		/// DoubleValue.ConvertTo has no Single case, so converting to float throws
		/// ArgumentException. Double returns the widened value, so 0.1f comes back as
		/// 0.10000000149011612.
		/// </summary>
		public override object ConvertTo(Type type, bool isUnsigned)
		{
			return new DoubleValue(this.floatValue).ConvertTo(type, isUnsigned);
		}
	}

	/// <summary>
	/// Stack form for floating values. Int32Value.Resolve and Int64Value.Resolve build one to give
	/// an unsigned reading.
	/// </summary>
	private sealed class DoubleValue : Frame
	{
		private double doubleValue;

		public DoubleValue(double value)
		{
			this.doubleValue = value;
		}

		public override Type GetValueType()
		{
			return typeof(double);
		}

		public override TypedValue Clone()
		{
			return new DoubleValue(this.doubleValue);
		}

		public override object GetValue()
		{
			return this.doubleValue;
		}

		public override void SetValue(object value)
		{
			this.doubleValue = Convert.ToDouble(value);
		}

		public override bool ToBoolean()
		{
			// NaN reads as true, because it is unequal to zero.
			return this.doubleValue != 0d;
		}

		public override sbyte ToSByte()
		{
			return unchecked((sbyte)this.doubleValue);
		}

		public override byte ToByte()
		{
			return unchecked((byte)this.doubleValue);
		}

		public override short ToInt16()
		{
			return unchecked((short)this.doubleValue);
		}

		public override ushort ToUInt16()
		{
			return unchecked((ushort)this.doubleValue);
		}

		public override int ToInt32()
		{
			return unchecked((int)this.doubleValue);
		}

		public override uint ToUInt32()
		{
			return unchecked((uint)this.doubleValue);
		}

		public override long ToInt64()
		{
			return unchecked((long)this.doubleValue);
		}

		public override ulong ToUInt64()
		{
			return unchecked((ulong)this.doubleValue);
		}

		public override float ToSingle()
		{
			// Narrowing rounds to the nearest float, and values beyond float range become
			// infinity: 1e300 gives positive infinity.
			return (float)this.doubleValue;
		}

		public override double ToDouble()
		{
			return this.doubleValue;
		}

		public override IntPtr ToIntPtr()
		{
			long value;
			// The cast width follows the pointer size. On a 32-bit platform the value is first cut
			// to int, so the long handed to IntPtr fits it. Fractions are cut: 3.9 gives 3.
			if (IntPtr.Size != 4)
			{
				value = (long)this.doubleValue;
			}
			else
			{
				value = (int)this.doubleValue;
			}
			return new IntPtr(value);
		}

		public override UIntPtr ToUIntPtr()
		{
			ulong value;
			// Same width choice for the unsigned address: uint on a 32-bit platform, ulong
			// otherwise.
			if (IntPtr.Size == 4)
			{
				value = (uint)this.doubleValue;
			}
			else
			{
				value = (ulong)this.doubleValue;
			}
			return new UIntPtr(value);
		}

		public override object ConvertTo(Type type, bool isUnsigned)
		{
			// Handled before the switch because IntPtr and UIntPtr have type code Object. The
			// checked casts throw OverflowException for NaN, infinities and out-of-range values,
			// and a long beyond 32 bits still throws in the IntPtr constructor on a 32-bit
			// platform.
			if (type == typeof(IntPtr))
			{
				return new IntPtr(checked((long)this.doubleValue));
			}
			if (type == typeof(UIntPtr))
			{
				return new UIntPtr(checked((ulong)this.doubleValue));
			}
			// Checked double-to-integer casts cut the fraction first and throw only if the whole
			// part is out of range: 3.9 to Int32 gives 3, and -0.5 to UInt32 gives 0.
			switch (Type.GetTypeCode(type))
			{
			case TypeCode.SByte:
				// The flag matters only for SByte and Int16. With it, the value passes through a
				// checked uint first, so any negative value throws: -1.0 gives -1 without the flag
				// and OverflowException with it, while 100.0 gives 100 either way.
				if (!isUnsigned)
				{
					return checked((sbyte)this.doubleValue);
				}
				return checked((sbyte)(uint)this.doubleValue);
			case TypeCode.Byte:
				return checked((byte)this.doubleValue);
			case TypeCode.Int16:
				if (!isUnsigned)
				{
					return checked((short)this.doubleValue);
				}
				return checked((short)(uint)this.doubleValue);
			case TypeCode.UInt16:
				return checked((ushort)this.doubleValue);
			case TypeCode.Int32:
				return checked((int)this.doubleValue);
			case TypeCode.UInt32:
				return checked((uint)this.doubleValue);
			case TypeCode.Int64:
				return checked((long)this.doubleValue);
			case TypeCode.UInt64:
				return checked((ulong)this.doubleValue);
			// The value comes back unchanged only for Double. Single, Decimal, Boolean, Char and
			// other codes throw ArgumentException.
			case TypeCode.Double:
				return this.doubleValue;
			default:
				throw new ArgumentException();
			}
		}
	}

	/// <summary>
	/// Holds a string and has no numeric readings, so ToInt32, ConvertTo and the like reach
	/// StackForm and throw InvalidOperationException.
	/// </summary>
	private sealed class StringValue : Frame
	{
		private string stringValue;

		public StringValue(string value)
		{
			this.stringValue = value;
		}

		public override Type GetValueType()
		{
			return typeof(string);
		}

		public override TypeCode GetTypeCode()
		{
			// Reports Object, not the String code that Frame's GetTypeCode would give for
			// typeof(string).
			return TypeCode.Object;
		}

		public override TypedValue Clone()
		{
			return new StringValue(this.stringValue);
		}

		public override object GetValue()
		{
			return this.stringValue;
		}

		public override void SetValue(object value)
		{
			// null stays null; any other value goes through Convert.ToString, so 5 is stored as
			// the text 5.
			this.stringValue = (value != null) ? Convert.ToString(value) : null;
		}

		public override bool ToBoolean()
		{
			// Only null reads as false; an empty string reads as true.
			return this.stringValue != null;
		}

		public override string ToString()
		{
			return this.stringValue;
		}
	}

	private sealed class Int16Value : TypedValue
	{
		private short shortValue;

		public Int16Value(short value)
		{
			this.shortValue = value;
		}

		public override Type GetValueType()
		{
			return typeof(short);
		}

		public override TypedValue Clone()
		{
			return new Int16Value(this.shortValue);
		}

		public override object GetValue()
		{
			return this.shortValue;
		}

		public override void SetValue(object value)
		{
			this.shortValue = Convert.ToInt16(value);
		}

		public override Frame AsFrame()
		{
			return new Int32Value(this.ToInt32());
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.shortValue;
		}

		public override byte ToByte()
		{
			return unchecked((byte)this.shortValue);
		}

		public override short ToInt16()
		{
			return this.shortValue;
		}

		public override ushort ToUInt16()
		{
			return (ushort)this.shortValue;
		}

		public override int ToInt32()
		{
			return this.shortValue;
		}

		public override uint ToUInt32()
		{
			return (uint)this.shortValue;
		}
	}

	/// <summary>
	/// Zero-extends into its Int32Value: 65535 stays 65535 through ToInt32 and AsFrame, and
	/// GetTypeCode reports Int32.
	/// </summary>
	private sealed class UInt16Value : TypedValue
	{
		private ushort ushortValue;

		public UInt16Value(ushort value)
		{
			this.ushortValue = value;
		}

		public override Type GetValueType()
		{
			return typeof(ushort);
		}

		public override TypedValue Clone()
		{
			return new UInt16Value(this.ushortValue);
		}

		public override object GetValue()
		{
			return this.ushortValue;
		}

		public override void SetValue(object value)
		{
			this.ushortValue = Convert.ToUInt16(value);
		}

		public override Frame AsFrame()
		{
			return new Int32Value(this.ToInt32());
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.ushortValue;
		}

		public override byte ToByte()
		{
			return unchecked((byte)this.ushortValue);
		}

		public override short ToInt16()
		{
			return (short)this.ushortValue;
		}

		public override ushort ToUInt16()
		{
			return this.ushortValue;
		}

		public override int ToInt32()
		{
			return this.ushortValue;
		}

		public override uint ToUInt32()
		{
			return this.ushortValue;
		}
	}

	private sealed class BoolValue : TypedValue
	{
		private bool boolValue;

		public BoolValue(bool value)
		{
			this.boolValue = value;
		}

		public override Type GetValueType()
		{
			return typeof(bool);
		}

		public override TypedValue Clone()
		{
			return new BoolValue(this.boolValue);
		}

		public override object GetValue()
		{
			return this.boolValue;
		}

		public override void SetValue(object value)
		{
			// Convert.ToBoolean takes any nonzero number as true. A string must be a boolean word,
			// or it throws FormatException.
			this.boolValue = Convert.ToBoolean(value);
		}

		public override Frame AsFrame()
		{
			return new Int32Value(this.ToInt32());
		}

		/// <summary>
		/// true maps to 1 and false to 0. AsFrame and arithmetic see these numbers.
		/// </summary>
		public override int ToInt32()
		{
			return this.boolValue ? 1 : 0;
		}
	}

	private sealed class CharValue : TypedValue
	{
		private char charValue;

		public CharValue(char value)
		{
			this.charValue = value;
		}

		public override Type GetValueType()
		{
			return typeof(char);
		}

		public override TypedValue Clone()
		{
			return new CharValue(this.charValue);
		}

		public override object GetValue()
		{
			return this.charValue;
		}

		public override void SetValue(object value)
		{
			// Convert.ToChar accepts a string only if it is exactly one character long, and throws
			// FormatException otherwise.
			this.charValue = Convert.ToChar(value);
		}

		public override Frame AsFrame()
		{
			return new Int32Value(this.ToInt32());
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.charValue;
		}

		public override byte ToByte()
		{
			return unchecked((byte)this.charValue);
		}

		public override short ToInt16()
		{
			return (short)this.charValue;
		}

		public override ushort ToUInt16()
		{
			return this.charValue;
		}

		public override int ToInt32()
		{
			return this.charValue;
		}

		public override uint ToUInt32()
		{
			return this.charValue;
		}
	}

	/// <summary>
	/// Zero-extends: 200 reads as 200 through ToInt16, ToInt32 and its Int32Value stack form.
	/// </summary>
	private sealed class ByteValue : TypedValue
	{
		private byte byteValue;

		public ByteValue(byte value)
		{
			this.byteValue = value;
		}

		public override Type GetValueType()
		{
			return typeof(byte);
		}

		public override TypedValue Clone()
		{
			return new ByteValue(this.byteValue);
		}

		public override object GetValue()
		{
			return this.byteValue;
		}

		public override void SetValue(object value)
		{
			this.byteValue = Convert.ToByte(value);
		}

		public override Frame AsFrame()
		{
			return new Int32Value(this.ToInt32());
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.byteValue;
		}

		public override byte ToByte()
		{
			return this.byteValue;
		}

		public override short ToInt16()
		{
			return this.byteValue;
		}

		public override ushort ToUInt16()
		{
			return this.byteValue;
		}

		public override int ToInt32()
		{
			return this.byteValue;
		}

		public override uint ToUInt32()
		{
			return this.byteValue;
		}
	}

	/// <summary>
	/// Sign-extends: -1 reads as 255 through ToByte, 65535 through ToUInt16 and 4294967295 through
	/// ToUInt32.
	/// </summary>
	private sealed class SByteValue : TypedValue
	{
		private sbyte sbyteValue;

		public SByteValue(sbyte value)
		{
			this.sbyteValue = value;
		}

		public override Type GetValueType()
		{
			return typeof(sbyte);
		}

		public override TypedValue Clone()
		{
			return new SByteValue(this.sbyteValue);
		}

		public override object GetValue()
		{
			return this.sbyteValue;
		}

		public override void SetValue(object value)
		{
			this.sbyteValue = Convert.ToSByte(value);
		}

		public override Frame AsFrame()
		{
			return new Int32Value(this.ToInt32());
		}

		public override sbyte ToSByte()
		{
			return this.sbyteValue;
		}

		public override byte ToByte()
		{
			return unchecked((byte)this.sbyteValue);
		}

		public override short ToInt16()
		{
			return this.sbyteValue;
		}

		public override ushort ToUInt16()
		{
			return unchecked((ushort)this.sbyteValue);
		}

		public override int ToInt32()
		{
			return this.sbyteValue;
		}

		public override uint ToUInt32()
		{
			return unchecked((uint)this.sbyteValue);
		}
	}

	private sealed class UInt32Value : TypedValue
	{
		private uint uintValue;

		public UInt32Value(uint value)
		{
			this.uintValue = value;
		}

		public override Type GetValueType()
		{
			return typeof(uint);
		}

		public override TypedValue Clone()
		{
			return new UInt32Value(this.uintValue);
		}

		public override object GetValue()
		{
			return this.uintValue;
		}

		public override void SetValue(object value)
		{
			this.uintValue = Convert.ToUInt32(value);
		}

		public override Frame AsFrame()
		{
			return new Int32Value(this.ToInt32());
		}

		public override sbyte ToSByte()
		{
			return unchecked((sbyte)this.uintValue);
		}

		public override byte ToByte()
		{
			return unchecked((byte)this.uintValue);
		}

		public override short ToInt16()
		{
			return unchecked((short)this.uintValue);
		}

		public override ushort ToUInt16()
		{
			return unchecked((ushort)this.uintValue);
		}

		public override int ToInt32()
		{
			return unchecked((int)this.uintValue);
		}

		public override uint ToUInt32()
		{
			return this.uintValue;
		}
	}

	/// <summary>
	/// AsFrame reinterprets the bits as long, so 18446744073709551615 becomes Int64Value(-1) and
	/// reads as -1.0. ConvertTo to UInt64 throws OverflowException with the flag false, but
	/// succeeds with it true.
	/// </summary>
	private sealed class UInt64Value : TypedValue
	{
		private ulong ulongValue;

		public UInt64Value(ulong value)
		{
			this.ulongValue = value;
		}

		public override Type GetValueType()
		{
			return typeof(ulong);
		}

		public override TypedValue Clone()
		{
			return new UInt64Value(this.ulongValue);
		}

		public override object GetValue()
		{
			return this.ulongValue;
		}

		public override void SetValue(object value)
		{
			this.ulongValue = Convert.ToUInt64(value);
		}

		public override Frame AsFrame()
		{
			return new Int64Value(this.ToInt64());
		}

		public override sbyte ToSByte()
		{
			return unchecked((sbyte)this.ulongValue);
		}

		public override byte ToByte()
		{
			return unchecked((byte)this.ulongValue);
		}

		public override short ToInt16()
		{
			return unchecked((short)this.ulongValue);
		}

		public override ushort ToUInt16()
		{
			return unchecked((ushort)this.ulongValue);
		}

		public override int ToInt32()
		{
			return unchecked((int)this.ulongValue);
		}

		public override uint ToUInt32()
		{
			return unchecked((uint)this.ulongValue);
		}

		public override long ToInt64()
		{
			return unchecked((long)this.ulongValue);
		}

		public override ulong ToUInt64()
		{
			return this.ulongValue;
		}
	}

	/// <summary>
	/// Holds any object and has no numeric readings, so those throw InvalidOperationException. Only
	/// its null test is defined.
	/// </summary>
	private sealed class ObjectValue : Frame
	{
		private object objectValue;

		public ObjectValue(object value)
		{
			this.objectValue = value;
		}

		public override Type GetValueType()
		{
			return typeof(object);
		}

		public override TypeCode GetTypeCode()
		{
			return TypeCode.Object;
		}

		public override TypedValue Clone()
		{
			return new ObjectValue(this.objectValue);
		}

		public override object GetValue()
		{
			return this.objectValue;
		}

		public override void SetValue(object value)
		{
			this.objectValue = value;
		}

		public override bool ToBoolean()
		{
			return this.objectValue != null;
		}
	}

	/// <summary>
	/// Keeps a boxed pointer together with a numeric copy of its address, sized to the platform.
	/// That copy answers every numeric reading and ConvertTo.
	/// </summary>
	private sealed class PointerValue : Frame
	{
		/// <summary>
		/// The boxed pointer as given; GetValue and ToPointer use it.
		/// </summary>
		private object innerObject;

		/// <summary>
		/// The type passed to the constructor; GetValueType returns it unchanged.
		/// </summary>
		private Type innerType;

		/// <summary>
		/// Int32Value or Int64Value, rebuilt by each SetValue, so it matches innerObject only while
		/// writes go through SetValue.
		/// </summary>
		private TypedValue innerValue;

		public PointerValue(object value, Type type)
		{
			this.innerType = type;
			// Going through SetValue builds innerValue as well; a plain field write would leave
			// every reading on a null wrapper.
			this.SetValue(value);
		}

		private static unsafe TypedValue Wrap(object value)
		{
			// Pointer.Unbox accepts only a System.Reflection.Pointer box and throws
			// ArgumentException for other objects.
			IntPtr pointer = (value != null) ? new IntPtr(Pointer.Unbox(value)) : IntPtr.Zero;
			// On a 32-bit platform an address of 0x80000000 is stored as Int32Value(-2147483648);
			// ToUInt32 still reads it as 2147483648.
			if (IntPtr.Size == 4)
			{
				return new Int32Value(pointer.ToInt32());
			}
			return new Int64Value(pointer.ToInt64());
		}

		public override Type GetValueType()
		{
			return this.innerType;
		}

		public override TypeCode GetTypeCode()
		{
			// Reports the unsigned code of pointer width, although the wrapper inside holds a
			// signed value.
			if (IntPtr.Size != 4)
			{
				return TypeCode.UInt64;
			}
			return TypeCode.UInt32;
		}

		public override TypedValue Clone()
		{
			// The clone shares the same box; its constructor rebuilds its own numeric wrapper.
			return new PointerValue(this.innerObject, this.innerType);
		}

		public override object GetValue()
		{
			return this.innerObject;
		}

		public override void SetValue(object value)
		{
			this.innerObject = value;
			this.innerValue = PointerValue.Wrap(value);
		}

		/// <summary>
		/// This tests the address, so a null pointer and a box that holds address zero both count
		/// as false.
		/// </summary>
		public override bool ToBoolean()
		{
			return this.innerValue.ToBoolean();
		}

		public override sbyte ToSByte()
		{
			return this.innerValue.ToSByte();
		}

		public override short ToInt16()
		{
			return this.innerValue.ToInt16();
		}

		public override int ToInt32()
		{
			return this.innerValue.ToInt32();
		}

		public override long ToInt64()
		{
			return this.innerValue.ToInt64();
		}

		public override byte ToByte()
		{
			return this.innerValue.ToByte();
		}

		public override ushort ToUInt16()
		{
			return this.innerValue.ToUInt16();
		}

		public override uint ToUInt32()
		{
			return this.innerValue.ToUInt32();
		}

		public override ulong ToUInt64()
		{
			return this.innerValue.ToUInt64();
		}

		public override float ToSingle()
		{
			return this.innerValue.ToSingle();
		}

		public override double ToDouble()
		{
			return this.innerValue.ToDouble();
		}

		public override IntPtr ToIntPtr()
		{
			return this.innerValue.ToIntPtr();
		}

		public override UIntPtr ToUIntPtr()
		{
			return this.innerValue.ToUIntPtr();
		}

		/// <summary>
		/// The boxed pointer is unboxed directly, not taken from the numeric wrapper. A null pointer
		/// gives address zero, as in Wrap.
		/// </summary>
		public unsafe override void* ToPointer()
		{
			return (this.innerObject != null) ? Pointer.Unbox(this.innerObject) : null;
		}

		public override object ConvertTo(Type type, bool isUnsigned)
		{
			// Runs through the signed wrapper, so on a 32-bit platform address 0x80000000 converts
			// to UInt32 only when the flag is set.
			return this.innerValue.ConvertTo(type, isUnsigned);
		}
	}

	/// <summary>
	/// Holds a boxed struct or null. Its reported type is ValueType, so Frame's GetTypeCode gives
	/// Object, and its numeric readings throw InvalidOperationException.
	/// </summary>
	private sealed class HandleValue : Frame
	{
		private object structValue;

		public HandleValue(object value)
		{
			this.structValue = value;
		}

		public override Type GetValueType()
		{
			return typeof(ValueType);
		}

		public override TypedValue Clone()
		{
			return new HandleValue(this.structValue);
		}

		public override object GetValue()
		{
			return this.structValue;
		}

		public override void SetValue(object value)
		{
			// Only null or a ValueType is accepted, anything else throws ArgumentException; the
			// constructor stores its argument without this test.
			if (value != null)
			{
				if (!(value is ValueType))
				{
					throw new ArgumentException();
				}
			}
			this.structValue = value;
		}
	}

	private sealed class ArrayValue : Frame
	{
		private Array arrayValue;

		public ArrayValue(Array value)
		{
			this.arrayValue = value;
		}

		public override Type GetValueType()
		{
			return typeof(Array);
		}

		public override TypedValue Clone()
		{
			// The clone holds the same array, so an element written through either one is seen by
			// both.
			return new ArrayValue(this.arrayValue);
		}

		public override object GetValue()
		{
			return this.arrayValue;
		}

		public override void SetValue(object value)
		{
			// A non-array throws InvalidCastException; null is stored.
			this.arrayValue = (Array)value;
		}

		public override bool ToBoolean()
		{
			return this.arrayValue != null;
		}
	}

	/// <summary>
	/// The base of every value. A reading that a class does not define comes from its stack form,
	/// the Frame that AsFrame gives.
	/// </summary>
	private abstract class TypedValue
	{
		public abstract Type GetValueType();

		public abstract TypedValue Clone();

		public abstract object GetValue();

		public abstract void SetValue(object value);

		/// <summary>
		/// A Frame returns itself; every other wrapper returns a new widened Frame on each call.
		/// </summary>
		public abstract Frame AsFrame();

		public virtual TypeCode GetTypeCode()
		{
			// The type code comes from the stack form, so Int16Value and BoolValue report Int32.
			return this.AsFrame().GetTypeCode();
		}

		public virtual bool IsReference()
		{
			return false;
		}

		public virtual TypedValue Resolve()
		{
			// Int32Value and Int64Value override this to return a DoubleValue of their unsigned
			// reading.
			return this;
		}

		/// <summary>
		/// A Frame is its own stack form, so a reading that it lacks throws instead of recursing.
		/// </summary>
		private Frame StackForm()
		{
			Frame frame = this.AsFrame();
			// A reference comparison: a Frame returns itself, while a narrow wrapper returns a new
			// object. The fallback therefore goes at most one step and cannot loop.
			if (frame == this)
			{
				throw new InvalidOperationException();
			}
			return frame;
		}

		public virtual bool ToBoolean()
		{
			// For example BoolValue(true).ToBoolean asks Int32Value(1), which answers true.
			return this.StackForm().ToBoolean();
		}

		public virtual sbyte ToSByte()
		{
			return this.StackForm().ToSByte();
		}

		public virtual byte ToByte()
		{
			return this.StackForm().ToByte();
		}

		public virtual short ToInt16()
		{
			return this.StackForm().ToInt16();
		}

		public virtual ushort ToUInt16()
		{
			return this.StackForm().ToUInt16();
		}

		public virtual int ToInt32()
		{
			return this.StackForm().ToInt32();
		}

		public virtual uint ToUInt32()
		{
			return this.StackForm().ToUInt32();
		}

		public virtual long ToInt64()
		{
			return this.StackForm().ToInt64();
		}

		public virtual ulong ToUInt64()
		{
			return this.StackForm().ToUInt64();
		}

		public virtual float ToSingle()
		{
			return this.StackForm().ToSingle();
		}

		public virtual double ToDouble()
		{
			return this.StackForm().ToDouble();
		}

		public virtual IntPtr ToIntPtr()
		{
			return this.StackForm().ToIntPtr();
		}

		public virtual UIntPtr ToUIntPtr()
		{
			return this.StackForm().ToUIntPtr();
		}

		public virtual unsafe void* ToPointer()
		{
			// Only PointerValue defines ToPointer. Every other class here, directly or through its
			// Int32Value or Int64Value stack form, ends in InvalidOperationException.
			return this.StackForm().ToPointer();
		}

		public virtual object ConvertTo(Type type, bool isUnsigned)
		{
			// Int32Value, Int64Value, FloatValue, DoubleValue and PointerValue define ConvertTo.
			// The narrow wrappers reach Int32Value or Int64Value through this fallback, and other
			// frames throw InvalidOperationException.
			return this.StackForm().ConvertTo(type, isUnsigned);
		}
	}

	/// <summary>
	/// A value already in its stack form. Its type code is the code of its value type.
	/// </summary>
	private abstract class Frame : TypedValue
	{
		public override Frame AsFrame()
		{
			return this;
		}

		public override TypeCode GetTypeCode()
		{
			// The code comes from the reported type: FloatValue gives Single. BoxedItem reports
			// its inner value's type, so wrapping an Int16Value gives Int16, though the Int16Value
			// itself reports Int32.
			return Type.GetTypeCode(this.GetValueType());
		}
	}

	/// <summary>
	/// Every accessor is a reference, whatever value it holds.
	/// </summary>
	private abstract class Accessor : Frame
	{
		public override bool IsReference()
		{
			return true;
		}
	}

	/// <summary>
	/// Forwards type, get and set to an inner value. It is its own stack form, so every numeric
	/// reading and ConvertTo throws InvalidOperationException.
	/// </summary>
	private sealed class BoxedItem : Accessor
	{
		private TypedValue innerValue;

		public BoxedItem(TypedValue value)
		{
			this.innerValue = value;
		}

		public override Type GetValueType()
		{
			return this.innerValue.GetValueType();
		}

		public override TypedValue Clone()
		{
			// The clone wraps the same inner value, so SetValue through either copy changes what
			// both read.
			return new BoxedItem(this.innerValue);
		}

		public override object GetValue()
		{
			return this.innerValue.GetValue();
		}

		public override void SetValue(object value)
		{
			this.innerValue.SetValue(value);
		}

		public override bool ToBoolean()
		{
			// Tests only that an inner value exists: wrapping Int32Value(0) reads as true.
			return this.innerValue != null;
		}
	}

	private sealed partial class PairAccessor : Accessor
	{
		private TypedValue first;

		private TypedValue second;
	}
}
