using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;

namespace Selbedor
{
	/// <summary>
	/// Handles editing a Packet member in a specific way, abstracts the editor.
	/// </summary>
	public abstract class Editor
	{
		/// <summary>
		/// Margin in device-independent units, shared by labels and editor controls.
		/// </summary>
		public static readonly int MARGIN = 4;

		private readonly string label;

		public Editor(string label)
		{
			this.label = label;
		}

		public string Label
		{
			get { return label; }
		}

		/// <summary>
		/// Gets this editor's UI control.
		/// </summary>
		public abstract Control EditorControl { get; }

		/// <summary>
		/// Displays the edited Packet member in the editor's control.
		/// </summary>
		/// <param name="packet">Packet</param>
		public abstract void DisplayValue(Packet packet);

		/// <summary>
		/// Updates the edited Packet member from the editor's control.
		/// </summary>
		/// <param name="packet">Packet</param>
		/// <returns>Success of parsing the input into a member value</returns>
		public abstract bool UpdateValue(Packet packet);

		/// <summary>
		/// Clears out any member values.
		/// </summary>
		public abstract void Clear();

		// The following methods are static because multiple editors can require the same Packet subcontainers.

		/// <summary>
		/// Gets the value of a field or property using reflection.
		/// </summary>
		/// <param name="obj">The object</param>
		/// <param name="name">The name of the field or property</param>
		private static object GetValue(object obj, string name)
		{
			// A property wins over a field of the same name; only public members are found.
			Type t = obj.GetType();
			PropertyInfo info = t.GetProperty(name);
			if (info != null)
				return info.GetValue(obj, null);

			FieldInfo field = t.GetField(name);
			if (field != null)
				return field.GetValue(obj);

			// Unknown names throw rather than return null, so a misspelled member path fails when
			// the packet is displayed.
			throw new ArgumentException(name + " doesn't exist in " + t.Name);
		}

		/// <summary>
		/// Sets the value of a field or property using reflection.
		/// </summary>
		/// <param name="obj">The object</param>
		/// <param name="name">The name of the field or property</param>
		/// <param name="value">The new value</param>
		private static void SetValue(object obj, string name, object value)
		{
			Type t = obj.GetType();
			PropertyInfo info = t.GetProperty(name);
			if (info != null)
			{
				info.SetValue(obj, value, null);
				return;
			}

			FieldInfo field = t.GetField(name);
			if (field != null)
			{
				field.SetValue(obj, value);
				return;
			}

			throw new ArgumentException(name + " doesn't exist in " + t.Name);
		}

		/// <summary>
		/// Goes through a list of member names, returning the container object; excludes the last member.
		/// </summary>
		/// <param name="packet">The base container</param>
		/// <param name="memberNames">List of members in order</param>
		/// <returns>Subcontainer</returns>
		private static object GetContainer(Packet packet, string[] memberNames)
		{
			object obj = packet;
			// Stops before the last name: "status.control.mode" walks status, then control, and
			// returns the control object; "time" returns the packet itself.
			for (int i = 0; i < memberNames.Length - 1; i++)
				obj = GetValue(obj, memberNames[i]);
			return obj;
		}

		/// <summary>
		/// Gets the value of a Packet member (or subcontainer).
		/// </summary>
		/// <param name="packet">The packet</param>
		/// <param name="memberName">The member in dot notation</param>
		public static object GetMemberValue(Packet packet, string memberName)
		{
			// Dots always separate names, so a member name cannot contain one. An empty name still
			// reaches GetValue and throws ArgumentException.
			string[] split = memberName.Split('.');
			object obj = GetContainer(packet, split);
			return GetValue(obj, split[split.Length - 1]);
		}

		/// <summary>
		/// Sets the value of a Packet member (or subcontainer).
		/// </summary>
		public static void SetMemberValue(Packet packet, string memberName, object value)
		{
			string[] split = memberName.Split('.');
			object obj = GetContainer(packet, split);
			SetValue(obj, split[split.Length - 1], value);
		}
	}
}
