/*
 * Keeps the latest packet of each kind, sorting an incoming Packet into the matching field by its
 * runtime type.
 */
using System;
using System.Windows;

namespace Selbedor
{
    public class SelbedorXML
    {
        /// <summary>
        /// Each field stays null until SetPacket receives a packet of its type, and a later one
        /// replaces it.
        /// </summary>
        public Telemetry telemetry;
        public FactoryConfig factory;
        public UserConfig user;
        public EventConfig events;
        public SysInfo sysInfo;
        public MiscState miscState;
        /// <summary>
        /// A null packet passes no type test and ends in ArgumentException, as does any other
        /// Packet subtype.
        /// </summary>
        public void SetPacket(Packet packet)
        {
            if (packet is Telemetry)
            {
                telemetry = (Telemetry)packet;
            }
            else if (packet is FactoryConfig)
            {
                factory = (FactoryConfig)packet;
            }
            else if (packet is UserConfig)
            {
                user = (UserConfig)packet;
            }
            else if (packet is EventConfig)
            {
                events = (EventConfig)packet;
            }
            else if (packet is SysInfo)
            {
                sysInfo = (SysInfo)packet;
            }
            else if (packet is MiscState)
            {
                miscState = (MiscState)packet;
            }
            else throw new ArgumentException("Unknown packet");
        }
    }
}
