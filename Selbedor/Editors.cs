/*
 * Typed text-box editors, each overriding how a packet member becomes text and how edited text is
 * parsed back. ParseValue returns null on failure, so the base editor reports that the update
 * failed. The integer editors can show hexadecimal padded to a fixed digit count for their width.
 * The bool editor shows any nonzero number as True. The time editor treats the member as
 * milliseconds since 1 January 1970.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace Selbedor
{
	public class FloatEditor : TextBoxEditor
	{
		public FloatEditor(string label, string memberName, bool isReadOnly)
			: base(label, memberName, isReadOnly)
		{
		}

		/// <summary>
		/// Parsing uses the current culture's number format, the same one the default ToString uses
		/// for display, so shown text reads back the same way.
		/// </summary>
		protected override object ParseValue(string text)
		{
			float result;
			if (float.TryParse(text, out result))
				return result;
			return null;
		}
	}

	public class ByteEditor : TextBoxEditor
	{
		private readonly bool useHex;

		public ByteEditor(string label, string memberName, bool isReadOnly, bool useHex)
			: base(label, memberName, isReadOnly)
		{
			this.useHex = useHex;
		}

		public ByteEditor(string label, string memberName, bool isReadOnly)
			: this(label, memberName, isReadOnly, false)
		{
		}

		/// <summary>
		/// With hex on, 10 shows as 0x0A; the cast needs the member to be a boxed byte.
		/// </summary>
		protected override string FormatValue(object value)
		{
			return useHex ? "0x" + ((byte)value).ToString("X2") : value.ToString();
		}

		protected override object ParseValue(string text)
		{
			byte result;
			// Hex text is read back with its "0x" prefix; other text is decimal.
			if (useHex && text.StartsWith("0x") ? byte.TryParse(text.Substring(2), NumberStyles.HexNumber, null, out result) : byte.TryParse(text, out result))
				return result;
			// Without the exact lowercase prefix, hex mode falls back to decimal, so "10" gives 10
			// while "0A" and "0X0A" fail.
			return null;
		}
	}

	public class UInt16Editor : TextBoxEditor
	{
		private readonly bool useHex;

		public UInt16Editor(string label, string memberName, bool isReadOnly, bool useHex)
			: base(label, memberName, isReadOnly)
		{
			this.useHex = useHex;
		}

		public UInt16Editor(string label, string memberName, bool isReadOnly)
			: this(label, memberName, isReadOnly, false)
		{
		}

		protected override string FormatValue(object value)
		{
			// X4 pads to four digits, so 255 shows as 0x00FF; the member must be a boxed ushort.
			return useHex ? "0x" + ((ushort)value).ToString("X4") : value.ToString();
		}

		protected override object ParseValue(string text)
		{
			ushort result;
			// Hex text is read back with its "0x" prefix; other text is decimal.
			if (useHex && text.StartsWith("0x") ? ushort.TryParse(text.Substring(2), NumberStyles.HexNumber, null, out result) : ushort.TryParse(text, out result))
				return result;
			// Out-of-range input such as "70000" or "0x10000" fails and returns null.
			return null;
		}
	}

	public class UInt32Editor : TextBoxEditor
	{
		private readonly bool useHex;

		public UInt32Editor(string label, string memberName, bool isReadOnly, bool useHex)
			: base(label, memberName, isReadOnly)
		{
			this.useHex = useHex;
		}

		public UInt32Editor(string label, string memberName, bool isReadOnly)
			: this(label, memberName, isReadOnly, false)
		{
		}

		protected override string FormatValue(object value)
		{
			// X8 pads to eight digits, so 1 shows as 0x00000001; the member must be a boxed uint.
			return useHex ? "0x" + ((uint)value).ToString("X8") : value.ToString();
		}

		protected override object ParseValue(string text)
		{
			uint result;
			// Hex text is read back with its "0x" prefix; other text is decimal.
			if (useHex && text.StartsWith("0x") ? uint.TryParse(text.Substring(2), NumberStyles.HexNumber, null, out result) : uint.TryParse(text, out result))
				return result;
			return null;
		}
	}

	public class BoolTextEditor : TextBoxEditor
	{
		public BoolTextEditor(string label, string memberName, bool isReadOnly)
			: base(label, memberName, isReadOnly)
		{
		}

		protected override string FormatValue(object value)
		{
			// Convert.ToUInt32 accepts the member's numeric type, so 2 shows as True; a negative
			// value throws an overflow exception instead.
			return (Convert.ToUInt32(value) != 0).ToString();
		}

		protected override object ParseValue(string text)
		{
			// Accepts True or False in any letter case and returns a boxed bool, not the number
			// type that FormatValue reads.
			bool result;
			if (bool.TryParse(text, out result))
				return result;
			return null;
		}
	}

	public class TimeEditor : TextBoxEditor
	{
		public TimeEditor(string label, string memberName, bool isReadOnly)
			: base(label, memberName, isReadOnly)
		{
		}

		protected override string FormatValue(object value)
		{
			// The epoch has an unspecified DateTime kind, and ToString formats in the current
			// culture.
			DateTime epoch = new DateTime(1970, 1, 1);
			// The member must be a boxed ulong; for example, 86400000 gives midnight on 2 January
			// 1970.
			DateTime date = epoch.AddMilliseconds((ulong)value);
			return date.ToString();
		}

		protected override object ParseValue(string text)
		{
			DateTime result;
			if (DateTime.TryParse(text, out result))
			{
				DateTime epoch = new DateTime(1970, 1, 1);
				// Clamping to the epoch keeps the difference non-negative before the ulong cast,
				// so any earlier date stores 0.
				if (result < epoch)
					result = epoch; // Use a minimum

				// The cast truncates any fractional milliseconds.
				return (ulong)(result - epoch).TotalMilliseconds;
			}
			return null;
		}
	}
}
