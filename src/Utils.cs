/*
 * Holds the bridge's shared helpers: a timestamped console logger, a CRC-framed line writer,
 * encoders that build BioPod command frames and single-byte GATT writes, and decoders that read
 * byte, integer and string values from characteristics. The BioPod writers and the BlueBack
 * calibration reader use characteristics stored in static fields of ComBT, so those fields must be
 * set before these helpers run. A registry lookup decides between Windows 10 and 11 by build
 * number.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace SondeBT
{
    public class Utils
    {
        public static string version = "2.05";
        public static bool debug = false;
        /// <summary>
        /// Values are sequential codes, unlike DeviceFamily below, so a DeviceType cannot be
        /// combined with bitwise operators.
        /// </summary>
        public enum DeviceType
        {
            NA = 0,
            Emy = 1,
            Perifit = 2,
            Mazet = 3,
            BlueBack = 4,
            BioPod = 5
        }
        //l'enum suivant permet d'utiliser les opérateurs binaire sur les types objets bluetooth
        public enum DeviceFamily
        {
            Sonde = 1,
            Balance = 2,
            BlueBack = 4,
            BioPod = 8,
            All = Sonde | Balance | BlueBack | BioPod
        }
        public static bool IsWindows11()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    if (key != null)
                    {
                        // CurrentBuildNumber is tried first, and CurrentBuild is used only when
                        // that value is missing or not a string.
                        string buildStr = key.GetValue("CurrentBuildNumber") as string;
                        string buildAlt = key.GetValue("CurrentBuild") as string;
                        if (buildStr == null) buildStr = buildAlt;
                        int build;
                        if (int.TryParse(buildStr, out build))
                        {
                            // 22000 is the first Windows 11 build number, so build 19045 logs "Win
                            // 10" and returns false.
                            string os = build >= 22000 ? "Win 11" : "Win 10";
                            Utils.WriteLine($"windows build : {build} => {os}");
                            return build >= 22000;
                        }
                    }
                }
            }
            catch { }

            // Reached when the key is absent, the value does not parse, or the registry read
            // throws; the same threshold is then applied to the OS version reported by the
            // runtime.
            return Environment.OSVersion.Version.Build >= 22000;
        }
        public static void WriteLine(string args)
        {
            DateTime date = DateTime.Now;
            // Angle brackets are stripped because each log line is itself wrapped in one pair, as
            // in "<@09:05:03.007 : text>", and SendBiostim frames use the same delimiters.
            args = args.Replace("<", "").Replace(">", "");
            Console.WriteLine(string.Format("<@{0:00}:{1:00}:{2:00}.{3:000} : {4}>", date.Hour, date.Minute, date.Second, date.Millisecond, args));
        }
        //méthode identique à la méthode native de python binascii.crc_hqx
        private static int CalculateCrc(string trame)
        {
            byte[] data = Encoding.ASCII.GetBytes(trame);
            int crc = 0xFFFF;

            foreach (byte b in data)
            {
                // For each byte the two halves of the 16-bit register are swapped, the byte is
                // XORed in, and the result is folded with shifts of 4, 12 and 5; the & 0xFFFF
                // masks keep the int within 16 bits. Because it starts at 0xFFFF, an empty string
                // returns 0xFFFF.
                crc = ((crc >> 8) | (crc << 8)) & 0xFFFF;
                crc ^= (b & 0xFF);
                crc ^= ((crc & 0xFF) >> 4);
                crc ^= (crc << 12) & 0xFFFF;
                crc ^= ((crc & 0xFF) << 5) & 0xFFFF;
            }
            crc &= 0xFFFF; 
            return crc;
        }
        public static void SendBiostim(string cmd)
        {
            int crc = CalculateCrc(cmd);
            // The CRC is appended as four uppercase hex digits with leading zeros, so an empty cmd
            // prints "<FFFF>".
            Console.WriteLine($"<{cmd}{crc:X4}>");
        }
        public static async Task<GattCommunicationStatus> WriteByteCharac(GattCharacteristic charac, byte valeur)
        {
            DataWriter writer = new DataWriter();
            writer.WriteByte(valeur);
            return await charac.WriteValueAsync(writer.DetachBuffer());
        }
        public static async Task WriteBiopodCommandInt(byte command, int valeur)
        {
            // A BioPod frame is one command byte, a little-endian 16-bit payload length, then the
            // payload. Command 7 with value 300 is sent as 07 04 00 2C 01 00 00.
            DataWriter writer = new DataWriter();
            writer.ByteOrder = Windows.Storage.Streams.ByteOrder.LittleEndian;
            writer.WriteByte(command);
            writer.WriteInt16(4);
            writer.WriteInt32(valeur);
            await ComBT.biopod_command.WriteValueAsync(writer.DetachBuffer());
        }
        public static async Task WriteBiopodCommandByte(byte command, byte valeur)
        {
            DataWriter writer = new DataWriter();
            writer.ByteOrder = Windows.Storage.Streams.ByteOrder.LittleEndian;
            writer.WriteByte(command);
            // The length is 1 for the single value byte; WriteBiopodCommand below sends length 0,
            // so command 19 becomes 13 00 00.
            writer.WriteInt16(1);
            writer.WriteByte(valeur);
            await ComBT.biopod_command.WriteValueAsync(writer.DetachBuffer());
        }
        public static async Task WriteBiopodCommand(byte command)
        {
            DataWriter writer = new DataWriter();
            writer.ByteOrder = Windows.Storage.Streams.ByteOrder.LittleEndian;
            writer.WriteByte(command);
            writer.WriteInt16(0);
            await ComBT.biopod_command.WriteValueAsync(writer.DetachBuffer());
        }
        public static async Task<int> ReadIntCharac(GattCharacteristic charac, bool LSBFirst)
        {
            
            IBuffer buffer = (await charac.ReadValueAsync()).Value;
            byte[] bytes = new byte[4];
            for (uint i = 0; i < 4; i++)
            {
                // The first four bytes are copied in order when LSBFirst is true and reversed
                // otherwise, then BitConverter reads them in host order (little-endian on
                // Windows). Bytes 01 00 00 00 give 1 with LSBFirst and 16777216 without.
                bytes[i] = buffer.GetByte(LSBFirst ? i : 3 - i);
            }
            return BitConverter.ToInt32(bytes, 0);
        }
        public static async Task<int> ReadByteCharac(GattCharacteristic charac)
        {
            IBuffer buffer = (await charac.ReadValueAsync()).Value;
            return buffer.GetByte(0);
        }
        public static async Task<string> ReadStringCharac(GattCharacteristic charac)
        {
            IBuffer buffer = (await charac.ReadValueAsync()).Value;
            DataReader dataReader = DataReader.FromBuffer(buffer);
            // The whole buffer is decoded with DataReader's default UTF-8 encoding.
            return dataReader.ReadString(buffer.Length);
        }
        /// <summary>
        /// Because it is async void, callers cannot await it, and its log line appears only after
        /// all seven reads finish.
        /// </summary>
        public static async void ReadBluebackCalibration()
        {
            IBuffer buffer = (await ComBT.blueback_patient_calibre.ReadValueAsync()).Value;
            // Byte 0 is the calibration count. The six values are then read one after another from
            // blueback_calibrations[0..5] as little-endian ints, each followed by a comma, as in
            // "calibrations (2) : 10,20,30,40,50,60,".
            byte nbcalib = buffer.GetByte(0);
            string calibs = "calibrations (" + nbcalib + ") : ";
            for (int i = 0; i < 6; i++)
            {
                int val = await ReadIntCharac(ComBT.blueback_calibrations[i], true);
                calibs += val + ",";
            }
            WriteLine(calibs);
        }
    }
}
