// Stand-in for the Macronix MX25V serial NOR flash in the socket: main array, secured OTP, SFDP
// table, status, configuration and security registers, and the commands the algorithms send.
// Writes finish at once, so the device is never busy.
namespace DataIO.Viper.Fpga
{
    /// <summary>
    /// A flash that takes one chip-select frame at a time: bytes written while selected form the
    /// frame, reads answer the frame's command, and write-type commands act on deselect when the
    /// write enable latch is set, then clear it.
    /// </summary>
    public class SerialFlash
    {
        private readonly List<byte> _frame = new List<byte>();
        private int _readCount;
        private bool _selected;

        public SerialFlash(byte[] jedecId, int size)
        {
            JedecId = jedecId;
            Memory = new byte[size];
            Array.Fill(Memory, (byte)0xFF);
            Array.Fill(Otp, (byte)0xFF);
        }

        public byte[] JedecId { get; }
        public byte[] Memory { get; }
        public byte[] Otp { get; } = new byte[512];

        /// <summary>
        /// The SFDP table; the caller fills it (the unique ID sits at 0x70).
        /// </summary>
        public byte[] Sfdp { get; } = new byte[256];

        /// <summary>
        /// Status register without the write enable latch (bit 1), which WriteEnabled holds.
        /// </summary>
        public byte Status { get; set; }
        public byte Configuration { get; set; }

        /// <summary>
        /// Security register: bit 1 (LDSO) locks the secured OTP against programming.
        /// </summary>
        public byte Security { get; set; }
        public bool WriteEnabled { get; private set; }
        public bool InSecuredOtp { get; private set; }
        public bool FactoryMode { get; private set; }

        public void Select()
        {
            _selected = true;
            _frame.Clear();
            _readCount = 0;
        }

        public void Write(byte value)
        {
            if (_selected)
            {
                _frame.Add(value);
            }
        }

        /// <summary>
        /// Reads of array data start after the address and, for the fast and SFDP reads, one dummy
        /// byte; a read clocked before those bytes are sent returns 0xFF.
        /// </summary>
        public byte Read()
        {
            if (!_selected || _frame.Count == 0)
            {
                return 0xFF;
            }

            var index = _readCount++;
            switch (_frame[0])
            {
                case 0x05: return (byte)(Status | (WriteEnabled ? 0x02 : 0x00));
                case 0x15: return Configuration;
                case 0x2B: return Security;
                case 0x9F: return JedecId[index % JedecId.Length];
                case 0x03: return ReadArray(InSecuredOtp ? Otp : Memory, index, 4);
                case 0x0B:
                case 0x3B: return ReadArray(InSecuredOtp ? Otp : Memory, index, 5);
                case 0x5A: return ReadArray(Sfdp, index, 5);
                default: return 0xFF;
            }
        }

        public void Deselect()
        {
            var wasSelected = _selected;
            _selected = false;
            if (!wasSelected || _frame.Count == 0)
            {
                return;
            }

            switch (_frame[0])
            {
                case 0x06: WriteEnabled = true; break;
                case 0x04: WriteEnabled = false; break;
                case 0xB1: InSecuredOtp = true; break;
                case 0xC1: InSecuredOtp = false; break;
                case 0x01:
                case 0x02:
                case 0x20:
                case 0xD8:
                case 0x2F:
                case 0x41:
                    if (WriteEnabled)
                    {
                        RunWriteCommand(_frame[0]);
                    }
                    WriteEnabled = false;
                    break;
            }
        }

        private int Address => _frame.Count < 4 ? 0 : (_frame[1] << 16) | (_frame[2] << 8) | _frame[3];

        private byte ReadArray(byte[] array, int readIndex, int headerLength)
        {
            var offset = readIndex + _frame.Count - headerLength;
            return offset < 0 ? (byte)0xFF : array[(Address + offset) % array.Length];
        }

        private void RunWriteCommand(byte command)
        {
            switch (command)
            {
                case 0x01:
                    // Bits 0 and 1 (busy and write enable latch) are read-only.
                    Status = _frame.Count > 1 ? (byte)(_frame[1] & 0xFC) : Status;
                    Configuration = _frame.Count > 2 ? _frame[2] : Configuration;
                    break;
                case 0x02:
                    var target = InSecuredOtp ? ((Security & 0x02) == 0 ? Otp : null) : Memory;
                    for (var i = 4; target != null && i < _frame.Count; i++)
                    {
                        target[(Address + i - 4) % target.Length] &= _frame[i];
                    }
                    break;
                case 0x20: Erase(0x1000); break;
                case 0xD8: Erase(0x10000); break;
                case 0x2F: Security |= 0x02; break;
                case 0x41: FactoryMode = true; break;
            }
        }

        private void Erase(int blockSize)
        {
            var start = (Address & ~(blockSize - 1)) % Memory.Length;
            Array.Fill(Memory, (byte)0xFF, start, Math.Min(blockSize, Memory.Length - start));
        }
    }
}
