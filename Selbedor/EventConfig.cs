using System.Runtime.InteropServices;

namespace Selbedor
{
	/// <summary>
	/// How the device handles each event: limits, status events, one-time events and the
	/// missing solar panel.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class EventConfig : Packet
	{
		public PacketType type { get { return PacketType.Events; } }
		public byte version { get { return 1; } }

		public EventParams lowOutVoltWarn = new EventParams();
		public EventParams lowOutVoltFault = new EventParams();
		public EventParams highOutVoltFault = new EventParams();
		public EventParams highOutCurrentFault = new EventParams();
		public EventParams highDischargeCurrentFault = new EventParams();
		public EventParams highBatteryTempFault = new EventParams();
		public EnableEventParams inputBreakerOpen = new EnableEventParams();
		public EnableEventParams outputBreakerOpen = new EnableEventParams();
		public EnableEventParams tempSensorFault = new EnableEventParams();
		public EnableEventParams pvNegativeCurrentShutdown = new EnableEventParams();
		public EnableEventParams pvHighCurrentShutdown = new EnableEventParams();
		public EnableEventParams pvHighVoltShutdown = new EnableEventParams();
		public EnableEventParams highOutCurrentShutdown = new EnableEventParams();
		public EnableEventParams highOutVoltShutdown = new EnableEventParams();
		public EnableEventParams logFull = new EnableEventParams();
		public MissingEventParams solarPanelMissing = new MissingEventParams();
	}

	/// <summary>An event that is only enabled, logged or relayed.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class EnableEventParams
	{
		public EventMode mode;

		public EnableEventParams()
		{
		}

		public EnableEventParams(EventMode mode)
		{
			this.mode = mode;
		}
	}

	/// <summary>
	/// A limit event: it is raised once the measurement passes threshold for delay ms and is
	/// cleared once it is back past reset.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class EventParams : EnableEventParams
	{
		public float threshold;
		public float reset;
		public uint delay;

		public EventParams()
		{
		}

		public EventParams(EventMode mode, float threshold, float reset, uint delay)
			: base(mode)
		{
			this.threshold = threshold;
			this.reset = reset;
			this.delay = delay;
		}
	}

	/// <summary>Raised when the measurement stays below threshold for delay ms.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class MissingEventParams : EnableEventParams
	{
		public float threshold;
		public uint delay;

		public MissingEventParams()
		{
		}

		public MissingEventParams(EventMode mode, float threshold, uint delay)
			: base(mode)
		{
			this.threshold = threshold;
			this.delay = delay;
		}
	}
}
