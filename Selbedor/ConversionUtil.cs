using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Selbedor
{
	/// <summary>
	/// Converts packets to and from their marshalled binary layout, and the XML document under a
	/// "selbedor" root.
	/// </summary>
	class ConversionUtil
	{
		/* Binary serialization */

		public static byte[] SerializeBin(Packet str) // From Telemetry to binary
		{
			// Check input
			if (str == null)
				throw new ArgumentNullException("str must not be null");

			// Create new buffer and construct pointers
			int size = Marshal.SizeOf(str.GetType());
			byte[] data = new byte[size];
			IntPtr ptr = Marshal.AllocHGlobal(size);

			// Write structure and copy data
			Marshal.StructureToPtr(str, ptr, true); // Write structure to ptr
			Marshal.Copy(ptr, data, 0, size); // Copy data from ptr

			// Free temporary buffer
			Marshal.FreeHGlobal(ptr);

			return data; // Return serialized data
		}

		public static Packet DeserializeBin(byte[] data, int startIndex, int length, Type t) // From binary to Telemetry
		{
			// Check input
			if (!typeof(Packet).IsAssignableFrom(t))
				throw new ArgumentException("t must be an implementation of Packet");

			// Check length
			int size = Marshal.SizeOf(t);
			// Only an exact-size slice is accepted; data must also hold startIndex + length bytes,
			// or Marshal.Copy throws.
			if (length != size)
				throw new ArgumentOutOfRangeException("Marshalled size of type " + t + " is not equal to length");

			// Allocate temporary buffer and copy data (unmanaged)
			IntPtr ptr = Marshal.AllocHGlobal(size);
			Packet structure;
			try
			{
				Marshal.Copy(data, startIndex, ptr, size);

				// Create managed structure
				structure = (Packet)Marshal.PtrToStructure(ptr, t);
			}
			finally
			{
				// Free temporary buffer
				Marshal.FreeHGlobal(ptr);
			}

			return structure; // Return deserialized structure
		}

		/* XML serialization */

		public static void SerializeXML(SelbedorXML selbedor, TextWriter writer)
		{
			// Serialize and deserialize must use the same root settings, or documents written by
			// one do not read in the other.
			XmlRootAttribute root = new XmlRootAttribute();
			root.ElementName = "selbedor";
			root.Namespace = null;
			root.IsNullable = true;

			XmlSerializer serializer = new XmlSerializer(typeof(SelbedorXML), root);
			serializer.Serialize(writer, selbedor);
		}

		public static SelbedorXML DeserializeXML(TextReader reader)
		{
			XmlRootAttribute root = new XmlRootAttribute();
			root.ElementName = "selbedor";
			root.Namespace = null;
			root.IsNullable = true;

			XmlSerializer serializer = new XmlSerializer(typeof(SelbedorXML), root);
			XmlReaderSettings settings = new XmlReaderSettings();
			// DTDs are rejected and no resolver is set, so a document with a DTD fails to read and
			// no external entity is fetched.
			settings.DtdProcessing = DtdProcessing.Prohibit;
			settings.XmlResolver = null;
			using (XmlReader xmlReader = XmlReader.Create(reader, settings))
				return (SelbedorXML)serializer.Deserialize(xmlReader);
		}
	}
}
