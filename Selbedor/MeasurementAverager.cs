/*
 * Collects PV and output voltage and current samples from CAN packets received over UDP, fills one
 * grid row per sample index, and once targetAverageCount samples of each kind have arrived,
 * appends an average row, copies the averages to the clipboard and calls complete with true. A
 * one-shot 4-second timer is restarted by every matching packet, and if it lapses the run ends
 * with complete(false). startProcessPacket hands each packet to the grid's dispatcher, so
 * processPacket and the timeout handler run on the same thread and share the counters and client
 * without locks. A non-null canUdpClient marks a run in progress.
 */
using System;
using Tritium.CanLibrary;
using System.Timers;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace Selbedor {
	internal class MeasurementAverager {
		/// <summary>
		/// Offsets added to canBusId to form the two measurement message IDs; for example, canBusId
		/// 0x600 gives 0x601 for PV and 0x602 for output.
		/// </summary>
		private static readonly int CAN_PV_MEAS_ID = 1;
		private static readonly int CAN_OUT_MEAS_ID = 2;

		public delegate void Complete(MeasurementAverager averager, bool success);

		private uint canBusId;
		private uint targetAverageCount;
		/// <summary>
		/// Samples stored so far of each kind; each count is also the row index where the next
		/// sample of that kind goes.
		/// </summary>
		private uint pvAverageCount;
		private uint outAverageCount;

		private DataGrid dataGrid;
		private ObservableCollection<Measurement> data;
		private Complete complete;

		private CanUdpClient canUdpClient;

		private System.Timers.Timer timeout;

		/// <summary>
		/// Throws if a run is active. It resets the counters and binds a fresh collection to the
		/// grid, which drops the rows of any earlier run. The timer starts before the client opens,
		/// so a client that never delivers still ends the run after 4 seconds.
		/// </summary>
		public void run(uint canBusId, uint targetAverageCount, DataGrid dataGrid, Complete complete) {
			if (canUdpClient != null) {
				throw new InvalidOperationException("Already running");
			}
			this.canBusId = canBusId;
			this.targetAverageCount = targetAverageCount;
			this.pvAverageCount = 0;
			this.outAverageCount = 0;
			this.dataGrid = dataGrid;
			this.complete = complete;

			data = new ObservableCollection<Measurement>();
			dataGrid.DataContext = data;

			timeout = new System.Timers.Timer();
			// 4000 ms with AutoReset off limits the gap between matching packets rather than the
			// whole run, since processPacket stops and restarts the timer.
			timeout.Interval = 4000;
			timeout.AutoReset = false;
			timeout.Elapsed += new ElapsedEventHandler(onTimeoutElapsed);
			timeout.Start();

			canUdpClient = new CanUdpClient();
			canUdpClient.packetReceived += new CanUdpClient.PacketReceivedEvent(startProcessPacket);
			canUdpClient.open();
		}

		private void onTimeoutElapsed(System.Object source, ElapsedEventArgs e) {
			dataGrid.Dispatcher.Invoke(new Action(() => {
				// The run may have completed while this call was queued.
				if (canUdpClient == null) {
					return;
				}
				timeout.Stop();
				canUdpClient.close();
				canUdpClient = null;
				// Reports failure, and the rows collected so far stay in the grid.
				complete(this, false);
			}));
		}

		/// <summary>
		/// Rows are labelled with 1-based sample numbers. Whichever kind reaches an index first
		/// creates that row, and the other kind fills in its own fields later.
		/// </summary>
		private Measurement addRow(string label) {
			var row = new Measurement();
			row.sampleLabel = label;
			data.Add(row);
			return row;
		}

		private void processPacket(UdpPacket packet) {
			// Packets that were queued after completion or timeout are ignored.
			if (canUdpClient == null) {
				return;
			}

			// In both message kinds, bytes 0 to 3 carry the voltage and bytes 4 to 7 the current
			// as single-precision floats.
			var data = ((CanPacket)packet).getDataArray();
			if (((CanPacket)packet).getId() == (canBusId + CAN_PV_MEAS_ID)) {
				timeout.Stop();
				if (pvAverageCount < targetAverageCount) {
					Measurement row;
					// Reuses the row when the other kind already got this far; for example, after
					// 3 PV samples, the first output sample sets only the output fields of row 0.
					if (this.data.Count() <= pvAverageCount) {
						row = addRow((pvAverageCount + 1).ToString());
					} else {
						row = this.data[(int)pvAverageCount];
					}
					row.pvVoltage = System.BitConverter.ToSingle(data, 0);
					row.pvCurrent = System.BitConverter.ToSingle(data, 4);
					pvAverageCount++;
					// Measurement raises no change notifications, so without this refresh the
					// edits to existing rows would not show.
					dataGrid.Items.Refresh();
				}
				// The timer restarts only while either kind still lacks samples.
				if (pvAverageCount < targetAverageCount || outAverageCount < targetAverageCount) {
					timeout.Start();
				}
			} else if (((CanPacket)packet).getId() == (canBusId + CAN_OUT_MEAS_ID)) {
				timeout.Stop();
				if (outAverageCount < targetAverageCount) {
					Measurement row;
					if (this.data.Count() <= outAverageCount) {
						row = addRow((outAverageCount + 1).ToString());
					} else {
						row = this.data[(int)outAverageCount];
					}
					row.outVoltage = System.BitConverter.ToSingle(data, 0);
					row.outCurrent = System.BitConverter.ToSingle(data, 4);
					outAverageCount++;
					dataGrid.Items.Refresh();
				}
				if (pvAverageCount < targetAverageCount || outAverageCount < targetAverageCount) {
					timeout.Start();
				}
			}
			// Runs once, because the client is set to null below and later packets then return
			// early. The first targetAverageCount rows hold both kinds; for example, a target of 2
			// with PV voltages of 12.0 and 12.4 gives an average of 12.2.
			if (pvAverageCount >= targetAverageCount && outAverageCount >= targetAverageCount) {
				float pvVoltage = 0, pvCurrent = 0;
				float outVoltage = 0, outCurrent = 0;
				for (int index = 0; index < targetAverageCount; index++) {
					pvVoltage += this.data[index].pvVoltage;
					pvCurrent += this.data[index].pvCurrent;
					outVoltage += this.data[index].outVoltage;
					outCurrent += this.data[index].outCurrent;
				}

				canUdpClient.close();
				canUdpClient = null;

				var average = new Measurement();
				average.sampleLabel = "Average";
				average.pvVoltage = pvVoltage / targetAverageCount;
				average.pvCurrent = pvCurrent / targetAverageCount;
				average.outVoltage = outVoltage / targetAverageCount;
				average.outCurrent = outCurrent / targetAverageCount;
				this.data.Add(average);
				// Places the four averages on the clipboard as tab-separated text, in the same
				// order as the grid columns.
				Clipboard.SetText(string.Format("{0}\t{1}\t{2}\t{3}",
						average.pvVoltage, average.pvCurrent,
						average.outVoltage, average.outCurrent));
				complete(this, true);
			}
		}

		private void startProcessPacket(UdpPacket packet) {
			// Invoke blocks the calling thread until processPacket has finished on the grid's
			// thread.
			dataGrid.Dispatcher.Invoke(new CanUdpClient.PacketReceivedEvent(processPacket), packet);
		}

		/// <summary>
		/// One grid row, either a sample or the average, with plain auto-properties for data
		/// binding.
		/// </summary>
		public class Measurement {
			public string sampleLabel { get; set; }
			public float pvVoltage { get; set; }
			public float pvCurrent { get; set; }
			public float outVoltage { get; set; }
			public float outCurrent { get; set; }
		}
	}
}
