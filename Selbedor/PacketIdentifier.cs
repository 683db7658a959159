namespace Selbedor
{
	/// <summary>
	/// The identifier byte of a frame. Layout: bits 0-3 the packet type, bits 4-6 the version,
	/// bit 7 set for a request.
	/// </summary>
	public class PacketIdentifier
	{
		public byte value { get; set; }

		public byte type
		{
			get { return (byte)(value & 0x0F); }
			set { this.value = (byte)((this.value & 0xF0) | (value & 0x0F)); }
		}

		public byte version
		{
			get { return (byte)((value >> 4) & 0x07); }
			set { this.value = (byte)((this.value & 0x8F) | ((value & 0x07) << 4)); }
		}

		public byte request
		{
			get { return (byte)(value >> 7); }
			set { this.value = (byte)((this.value & 0x7F) | ((value & 0x01) << 7)); }
		}
	}
}
