/*
 * Builds a panel only once, with one grid of two rows showing the model type and firmware version
 * fields; every later call returns that same cached panel.
 */
using System.Windows.Controls;

namespace Selbedor {
	/// <summary>
	/// Shows a SysInfo packet, read-only.
	/// </summary>
	internal class SysEditorController: EditorController {
		private StackPanel stack = null;

		public SysEditorController() {
		}

		override public Panel GetPanel() {
			if (stack != null) {
				return stack;
			}
			stack = new StackPanel();

			Grid editor = NewEditorGrid();

			AddEditorRow(editor, new TextBoxEditor("Model type", "modelType", true));
			AddEditorRow(editor, new TextBoxEditor("Firmware version", "fwVersion", true));

			stack.Children.Add(editor);
			return stack;
		}
	}
}
