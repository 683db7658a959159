/*
 * Shows a packet member as one choice from a fixed list. The base combo editor reads the member by
 * its dotted name into the selection, and writes the selected item back, passing each way through
 * two overridable translation hooks. The enum editor fills the list from an enum type's values.
 * The bool editor offers false and true and maps them to a ushort member, where any nonzero value
 * counts as true.
 */
using System;
using System.Windows.Controls;

namespace Selbedor
{
	class ComboBoxEditor : Editor
	{
		private readonly ComboBox comboBox;
		private readonly string memberName;

		public ComboBoxEditor(string label, string memberName, object[] items)
			: base(label)
		{
			this.memberName = memberName;
			this.comboBox = new ComboBox();
			comboBox.Margin = new System.Windows.Thickness(MARGIN);
			foreach (object item in items)
				comboBox.Items.Add(item);
			comboBox.SelectedIndex = 0;
		}

		public override Control EditorControl
		{
			get { return comboBox; }
		}

		protected virtual object TranslateFromPacket(object value)
		{
			return value;
		}

		public override void DisplayValue(Packet packet)
		{
			object packetValue = GetMemberValue(packet, memberName);
			comboBox.SelectedItem = TranslateFromPacket(packetValue);
		}

		protected virtual object TranslateToPacket(object value)
		{
			return value;
		}

		public override bool UpdateValue(Packet packet)
		{
			object value = comboBox.SelectedItem;
			SetMemberValue(packet, memberName, TranslateToPacket(value));
			return true;
		}

		public override void Clear()
		{

		}
	}

	class EnumEditor : ComboBoxEditor
	{
		public EnumEditor(string label, string memberName, Type enumType)
			: base(label, memberName, EnumValues(enumType))
		{
		}

		private static object[] EnumValues(Type enumType)
		{
			// The values are copied into a plain object array, each boxed as the enum type, to
			// match the item list the base constructor takes.
			Array values = enumType.GetEnumValues();
			object[] items = new object[values.Length];
			for (int i = 0; i < values.Length; i++)
				items[i] = values.GetValue(i);
			return items;
		}
	}

	class BoolEditor : ComboBoxEditor
	{
		public BoolEditor(string label, string memberName)
			: base(label, memberName, new object[] { false, true })
		{
		}

		protected override object TranslateFromPacket(object value)
		{
			// The member must hold a boxed ushort, since unboxing to any other type throws.
			return (ushort)value != 0;
		}

		protected override object TranslateToPacket(object value)
		{
			// True is written back as 1 and false as 0, so a stored 5 becomes 1 after a display
			// and update round trip.
			return (bool)value ? (ushort)1 : (ushort)0;
		}
	}
}
