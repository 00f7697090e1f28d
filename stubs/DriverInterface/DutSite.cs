// Stand-in for one site of the programmer: the FPGA's SPI state machine registers and data buffers
// in front of the flash in the socket (or of an empty socket).
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.Fpga
{
    /// <summary>
    /// One DUT site. Writing register 0 runs one transaction as control register 5 bits 0..5 set it
    /// up: 0x11 sends one byte and 0x20 reads page size (register 8) bytes into register 23, both
    /// within the frame chip select EX1 holds; transaction types 0 (page) and 3 (erase) frame each
    /// command themselves.
    /// </summary>
    public class DutSite : IHardware, IDut, IDutData
    {
        private readonly uint[] _registers = new uint[24];
        private byte[] _input = new byte[0];
        private byte[] _output = new byte[0];

        public DutSite(int id, SerialFlash flash)
        {
            Id = id;
            Flash = flash;
        }

        public int Id { get; }

        /// <summary>
        /// The flash in the socket; null for an empty socket.
        /// </summary>
        public SerialFlash Flash { get; }

        /// <summary>
        /// Pins with no contact to the device, which the continuity check reports.
        /// </summary>
        public HashSet<string> OpenPins { get; } = new HashSet<string>();
        public DutState Display { get; set; }
        public float Vcc { get; set; }
        public float Vio { get; set; }

        public IRegister GetRegister(int index)
        {
            return new SiteRegister(this, index);
        }

        public void WriteToDuts(int[] dutIds, byte[] data, int length)
        {
            if (dutIds.Contains(Id))
            {
                _input = data.Take(length).ToArray();
            }
        }

        public void ReadFromDut(int dutId, byte[] data)
        {
            Array.Copy(_output, data, Math.Min(_output.Length, data.Length));
        }

        /// <summary>
        /// Chip select is active low: false selects the flash.
        /// </summary>
        public void SetChipSelect(bool value)
        {
            if (value)
            {
                Flash?.Deselect();
            }
            else
            {
                Flash?.Select();
            }
        }

        private byte ReadByte()
        {
            return Flash?.Read() ?? 0xFF;
        }

        private void Send(byte value)
        {
            Flash?.Write(value);
        }

        private void WriteRegister(int index, uint value)
        {
            _registers[index] = value;
            if (index == 0)
            {
                Run((byte)value);
            }
        }

        private void Run(byte command)
        {
            var control = _registers[5];
            _registers[15] = 0;
            switch ((control >> 4) & 0x3)
            {
                case 1:
                    Send(command);
                    break;
                case 2:
                    var word = 0u;
                    for (var i = 0; i < Math.Min(_registers[8], 4); i++)
                    {
                        word |= (uint)ReadByte() << (8 * i);
                    }
                    _registers[23] = word;
                    break;
                default:
                    Transfer(command, control, (control & 0x30) == 0);
                    break;
            }
        }

        /// <summary>
        /// Page count 0 sends the command and address alone. Otherwise, per page: a write sends the
        /// write enable command first when control bit 1 asks for it, then the command, address and,
        /// for a page transaction, the page's bytes of the input buffer; a read sends the command,
        /// address and dummy bytes, then reads the page into the output buffer or, with verify
        /// (control bit 6), compares it word by word with the input buffer.
        /// </summary>
        private void Transfer(byte command, uint control, bool withData)
        {
            var pages = (int)_registers[7];
            var size = (int)_registers[8];
            var address = _registers[1];
            if (pages == 0)
            {
                Frame(command, address, 0);
                SetChipSelect(true);
                return;
            }

            var read = (control & 0x1) == 0 ? new byte[pages * size] : null;
            for (var page = 0; page < pages; page++, address += (uint)size)
            {
                if ((control & 0x1) == 0)
                {
                    Frame(command, address, (_registers[6] >> 16 & 0xF) / 8);
                    for (var i = 0; i < size; i++)
                    {
                        read[page * size + i] = ReadByte();
                    }
                }
                else
                {
                    if ((control & 0x2) != 0)
                    {
                        Frame((byte)_registers[10], 0, 0, false);
                        SetChipSelect(true);
                    }
                    Frame(command, address, 0);
                    for (var i = 0; withData && i < size; i++)
                    {
                        Send(_input[page * size + i]);
                    }
                }
                SetChipSelect(true);
            }

            if ((control & 0x41) == 0x40)
            {
                Compare(read);
            }
            else if ((control & 0x1) == 0)
            {
                _output = read;
            }
        }

        /// <summary>
        /// Selects the flash and sends the command, the address bytes (register 2 low nibble, most
        /// significant first) and the dummy bytes.
        /// </summary>
        private void Frame(byte command, uint address, uint dummyBytes, bool withAddress = true)
        {
            SetChipSelect(false);
            Send(command);
            for (var i = withAddress ? (int)(_registers[2] & 0xF) - 1 : -1; i >= 0; i--)
            {
                Send((byte)(address >> (8 * i)));
            }
            for (var i = 0; i < dummyBytes; i++)
            {
                Send(0);
            }
        }

        private void Compare(byte[] read)
        {
            for (var word = 0; word < read.Length / 4; word++)
            {
                var expected = BitConverter.ToUInt32(_input, word * 4);
                var actual = BitConverter.ToUInt32(read, word * 4);
                if (expected != actual)
                {
                    _registers[12] = expected;
                    _registers[13] = actual;
                    _registers[14] = (uint)word;
                    _registers[15] = 0x80000000;
                    return;
                }
            }
        }

        private class SiteRegister : IRegister
        {
            private readonly DutSite _site;
            private readonly int _index;

            public SiteRegister(DutSite site, int index)
            {
                _site = site;
                _index = index;
            }

            public uint Read()
            {
                return _site._registers[_index];
            }

            public void Write(uint value)
            {
                _site.WriteRegister(_index, value);
            }

            public void WriteBitMask(uint value, int startBit, int bitCount)
            {
                var mask = (bitCount >= 32 ? uint.MaxValue : (1u << bitCount) - 1) << startBit;
                Write((Read() & ~mask) | ((value << startBit) & mask));
            }
        }
    }
}
