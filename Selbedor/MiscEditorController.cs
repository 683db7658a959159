/*
 * Builds the settings panel on the first call: a stack holding one editor grid with rows for two
 * boolean and two float settings, each row given a label and a setting name. It caches the panel
 * in stack, so every later call returns the same panel and its editors.
 */
using System.Windows.Controls;

namespace Selbedor {
	internal class MiscEditorController: EditorController {
		private StackPanel stack = null;

		public MiscEditorController() {
		}

		override public Panel GetPanel() {
			if (stack != null) {
				return stack;
			}
			stack = new StackPanel();

			Grid editor = NewEditorGrid();

			AddEditorRow(editor, new BoolEditor("Toggle switch mode", "toggleSwitchMode"));
			AddEditorRow(editor, new BoolEditor("Enable smart shutdown", "enableSmartShutdown"));
			AddEditorRow(editor, new FloatEditor("Battery volt cutoff offset", "outVoltCutoffOffset", false));
			AddEditorRow(editor, new FloatEditor("Battery volt cutoff scale", "outVoltCutoffScale", false));

			stack.Children.Add(editor);
			return stack;
		}
	}
}
