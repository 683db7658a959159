/*
 * Pairs a start address with the bytes to place there; CMTFile produces these and BSL.Write
 * programs each one in turn.
 */
namespace MSPBSL {
    public class FWRegion {
        private readonly long startAddr;
        private readonly byte[] data;

        public FWRegion(long startAddr, byte[] data) {
            this.startAddr = startAddr;
            this.data = data;
        }

        public long StartAddr {
            get { return startAddr; }
        }

        public byte[] Data {
            get { return data; }
        }
    }
}
