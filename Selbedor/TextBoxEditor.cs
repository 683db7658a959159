using System.Windows.Controls;

namespace Selbedor
{
	/// <summary>
	/// Shows one packet member as text; a read-only editor never writes back.
	/// </summary>
	public class TextBoxEditor : Editor
	{
		private readonly TextBox textBox;
		private readonly string memberName;
		private bool isReadOnly;

		private object value;

		public TextBoxEditor(string label, string memberName, bool isReadOnly)
			: base(label)
		{
			this.memberName = memberName;
			this.isReadOnly = isReadOnly;
			this.textBox = new TextBox();
			textBox.Margin = new System.Windows.Thickness(MARGIN);
			textBox.IsReadOnly = isReadOnly;
		}

		public override Control EditorControl
		{
			get { return textBox; }
		}

		protected virtual string FormatValue(object value)
		{
			return value.ToString();
		}

		/// <summary>
		/// Gets or sets the member value.
		/// </summary>
		public object Value
		{
			get
			{
				return this.value;
			}
			set
			{
				// Null means clear, so a null Value always means nothing is displayed and
				// FormatValue never sees null.
				if (value == null)
				{
					Clear();
					return;
				}

				this.value = value;
				textBox.Text = FormatValue(value);
			}
		}

		public override void DisplayValue(Packet packet)
		{
			Value = GetMemberValue(packet, memberName);
		}

		/// <summary>
		/// Translates textbox input into a member value.
		/// </summary>
		/// <param name="text">Textbox input</param>
		/// <returns>Member value or null</returns>
		protected virtual object ParseValue(string text)
		{
			// Default does nothing
			return text;
		}

		public override bool UpdateValue(Packet packet)
		{
			// Read-only editors report success so UpdatePacket passes them without error.
			if (isReadOnly)
				return true; // Skip (read only)

			object result = ParseValue(textBox.Text);
			// Null is the parse-failure signal, so a subclass must not return null for valid
			// input.
			if (result == null)
				return false; // Failed to parse

			SetMemberValue(packet, memberName, result);
			return true;
		}

		public override void Clear()
		{
			value = null;
			textBox.Text = "";
		}
	}
}
