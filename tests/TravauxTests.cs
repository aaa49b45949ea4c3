/*
 * Runs BLEconnect end to end. Most tests start it through Pont with the stub device file cut down
 * to the devices they need, sometimes edited by string replacement. They then wait for frames and
 * log lines on its output, and for the stub's "ble write" lines that show which bytes were
 * written. Commands go in on standard input, and Sortie checks that the program ends by itself
 * with code 0. Consecutive Attendre calls only check that each line has appeared, not the order in
 * which the lines came. The last test instead runs ComBT.Start inside the test process, with
 * Console.Out captured.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SondeBT.Tests
{
    /// <summary>
    /// Un test par travail de BLEconnect ; les trames attendues, CRC compris, sont calculées
    /// hors du code (CRC-16 départ 0xFFFF, comme binascii.crc_hqx de Python).
    /// </summary>
    public class TravauxTests
    {
        /// <summary>
        /// Prefix of the line the stub prints on a write to this characteristic. The stub writes
        /// the bytes with Convert.ToHexString, in uppercase, so tests append the uppercase hex of
        /// the exact bytes expected.
        /// </summary>
        const string commande = "ble write 00003a93-0000-1000-8000-00805f9b34fb ";

        [Fact]
        public void VerificationRadio()
        {
            // The radio line is read like any other line of the file and sets the stub's radio
            // state, which otherwise stays On; with Off the program must print this Z frame and
            // end with code 0.
            using (Pont pont = new Pont("radio Off\n" + Pont.Appareils("EMY")))
            {
                pont.Attendre("<Z;2;48CB>");
                // Sortie gives null when the process is still running after 30 s, so this also
                // asserts that the program stops on its own.
                Assert.Equal(0, pont.Sortie());
            }
            // With None, GetRadiosAsync returns an empty list; the program must log that it cannot
            // detect Bluetooth and still connect to the EMY, and Sortie is not checked here.
            using (Pont pont = new Pont("radio None\n" + Pont.Appareils("EMY")))
            {
                pont.Attendre("Impossible de détecter le BT");
                pont.Attendre("<C;1;100000000001;B7F8>");
            }
            // Without a file, BLE_DEVICES is removed from the child's environment, so
            // GetRadiosAsync throws PlatformNotSupportedException; the run must then show a Z
            // frame carrying 3 and end with code 0.
            using (Pont pont = new Pont(null))
            {
                pont.Attendre("<Z;3;7BFA>");
                Assert.Equal(0, pont.Sortie());
            }
        }

        [Fact]
        public void SondeEmy()
        {
            using (Pont pont = new Pont(Pont.Appareils("EMY")))
            {
                pont.Attendre("<C;1;100000000001;B7F8>");
                // These frames come from the device's notify list, 100 ms apart. The stub plays
                // them only to a handler added after notifications were enabled through the
                // descriptor, so BLEconnect must keep that order.
                pont.Attendre("<S;3;1234;0;54CA>");
                pont.Attendre("<S;3;1300;0;3549>");
            }
        }

        [Fact]
        public void SondePerifitPrioritaire()
        {
            // The address given as argument is the one the log names as the priority attempt. The
            // EMY is still seen in the scan, but no C frame for device 1 may appear; the final
            // check only covers lines received so far.
            using (Pont pont = new Pont(Pont.Appareils("EMY", "Perifit"), "100000000002"))
            {
                pont.Attendre("tentative de connection prioritaire : 100000000002");
                pont.Attendre("<C;2;100000000002;018E>");
                pont.Attendre("Device trouve : EMY 01");
                pont.Attendre("<S;85;300;100;2B7D>");
                pont.Attendre("<S;85;400;10;43CF>");
                Assert.Equal(0, pont.Compter("<C;1;"));
            }
        }

        [Fact]
        public void Balance()
        {
            using (Pont pont = new Pont(Pont.Appareils("MAZET")))
            {
                pont.Attendre("<C;3;100000000003;9C43>");
                pont.Attendre("<B;75;1;-2;3;4;5;6;7;8;9;CCD6>");
            }
        }

        [Fact]
        public void BlueBack()
        {
            // Inserts a drop line after the device line so the stub cuts the link 2000 ms after
            // the first service request. Replace does nothing if devices.txt does not hold exactly
            // "PHYSIO 12" and a newline, and the drop line must follow its device line for the
            // stub's parser.
            using (Pont pont = new Pont(Pont.Appareils("PHYSIO").Replace("PHYSIO 12\n", "PHYSIO 12\ndrop 2000\n")))
            {
                pont.Attendre("<C;4;100000000004;90;0;1.4.2;ED3B>");
                pont.Attendre("<K;MC;300;7;1000;B358>");
                pont.Attendre("<K;NC;1;246B>");
                pont.Attendre("<K;EC;2;9DC7>");
                // With the drop in place, the run must end with this V frame and code 0.
                pont.Attendre("<V;3E2E>");
                Assert.Equal(0, pont.Sortie());
            }
        }

        [Fact]
        public void BioPod()
        {
            using (Pont pont = new Pont(Pont.Appareils("BIOFEED")))
            {
                pont.Attendre(commande + "15010000");
                pont.Attendre("<P0;80;100;7B2C>");
                pont.Attendre("<C;5;100000000005;12345;2;259;1;305419896;F345>");
                pont.Attendre("<P0;79;100;B927>");
                pont.Attendre("<P1;25;3C50>");
                pont.Attendre("<P2;100;42D1>");
                pont.Attendre("<PLO;05;8430>");
            }
            using (Pont pont = new Pont(Pont.Appareils("BIOFEED", "EMY"), "-nopod"))
            {
                // l'Emy revu au tour d'annonces suivant : le BioPod a été essayé
                pont.Attendre("Device trouve : EMY 01", 2);
                Assert.Equal(0, pont.Compter("ble write"));
                Assert.Equal(0, pont.Compter("<C;5;"));
            }
            // The replacement changes the value that the stub's ReadValueAsync returns for that
            // characteristic, here to four zero bytes; the run must then log an init error and
            // exit normally without any BioPod connection frame.
            using (Pont pont = new Pont(Pont.Appareils("BIOFEED").Replace("Read 39300000", "Read 00000000")))
            {
                pont.Attendre("===== Erreur à l'init du BioPod ======");
                Assert.Equal(0, pont.Sortie());
                Assert.Equal(0, pont.Compter("<C;5;"));
            }
        }

        [Fact]
        public void CommandesBlueBack()
        {
            using (Pont pont = new Pont(Pont.Appareils("PHYSIO")))
            {
                // Attendre matches substrings, so this waits for any connection frame of device 4
                // whatever its other fields.
                pont.Attendre("<C;4;");
                string calibration = "ble write 0860ac22-b172-468e-9755-03a53f3c7e40 ";
                string acquisition = "ble write 5b4153a2-3f1c-4dc4-872e-e43265446878 ";
                // Each command is sent only after the previous write was seen; a start writes the
                // single byte 01 and an end writes 00.
                pont.Envoyer("BB_debutCalib");
                pont.Attendre(calibration + "01");
                pont.Envoyer("BB_finCalib");
                pont.Attendre(calibration + "00");
                pont.Envoyer("BB_debutAcquisition");
                pont.Attendre(acquisition + "01");
                pont.Envoyer("BB_finAcquisition");
                pont.Attendre(acquisition + "00");
            }
        }

        [Fact]
        public void FluxBrutsBioPod()
        {
            // des trames brutes pour une dizaine de secondes : l'arrêt doit les couper
            string appareils = Pont.Appareils("BIOFEED");
            // Repeats each list 30 times wherever it appears in the file. The first list becomes
            // 90 frames and the second 60, which at the stub's 100 ms per frame last about 9 s and
            // 6 s.
            foreach (string trames in new[] { "0102030405060708 1112131415161718 2122232425262728", "A1A2A3A4 B1B2B3B4" })
            {
                appareils = appareils.Replace(trames, string.Join(" ", Enumerable.Repeat(trames, 30)));
            }
            using (Pont pont = new Pont(appareils))
            {
                pont.Attendre("<C;5;");
                // Each entry holds the command suffix, the frame tag and the first two frames
                // expected for that stream.
                foreach (string[] flux in new[] { new[] { "", "PR1", "<PR1;0102030405060708;D0F3>", "<PR1;1112131415161718;3DE4>" },
                                                  new[] { "2", "PR2", "<PR2;A1A2A3A4;9D35>", "<PR2;B1B2B3B4;DF71>" } })
                {
                    pont.Envoyer("BP_startRaw" + flux[0]);
                    pont.Attendre(flux[2]);
                    pont.Attendre(flux[3]);
                    pont.Envoyer("BP_stopRaw" + flux[0]);
                    pont.Attendre("cmd recue : stop BioPod raw" + flux[0]);
                    // After the stop is logged, frames already under way get 300 ms. The count
                    // must then stay the same for 700 ms more and stay under 60, fewer than the 90
                    // or 60 frames of the full streams, so each stream was cut short.
                    Thread.Sleep(300);
                    int recues = pont.Compter("<" + flux[1] + ";");
                    Thread.Sleep(700);
                    Assert.Equal(recues, pont.Compter("<" + flux[1] + ";"));
                    Assert.True(recues < 60);
                }
            }
        }

        [Fact]
        public void JsonBioPod()
        {
            using (Pont pont = new Pont(Pont.Appareils("BIOFEED")))
            {
                pont.Attendre("<C;5;");
                pont.Envoyer("BP_getJson");
                pont.Attendre(commande + "130000");
                pont.Attendre("<PJSON;{\"fw\":\"1.3.2\",\"voies\":2,\"freq\":500,\"gain\":12};8641>");
            }
        }

        [Fact]
        public void CommandesEcritureBioPod()
        {
            using (Pont pont = new Pont(Pont.Appareils("BIOFEED")))
            {
                pont.Attendre("<C;5;");
                pont.Envoyer("BP_cmdWriteInt 5 1");
                pont.Attendre(commande + "05040001000000");
                pont.Envoyer("BP_cmdWriteByte 7 2");
                pont.Attendre(commande + "07010002");
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Kill(bool entreeFermee)
        {
            using (Pont pont = new Pont(Pont.Appareils("PHYSIO")))
            {
                pont.Attendre("<C;4;");
                // l'hôte qui ferme l'entrée standard arrête le pont comme "kill"
                if (entreeFermee) pont.Fermer(); else pont.Envoyer("kill");
                // Both ways of stopping must write byte 01 to this characteristic before the
                // process ends with code 0.
                pont.Attendre("ble write 00428317-9ae7-49d7-adf5-8e295880ace8 01");
                Assert.Equal(0, pont.Sortie());
            }
        }

        [Fact]
        public void CommandeInconnue()
        {
            using (Pont pont = new Pont(Pont.Appareils("EMY")))
            {
                // A name close to BB_debutCalib and BB_finCalib is still unknown; it is only
                // logged, and the program keeps reading commands until kill.
                pont.Envoyer("BB_calib");
                pont.Attendre("cmd recue inconnue : BB_calib");
                pont.Envoyer("kill");
                Assert.Equal(0, pont.Sortie());
            }
        }

        [Fact]
        public void LectureCalibrationsBlueBack()
        {
            // Set in the test process itself. The stub reads BLE_DEVICES once, in the static
            // constructor of its device list, so this only takes effect if nothing in this process
            // used the stub before.
            Environment.SetEnvironmentVariable("BLE_DEVICES", Pont.Fichier(Pont.Appareils("PHYSIO")));
            StringWriter sortie = new StringWriter();
            // Console.Out is replaced for the whole process; Synchronized lets ComBT and the
            // calibration read write from other threads while the test polls the text.
            Console.SetOut(TextWriter.Synchronized(sortie));
            // sans le contexte de synchronisation de xunit, comme dans le programme
            Task.Run(ComBT.Start);
            Assert.True(SpinWait.SpinUntil(() => sortie.ToString().Contains("<C;4;"), Pont.Delai));
            // The calibration read starts only once the connection frame of device 4 has appeared.
            Task.Run(Utils.ReadBluebackCalibration);
            // The result of this wait is not asserted; if the calibration line never came, the
            // next assertion fails on the captured output.
            SpinWait.SpinUntil(() => sortie.ToString().Contains("calibrations ("), Pont.Delai);
            Assert.Contains(" : calibrations (3) : 100,200,-50,1000,0,65536,>", sortie.ToString());
        }
    }
}
