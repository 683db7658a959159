/*
 * Builds the panel for editing a user packet once and caches it. Three grids get one editor row
 * per field; each grid is wrapped in a titled GroupBox and stacked in order: genset,
 * communications, set points. Each editor gets a label, a dotted path naming the UserConfig field
 * it shows, such as lowOutVoltGenset.threshold, and a flag that is false on every row here. The
 * stack field is both the cache and the panel that AddGroup adds to, so it must exist before the
 * first AddGroup call.
 */
using System.Windows.Controls;

namespace Selbedor {
	/// <summary>
	/// Edits a UserConfig packet: its genset event, communications and set points.
	/// </summary>
	internal class UserEditorController: EditorController {
		private StackPanel stack = null;

		public UserEditorController() {
		}

		/// <summary>
		/// The panel is built once and cached, like the other controllers' panels.
		/// </summary>
		override public Panel GetPanel() {
			if (stack != null) {
				return stack;
			}
			stack = new StackPanel();

			Grid genset = NewEditorGrid();
			// Mode uses an EnumEditor over EventMode; the start and stop voltages are float
			// fields, and the delay and minimum run time are uint fields in ms.
			AddEditorRow(genset, new EnumEditor("Mode", "lowOutVoltGenset.mode", typeof(EventMode)));
			AddEditorRow(genset, new FloatEditor("Start voltage", "lowOutVoltGenset.threshold", false));
			AddEditorRow(genset, new FloatEditor("Stop voltage", "lowOutVoltGenset.reset", false));
			AddEditorRow(genset, new UInt32Editor("Delay (ms)", "lowOutVoltGenset.delay", false));
			AddEditorRow(genset, new UInt32Editor("Minimum run time (ms)", "lowOutVoltGenset.minRunTime", false));
			AddGroup("Low output voltage genset", genset);

			Grid comms = NewEditorGrid();
			AddEditorRow(comms, new UInt16Editor("CAN enabled", "commsConfig.canEnabled", false));
			AddEditorRow(comms, new UInt16Editor("CAN bit rate (kbit/s)", "commsConfig.canBitRate", false));
			// Only the CAN base ID row passes a fourth argument, true; the other UInt16Editor rows
			// pass three.
			AddEditorRow(comms, new UInt16Editor("CAN base ID", "commsConfig.canBaseId", false, true));
			AddEditorRow(comms, new UInt16Editor("Slave", "commsConfig.slave", false));
			AddGroup("Communications", comms);

			Grid setPoints = NewEditorGrid();
			AddEditorRow(setPoints, new FloatEditor("Maximum PV voltage", "setPointsConfig.maxPvVoltage", false));
			AddEditorRow(setPoints, new FloatEditor("Input voltage limit", "setPointsConfig.vinLimit", false));
			AddEditorRow(setPoints, new FloatEditor("Float voltage", "setPointsConfig.floatVoltage", false));
			AddEditorRow(setPoints, new FloatEditor("Bulk voltage", "setPointsConfig.bulkVoltage", false));
			// bulkEnabled is a uint field, so it takes a UInt32Editor, while all the other set
			// points are floats.
			AddEditorRow(setPoints, new UInt32Editor("Bulk enabled", "setPointsConfig.bulkEnabled", false));
			AddEditorRow(setPoints, new FloatEditor("Bulk reset voltage", "setPointsConfig.bulkResetVoltage", false));
			AddEditorRow(setPoints, new FloatEditor("Temperature compensation", "setPointsConfig.tempCompensation", false));
			AddEditorRow(setPoints, new FloatEditor("Output voltage cutoff", "setPointsConfig.outVoltCutoff", false));
			AddGroup("Set points", setPoints);

			return stack;
		}

		private void AddGroup(string header, Grid editor) {
			GroupBox box = new GroupBox();
			box.Header = header;
			box.Content = editor;
			stack.Children.Add(box);
		}
	}
}
