using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;

namespace Selbedor
{
	/// <summary>
	/// Manages editors and their interaction with Packet classes.
	/// </summary>
	public abstract class EditorController
	{
		/// <summary>
		/// Editors registered through AddEditorRow, in row order; DisplayPacket, UpdatePacket and
		/// Clear visit them in that order.
		/// </summary>
		private List<Editor> editors = new List<Editor>();
		private bool loaded = false;

		public EditorController()
		{

		}

		public Packet Packet { get; set; }

		public abstract Panel GetPanel();

		/// <summary>
		/// Returns a two column grid.
		/// </summary>
		protected static Grid NewEditorGrid()
		{
			Grid grid = new Grid();
			ColumnDefinition labelColumn = new ColumnDefinition();
			labelColumn.Width = GridLength.Auto;
			grid.ColumnDefinitions.Add(labelColumn);
			ColumnDefinition editorColumn = new ColumnDefinition();
			// The only star column, so it takes all width the auto-sized label column leaves; the
			// factor 20 matters only next to other star columns.
			editorColumn.Width = new GridLength(20, GridUnitType.Star);
			grid.ColumnDefinitions.Add(editorColumn);
			return grid;
		}

		/// <summary>
		/// Adds the editor to the grid with a label automatically. Grid needs to be two column.
		/// </summary>
		protected void AddEditorRow(Grid grid, Editor editor)
		{
			// Create a new row in the grid
			RowDefinition row = new RowDefinition();
			grid.RowDefinitions.Add(row);

			// Add label and editor
			Label label = new Label();
			label.Content = editor.Label;
			label.Margin = new Thickness(Editor.MARGIN);
			label.HorizontalContentAlignment = HorizontalAlignment.Right;
			grid.Children.Add(label);
			Grid.SetColumn(label, 0);
			// Label and editor go into the row just added, so rows stack in call order.
			Grid.SetRow(label, grid.RowDefinitions.Count - 1);

			grid.Children.Add(editor.EditorControl);
			Grid.SetColumn(editor.EditorControl, 1);
			Grid.SetRow(editor.EditorControl, grid.RowDefinitions.Count - 1);

			editors.Add(editor);
		}

		public virtual void DisplayPacket()
		{
			loaded = true;

			// For each editor
			foreach (Editor editor in editors)
			{
				editor.DisplayValue(Packet);
			}
		}

		public virtual void UpdatePacket()
		{
			// A prior DisplayPacket is required; after Clear this throws again until the next
			// display.
			if (!loaded)
				throw new ApplicationException("The packet hasn't been loaded.");

			// For each editor
			foreach (Editor editor in editors)
			{
				// Try parsing the value
				if (!editor.UpdateValue(Packet))
				{
					// Parsing failed, so create an exception
					ApplicationException ex = new System.ApplicationException("Failed to parse a value.");
					// Data carries the label of the first editor that failed; editors before it
					// have already written their values and editors after it are not applied.
					ex.Data.Add("Label", editor.Label);
					throw ex;
				}
			}
		}

		public virtual void Clear()
		{
			loaded = false;
			Packet = null;

			// Clear each editor
			foreach (Editor editor in editors)
			{
				editor.Clear();
			}
		}

		public bool Loaded
		{
			get { return loaded; }
		}
	}
}
