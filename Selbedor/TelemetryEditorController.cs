/*
 * Builds and drives the read-only view of a telemetry packet. GetPanel constructs the panel once,
 * registering each editor with the base controller under a dotted member path, and later calls
 * return the same panel. DisplayPacket relies on the events panel and the editors created in
 * GetPanel, so it must run after it. It fills the editors through the base class, then lists each
 * event flag set to 1. OutputEnabled reads and writes the output-enabled editor directly, and
 * Clear empties both the editors and the event list.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Reflection;

namespace Selbedor
{
	class TelemetryEditorController : EditorController
	{
		private StackPanel eventsPanel;
		private StackPanel panel;

		private BoolTextEditor outputEnabledEditor;

		public override Panel GetPanel()
		{
			// Returning the cached panel keeps editors from being registered twice, because each
			// AddEditorRow call appends to the base editor list.
			if (panel != null)
				return panel;

			panel = new StackPanel();

			Grid timeGrid = NewEditorGrid();
			// Every editor built here is read-only, so UpdatePacket through the base class writes
			// nothing back to the packet.
			AddEditorRow(timeGrid, new TimeEditor("Time", "time", true));
			panel.Children.Add(timeGrid);

			// Events
			GroupBox eventsBox = new GroupBox();
			eventsBox.Header = "Active Events";
			eventsPanel = new StackPanel();
			eventsBox.Content = eventsPanel;
			panel.Children.Add(eventsBox);

			// Measurements
			GroupBox measurementsBox = new GroupBox();
			measurementsBox.Header = "Measurements";

			Grid measurementsGrid = NewEditorGrid();
			AddEditorRow(measurementsGrid, new FloatEditor("PV Voltage", "pvVoltage", true));
			AddEditorRow(measurementsGrid, new FloatEditor("PV Current", "pvCurrent", true));
			AddEditorRow(measurementsGrid, new FloatEditor("Output Voltage", "outputVoltage", true));
			AddEditorRow(measurementsGrid, new FloatEditor("Output Current", "outputCurrent", true));
			AddEditorRow(measurementsGrid, new FloatEditor("OC Voltage", "ocVoltage", true));
			AddEditorRow(measurementsGrid, new FloatEditor("Output Charge", "outputCharge", true));
			AddEditorRow(measurementsGrid, new FloatEditor("PV Power", "pvPower", true));
			AddEditorRow(measurementsGrid, new FloatEditor("Case Temp", "caseTemp", true));

			measurementsBox.Content = measurementsGrid;
			panel.Children.Add(measurementsBox);

			// Status
			GroupBox statusbox = new GroupBox();
			statusbox.Header = "Status";

			Grid statusGrid = NewEditorGrid();
			// The dotted name is walked member by member, so this reads factoryCRC from the config
			// value held inside status.
			AddEditorRow(statusGrid, new ByteEditor("Factory CRC", "status.config.factoryCRC", true));
			AddEditorRow(statusGrid, new ByteEditor("Factory Check", "status.config.factoryCheck", true));
			AddEditorRow(statusGrid, new ByteEditor("User CRC", "status.config.userCRC", true));
			AddEditorRow(statusGrid, new ByteEditor("User Check", "status.config.userCheck", true));
			AddEditorRow(statusGrid, new ByteEditor("Events CRC", "status.config.eventCRC", true));
			AddEditorRow(statusGrid, new ByteEditor("Events Check", "status.config.eventCheck", true));
			AddEditorRow(statusGrid, new ByteEditor("Misc Check", "status.config.miscCheck", true));
			AddEditorRow(statusGrid, new ByteEditor("Misc CRC", "status.config.miscCRC", true));

			// These five status bytes show in hex, for example 5 as 0x05.
			AddEditorRow(statusGrid, new ByteEditor("Statistics", "status.statistics", true, true));
			AddEditorRow(statusGrid, new ByteEditor("Flags", "status.flags", true, true));
			AddEditorRow(statusGrid, new ByteEditor("Telemetry", "status.telemetry", true, true));
			AddEditorRow(statusGrid, new ByteEditor("Communications", "status.communications", true, true));
			AddEditorRow(statusGrid, new ByteEditor("Flash", "status.flash", true, true));

			AddEditorRow(statusGrid, new ByteEditor("Slave", "status.control.isSlave", true));
			AddEditorRow(statusGrid, new ByteEditor("Using Bulk", "status.control.usingBulk", true));
			AddEditorRow(statusGrid, new ByteEditor("Mode", "status.control.mode", true));
			// Kept in a field so that OutputEnabled can reach this editor's value.
			outputEnabledEditor = new BoolTextEditor("Output Enabled", "status.control.outputEnabled", true);
			AddEditorRow(statusGrid, outputEnabledEditor);
			AddEditorRow(statusGrid, new BoolTextEditor("Remote Shutdown", "status.control.remoteShutdown", true));
			AddEditorRow(statusGrid, new BoolTextEditor("Smart Shutdown", "status.control.smartShutdown", true));
			AddEditorRow(statusGrid, new BoolTextEditor("Auto Start Enabled", "status.control.autoOn", true));

			AddEditorRow(statusGrid, new ByteEditor("Operation", "status.safety.operation", true));

			statusbox.Content = statusGrid;
			panel.Children.Add(statusbox);

			return panel;
		}

		public bool? OutputEnabled
		{
			get
			{
				// The value is null before any packet is displayed and after Clear, which maps to
				// an unknown state.
				if (outputEnabledEditor.Value == null)
					return null;

				// Convert.ToUInt32 handles the member's numeric type or a bool set through the
				// setter, so 3 reads as true.
				uint value = Convert.ToUInt32(outputEnabledEditor.Value);
				return value != 0;
			}
			set
			{
				// Setting null clears the editor; a bool displays as True or False because
				// BoolTextEditor formats it through Convert.ToUInt32.
				outputEnabledEditor.Value = value;
			}
		}

		public override void DisplayPacket()
		{
			base.DisplayPacket();

			// The cast throws if the packet set on the controller is not a Telemetry.
			Telemetry telemetry = (Telemetry)Packet;

			// Active events
			eventsPanel.Children.Clear();
			// Each public property of EventFlags except value is treated as one event flag.
			PropertyInfo[] propinfos = typeof(EventFlags).GetProperties();
			int count = 0;
			foreach (PropertyInfo propinfo in propinfos)
			{
				if (propinfo.Name == "value")
					continue;

				// The getter must return a uint, and only exactly 1 counts as active, so a flag
				// holding 2 is not listed.
				if ((uint)propinfo.GetValue(telemetry.eventFlags, null) == 1u)
				{
					count++;
					Label label = new Label();
					label.Content = propinfo.Name;
					eventsPanel.Children.Add(label);
				}
			}
			// When no flag is active, a single None label is shown instead.
			if (count == 0)
			{
				Label label = new Label();
				label.Content = "None";
				eventsPanel.Children.Add(label);
			}
		}

		public override void Clear()
		{
			base.Clear();
			// This needs GetPanel to have run first, because eventsPanel is created there.
			eventsPanel.Children.Clear();
		}
	}
}
