/*
 * Runs a console bridge between a parent process and the Bluetooth LE devices handled by ComBT.
 * Command-line arguments adjust which device families to connect and fill ComBT.lastConnected, and
 * then ComBT.Start is called before any input is read. After that, each line on standard input is
 * matched against a fixed command set and becomes a GATT write or a (un)registration call on
 * ComBT, echoed as a log line through Utils.WriteLine. The loop ends only on "kill" or end of
 * input, where kill puts the BlueBack to sleep if its characteristic is set and then exits the
 * process.
 */
using System;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using System.Windows;
using Windows.Devices.Bluetooth;
using System.Runtime.CompilerServices;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using System.Runtime.InteropServices.WindowsRuntime;
namespace SondeBT
{
    class Program
    {
        static void Main(string[] args)
        {
            for(int i=0; i<args.Length; i++)
            {
                if(args[i].Equals("-nopod"))
                {
                    // XOR toggles the BioPod bit (8) rather than clearing it: with all four
                    // families set (15), one "-nopod" leaves 7, but passing it twice restores 15.
                    // aConnecter is then reset to the whole updated set.
                    ComBT.tousLesObjets = ComBT.tousLesObjets ^ Utils.DeviceFamily.BioPod;
                    ComBT.aConnecter = ComBT.tousLesObjets;
                }
                else
                {
                    // Every argument other than "-nopod" goes through Convert.ToUInt64, which
                    // throws on text that is not an unsigned decimal number, so an unknown flag
                    // stops startup before ComBT.Start.
                    ComBT.lastConnected.Add(Convert.ToUInt64(args[i]));
                }
            }
            Utils.WriteLine("Demarrage de BLEconnect.exe v" + Utils.version);
            ComBT.Start();
            while (true)
            {
                // ReadLine returns null when standard input closes; the bridge then shuts down as
                // with "kill".
                string commande = Console.ReadLine();
                switch (commande)
                {
                    case null:
                    case "kill":
                        Utils.WriteLine("cmd recue : kill");
                        // Wait blocks the loop until the sleep write is done; kill never returns
                        // normally, because it ends with Environment.Exit.
                        kill().Wait();
                        break;
                    case "BB_debutCalib":
                        Utils.WriteLine("cmd recue : start BB calibration");
                        // The write tasks in these cases are not awaited, so the loop reads the
                        // next command while the GATT write is still pending.
                        Utils.WriteByteCharac(ComBT.blueback_calibration, 1);
                        break;
                    case "BB_finCalib":
                        Utils.WriteLine("cmd recue : stop BB calibration");
                        Utils.WriteByteCharac(ComBT.blueback_calibration, 0);
                        break;
                    case "BB_debutAcquisition":
                        Utils.WriteLine("cmd recue : start BB acquisistion");
                        Utils.WriteByteCharac(ComBT.blueback_acquisition, 1);
                        break;
                    case "BB_finAcquisition":
                        Utils.WriteLine("cmd recue : stop BB acquisistion");
                        Utils.WriteByteCharac(ComBT.blueback_acquisition, 0);
                        break;
                    case "BP_startRaw":
                        Utils.WriteLine("cmd recue : start BioPod raw acquisition");
                        ComBT.RegisterBiopodRaw();
                        break;
                    case "BP_stopRaw":
                        Utils.WriteLine("cmd recue : stop BioPod raw acquisition");
                        ComBT.UnregisterBiopodRaw();
                        break;
                    case "BP_startRaw2":
                        Utils.WriteLine("cmd recue : start BioPod raw2 acquisition");
                        ComBT.RegisterBiopodRaw2();
                        break;
                    case "BP_stopRaw2":
                        Utils.WriteLine("cmd recue : stop BioPod raw2 acquisition");
                        ComBT.UnregisterBiopodRaw2();
                        break;
                    case "BP_getJson":
                        Utils.WriteLine("cmd recue : BioPod get json");
                        // Command 19 is sent as a bare frame with a zero-length payload.
                        Utils.WriteBiopodCommand(19);
                        break;
                    default:
                        // Parameterised commands carry space-separated arguments, so
                        // "BP_cmdWriteInt 5 300" gives command 5 and value 300. The first field
                        // must fit in a byte, and a missing or non-numeric field makes Parse
                        // throw.
                        if (commande.StartsWith("BP_cmdWriteInt"))
                        {
                            Utils.WriteLine("cmd recue : BioPod Cmd Write Int");
                            string[] split = commande.Split(new char[] { ' ' });
                            Utils.WriteBiopodCommandInt(byte.Parse(split[1]), int.Parse(split[2]));
                        }
                        else if (commande.StartsWith("BP_cmdWriteByte"))
                        {
                            Utils.WriteLine("cmd recue : BioPod Cmd Write Byte");
                            string[] split = commande.Split(new char[] { ' ' });
                            Utils.WriteBiopodCommandByte(byte.Parse(split[1]), byte.Parse(split[2]));
                        }
                        else
                        {
                            Utils.WriteLine("cmd recue inconnue : " + commande);
                        }
                        break;
                }
                
            }
        }
        static async Task kill()
        {
            if(ComBT.blueback_force_sleep != null)
            {
                await Utils.WriteByteCharac(ComBT.blueback_force_sleep, 1);
            }
            Environment.Exit(0);
        }
    }
}
