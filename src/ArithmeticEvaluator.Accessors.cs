/*
 * Adapts fields, array elements, raw pointers, method handles, native-sized integers and enum
 * values to the evaluator's common TypedValue surface, so that each can be read, written, cloned
 * and converted alike. Field and array element accessors read and write through reflection, and
 * the pointer accessor copies structs to and from a raw address with Marshal. The IntPtr, UIntPtr
 * and enum accessors keep the raw value beside a wrapped Int32Value or Int64Value, picked by
 * pointer width or underlying type, and hand numeric conversions to that wrapper. Clone builds a
 * new accessor over the same field and instance, array or address, so a clone reads and writes the
 * same storage.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

public partial class ArithmeticEvaluator {
	private sealed partial class PairAccessor : Accessor {
		public PairAccessor(TypedValue first, TypedValue second) {
			this.first = first;
			this.second = second;
		}

		public override Type GetValueType() {
			return first.GetValueType();
		}

		public override TypedValue Clone() {
			return new PairAccessor(first, second);
		}

		/// <summary>
		/// Reads come only from first, and GetValueType also reports first's type; second only ever
		/// receives writes.
		/// </summary>
		public override object GetValue() {
			return first.GetValue();
		}

		/// <summary>
		/// Writing first and then reading it back gives second the value as first stored it, after
		/// any conversion in first's SetValue, rather than the raw argument. Swapping the two steps
		/// would copy first's old value.
		/// </summary>
		public override void SetValue(object value) {
			first.SetValue(value);
			second.SetValue(first.GetValue());
		}

		public override bool ToBoolean() {
			return first != null;
		}
	}

	private sealed class FieldAccessor : Accessor {
		private FieldInfo field;

		private object instance;

		/// <summary>
		/// For a static field the FieldInfo calls ignore instance, so null works there. For an
		/// instance field, instance is the object whose field is read and written.
		/// </summary>
		public FieldAccessor(FieldInfo field, object instance) {
			this.field = field;
			this.instance = instance;
		}

		public override Type GetValueType() {
			return field.FieldType;
		}

		public override TypedValue Clone() {
			return new FieldAccessor(field, instance);
		}

		public override object GetValue() {
			return field.GetValue(instance);
		}

		public override void SetValue(object value) {
			field.SetValue(instance, value);
		}
	}

	private sealed class ArrayElementAccessor : Accessor {
		private Array array;

		private int index;

		/// <summary>
		/// index is passed to Array.GetValue and Array.SetValue with a single index, so it
		/// addresses one-dimensional arrays.
		/// </summary>
		public ArrayElementAccessor(Array array, int index) {
			this.array = array;
			this.index = index;
		}

		public override Type GetValueType() {
			return array.GetType().GetElementType();
		}

		public override TypedValue Clone() {
			return new ArrayElementAccessor(array, index);
		}

		public override object GetValue() {
			return array.GetValue(index);
		}

		public override void SetValue(object value) {
			array.SetValue(value, index);
		}

		/// <summary>
		/// Builds a dynamic method on every call: ldelema pushes a managed reference to the element
		/// at index, conv.u turns it into an unsigned native integer, and Invoke returns that boxed
		/// UIntPtr. Nothing pins the array, so the number is the element's address at the moment of
		/// the call.
		/// </summary>
		public override UIntPtr ToUIntPtr() {
			Type[] parameterTypes = { array.GetType(), typeof(int) };
			// The module argument and the final true let the emitted IL skip visibility checks.
			DynamicMethod method = new DynamicMethod("", typeof(UIntPtr), parameterTypes, typeof(ArithmeticEvaluator).Module, true);
			ILGenerator il = method.GetILGenerator();
			il.Emit(OpCodes.Ldarg, 0);
			il.Emit(OpCodes.Ldarg, 1);
			il.Emit(OpCodes.Ldelema, array.GetType().GetElementType());
			il.Emit(OpCodes.Conv_U);
			il.Emit(OpCodes.Ret);
			return (UIntPtr)method.Invoke(null, new object[] { array, index });
		}
	}

	/// <summary>
	/// method may be null. SetValue casts, so a value that is not a MethodBase throws
	/// InvalidCastException, while ToBoolean reports whether a method is held.
	/// </summary>
	private sealed class MethodAccessor : Frame {
		private MethodBase method;

		public MethodAccessor(MethodBase method) {
			this.method = method;
		}

		public override Type GetValueType() {
			return typeof(MethodBase);
		}

		public override TypedValue Clone() {
			return new MethodAccessor(method);
		}

		public override object GetValue() {
			return method;
		}

		public override void SetValue(object value) {
			method = (MethodBase)value;
		}

		public override bool ToBoolean() {
			return method != null;
		}

		public override IntPtr ToIntPtr() {
			// Returns the native entry point of the method's code, through its runtime handle.
			return method.MethodHandle.GetFunctionPointer();
		}
	}

	private sealed class IntPtrAccessor : Frame {
		private IntPtr address;

		private TypedValue wrapped;

		/// <summary>
		/// The constructor goes through SetValue so that address and wrapped are always set
		/// together; every later write must do the same.
		/// </summary>
		public IntPtrAccessor(IntPtr address) {
			SetValue(address);
		}

		/// <summary>
		/// A 4-byte IntPtr means a 32-bit process, so the value fits Int32Value exactly. On 64-bit,
		/// address 0x1000 becomes Int64Value 4096.
		/// </summary>
		private static TypedValue WrapIntPtr(IntPtr value) {
			if (IntPtr.Size == 4) {
				return new Int32Value(value.ToInt32());
			}
			return new Int64Value(value.ToInt64());
		}

		public override Type GetValueType() {
			return typeof(IntPtr);
		}

		/// <summary>
		/// Reports the wrapped integer's type code, not one for IntPtr.
		/// </summary>
		public override TypeCode GetTypeCode() {
			return wrapped.GetTypeCode();
		}

		public override TypedValue Clone() {
			return new IntPtrAccessor(address);
		}

		public override object GetValue() {
			return address;
		}

		public override void SetValue(object value) {
			address = (IntPtr)value;
			wrapped = WrapIntPtr(address);
		}

		public override bool ToBoolean() {
			return address != IntPtr.Zero;
		}

		public override sbyte ToSByte() {
			return wrapped.ToSByte();
		}

		public override short ToInt16() {
			return wrapped.ToInt16();
		}

		public override int ToInt32() {
			return wrapped.ToInt32();
		}

		public override long ToInt64() {
			return wrapped.ToInt64();
		}

		public override byte ToByte() {
			return wrapped.ToByte();
		}

		public override ushort ToUInt16() {
			return wrapped.ToUInt16();
		}

		public override uint ToUInt32() {
			return wrapped.ToUInt32();
		}

		public override ulong ToUInt64() {
			return wrapped.ToUInt64();
		}

		public override float ToSingle() {
			return wrapped.ToSingle();
		}

		public override double ToDouble() {
			return wrapped.ToDouble();
		}

		/// <summary>
		/// Only ToIntPtr and ToPointer return the raw address; every other conversion uses the
		/// signed wrapper.
		/// </summary>
		public override IntPtr ToIntPtr() {
			return address;
		}

		public override UIntPtr ToUIntPtr() {
			return wrapped.ToUIntPtr();
		}

		public override unsafe void* ToPointer() {
			return address.ToPointer();
		}

		public override object ConvertTo(Type type, bool isUnsigned) {
			return wrapped.ConvertTo(type, isUnsigned);
		}
	}

	private sealed class UIntPtrAccessor : Frame {
		private UIntPtr address;

		private TypedValue wrapped;

		public UIntPtrAccessor(UIntPtr address) {
			SetValue(address);
		}

		/// <summary>
		/// The unsigned value is taken as a signed integer of the same width. With the default
		/// unchecked casts, on 32-bit 4294967295 becomes Int32Value -1, and on 64-bit 2^64-1
		/// becomes Int64Value -1.
		/// </summary>
		private static TypedValue WrapUIntPtr(UIntPtr value) {
			if (IntPtr.Size == 4) {
				return new Int32Value((int)value.ToUInt32());
			}
			return new Int64Value((long)value.ToUInt64());
		}

		public override Type GetValueType() {
			return typeof(UIntPtr);
		}

		public override TypeCode GetTypeCode() {
			return wrapped.GetTypeCode();
		}

		public override TypedValue Clone() {
			return new UIntPtrAccessor(address);
		}

		public override object GetValue() {
			return address;
		}

		public override void SetValue(object value) {
			address = (UIntPtr)value;
			wrapped = WrapUIntPtr(address);
		}

		public override bool ToBoolean() {
			return address != UIntPtr.Zero;
		}

		public override sbyte ToSByte() {
			return wrapped.ToSByte();
		}

		public override short ToInt16() {
			return wrapped.ToInt16();
		}

		public override int ToInt32() {
			return wrapped.ToInt32();
		}

		public override long ToInt64() {
			return wrapped.ToInt64();
		}

		public override byte ToByte() {
			return wrapped.ToByte();
		}

		public override ushort ToUInt16() {
			return wrapped.ToUInt16();
		}

		public override uint ToUInt32() {
			return wrapped.ToUInt32();
		}

		public override ulong ToUInt64() {
			return wrapped.ToUInt64();
		}

		public override float ToSingle() {
			return wrapped.ToSingle();
		}

		public override double ToDouble() {
			return wrapped.ToDouble();
		}

		/// <summary>
		/// The mirror of IntPtrAccessor: here ToUIntPtr and ToPointer return the raw address, and
		/// ToIntPtr goes through the wrapper.
		/// </summary>
		public override IntPtr ToIntPtr() {
			return wrapped.ToIntPtr();
		}

		public override UIntPtr ToUIntPtr() {
			return address;
		}

		public override unsafe void* ToPointer() {
			return address.ToPointer();
		}

		public override object ConvertTo(Type type, bool isUnsigned) {
			return wrapped.ConvertTo(type, isUnsigned);
		}
	}

	/// <summary>
	/// GetValueType reports the enum type itself, while Resolve, GetTypeCode and the numeric
	/// conversions all use the wrapped integer.
	/// </summary>
	private sealed class EnumAccessor : Frame {
		private Enum enumValue;

		private TypedValue wrapped;

		public EnumAccessor(Enum enumValue) {
			SetValue(enumValue);
		}

		/// <summary>
		/// Enum.GetTypeCode gives the underlying type's code. Signed types up to Int32 are
		/// sign-extended into Int32Value. Byte, UInt16 and UInt32 go through uint, so a uint enum
		/// of 4294967295 becomes -1. Int64 and UInt64 go into Int64Value the same way, and any
		/// other underlying code throws.
		/// </summary>
		private static TypedValue WrapEnum(Enum value) {
			switch (value.GetTypeCode()) {
			case TypeCode.SByte:
			case TypeCode.Int16:
			case TypeCode.Int32:
				return new Int32Value(Convert.ToInt32(value));
			case TypeCode.Byte:
			case TypeCode.UInt16:
			case TypeCode.UInt32:
				return new Int32Value((int)Convert.ToUInt32(value));
			case TypeCode.Int64:
				return new Int64Value(Convert.ToInt64(value));
			case TypeCode.UInt64:
				return new Int64Value((long)Convert.ToUInt64(value));
			default:
				throw new InvalidOperationException();
			}
		}

		public override TypedValue Resolve() {
			// Resolving an enum yields the resolved plain integer wrapper rather than this
			// accessor.
			return wrapped.Resolve();
		}

		public override Type GetValueType() {
			return enumValue.GetType();
		}

		public override TypeCode GetTypeCode() {
			return wrapped.GetTypeCode();
		}

		public override TypedValue Clone() {
			return new EnumAccessor(enumValue);
		}

		public override object GetValue() {
			return enumValue;
		}

		public override void SetValue(object value) {
			// Null is rejected before the cast, and a non-Enum value throws InvalidCastException
			// at the cast. Both fields then change together.
			if (value == null) {
				throw new ArgumentException();
			}
			enumValue = (Enum)value;
			wrapped = WrapEnum(enumValue);
		}

		public override byte ToByte() {
			return wrapped.ToByte();
		}

		public override sbyte ToSByte() {
			return wrapped.ToSByte();
		}

		public override short ToInt16() {
			return wrapped.ToInt16();
		}

		public override ushort ToUInt16() {
			return wrapped.ToUInt16();
		}

		public override int ToInt32() {
			return wrapped.ToInt32();
		}

		public override uint ToUInt32() {
			return wrapped.ToUInt32();
		}

		public override long ToInt64() {
			return wrapped.ToInt64();
		}

		public override ulong ToUInt64() {
			return wrapped.ToUInt64();
		}

		public override float ToSingle() {
			return wrapped.ToSingle();
		}

		public override double ToDouble() {
			return wrapped.ToDouble();
		}

		/// <summary>
		/// Reads at the process's pointer width, so on a 32-bit process a 64-bit enum value is
		/// taken through ToInt32.
		/// </summary>
		public override IntPtr ToIntPtr() {
			long value;
			if (IntPtr.Size != 4) {
				value = ToInt64();
			} else {
				value = ToInt32();
			}
			return new IntPtr(value);
		}

		/// <summary>
		/// Picks the width by IntPtr.Size, as ToIntPtr does, through the unsigned conversions of
		/// the wrapper.
		/// </summary>
		public override UIntPtr ToUIntPtr() {
			ulong value;
			if (IntPtr.Size == 4) {
				value = ToUInt32();
			} else {
				value = ToUInt64();
			}
			return new UIntPtr(value);
		}

		public override object ConvertTo(Type type, bool isUnsigned) {
			return wrapped.ConvertTo(type, isUnsigned);
		}
	}

	/// <summary>
	/// address is raw memory and targetType is the type stored there. The accessor reports
	/// System.Reflection.Pointer as its type and TypeCode.Empty as its code, not a numeric one.
	/// </summary>
	private sealed class PointerAccessor : Accessor {
		private IntPtr address;

		private Type targetType;

		public PointerAccessor(IntPtr address, Type targetType) {
			this.address = address;
			this.targetType = targetType;
		}

		public override Type GetValueType() {
			return typeof(Pointer);
		}

		public override TypeCode GetTypeCode() {
			return TypeCode.Empty;
		}

		public override TypedValue Clone() {
			return new PointerAccessor(address, targetType);
		}

		public override object GetValue() {
			// Marshal copies the struct out of memory, so changes to the returned object reach the
			// address only through SetValue.
			if (targetType.IsValueType) {
				return Marshal.PtrToStructure(address, targetType);
			}
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Only value types can be written, by copying the struct to the address with Marshal. A
		/// reference type target throws, as GetValue does.
		/// </summary>
		public override void SetValue(object value) {
			if (targetType.IsValueType) {
				// Passing false means the old contents at address are overwritten without first
				// being freed.
				Marshal.StructureToPtr(value, address, false);
				return;
			}
			throw new InvalidOperationException();
		}
	}
}
