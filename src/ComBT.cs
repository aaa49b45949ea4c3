/*
 * Finds Bluetooth LE devices, connects to at most one device per wanted family, subscribes to
 * their GATT notifications, and passes the decoded readings on as semicolon-separated messages
 * through Utils.SendBiostim. Start first checks the radio, then runs an advertisement watcher
 * whose callback fills two address queues. A polling loop drains those queues one address at a
 * time through TryDevice, which matches the lowercased device name to a family and calls
 * ConnectEtAbonnementDevice or ConnectBlueback. The static bitmask aConnecter is shared by all of
 * these: each successful connection clears its family bit, and scanning ends at zero. Objects
 * whose notifications are live are held in gcProtect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.Background;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Foundation;
using Windows.Storage.Streams;



namespace SondeBT
{
    public static class ComBT
    {
        /// <summary>
        /// Full family mask. The scan loop compares aConnecter with it to tell whether any device
        /// has connected yet.
        /// </summary>
        public static Utils.DeviceFamily tousLesObjets = Utils.DeviceFamily.All;
        /// <summary>
        /// Bitmask of the families still wanted, starting from the value tousLesObjets holds when
        /// the class initializes. TryDevice only tries a family while its bit is set and clears the
        /// bit with XOR after a successful connection, so the scan loop in Start ends once this
        /// reaches zero.
        /// </summary>
        public static Utils.DeviceFamily aConnecter = tousLesObjets;
        /// <summary>
        /// Addresses in this list are routed by the watcher callback to prioInQueue instead of
        /// list_dev_addr, so Start tries them before ordinary devices.
        /// </summary>
        public static List<ulong> lastConnected = new List<ulong>();
        /// <summary>
        /// Tick count of the last probe notification. Zero means no reading has arrived yet, which
        /// makes the Emy or Perifit handler log its first reading whatever the gap.
        /// </summary>
        public static long last_reception_sonde = 0;

        #region variables
        /// <summary>
        /// Variables Bluetooth
        /// </summary>
        static Guid service_batt = Guid.Parse("0000180f-0000-1000-8000-00805f9b34fb");
        static Guid charac_batt = Guid.Parse("00002a19-0000-1000-8000-00805f9b34fb");
        static Guid charac_batt_health = Guid.Parse("00002beb-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Battery levels cached by ReadAndNotifyBat and the battery notification handlers, -1
        /// until first read. Perifit frames send batPerifit, balance frames send batBalance, and
        /// the Blueback connect message sends batBlueBack.
        /// </summary>
        public static int batPerifit = -1, batBalance = -1, batBlueBack = -1;


        static Guid charac_batt_voltage = Guid.Parse("00002ae1-0000-1000-8000-00805f9b34fb");
        static Guid charac_batt_current = Guid.Parse("00002ae0-0000-1000-8000-00805f9b34fb");

        static Guid service_info = Guid.Parse("0000180A-0000-1000-8000-00805f9b34fb");
        static Guid charac_info_modele = Guid.Parse("00002a24-0000-1000-8000-00805f9b34fb");
        static Guid charac_info_firmware = Guid.Parse("00002a28-0000-1000-8000-00805f9b34fb");
        static Guid charac_info_hardware = Guid.Parse("00002a27-0000-1000-8000-00805f9b34fb");
        static Guid charac_info_serial = Guid.Parse("00002a25-0000-1000-8000-00805f9b34fb");
        static Guid charac_info_systid = Guid.Parse("00002a23-0000-1000-8000-00805f9b34fb");
        
        static Guid service_emy = Guid.Parse("85538af7-9604-4f46-a933-c9e7a9e05748");
        static Guid charac_emy = Guid.Parse("23bcdd50-00ac-446d-92b9-07ab6e436ad8");

        static Guid service_perifit = Guid.Parse("0000aa40-0000-1000-8000-00805f9b34fb");
        static Guid charac_perifit = Guid.Parse("0000aa41-0000-1000-8000-00805f9b34fb");

        static Guid service_nordic = Guid.Parse("EF680400-9B35-4933-9B10-52FFA9740042");
        static Guid charac_nordic_rotation_matrix = Guid.Parse("EF680408-9B35-4933-9B10-52FFA9740042");

        static Guid service_biopod = Guid.Parse("000098AB-0000-1000-8000-00805F9B34FB");
        static Guid charac_biopod_raw = Guid.Parse("00003A87-0000-1000-8000-00805F9B34FB");
        /// <summary>
        /// Assigned in InitBiopod but not subscribed there; RegisterBiopodRaw and
        /// UnregisterBiopodRaw use it, so they need a BioPod connected first.
        /// </summary>
        public static GattCharacteristic biopod_raw = null;
        static Guid charac_biopod_raw2 = Guid.Parse("00003A88-0000-1000-8000-00805F9B34FB");
        /// <summary>
        /// Second raw channel, assigned in InitBiopod and used only by RegisterBiopodRaw2 and
        /// UnregisterBiopodRaw2.
        /// </summary>
        public static GattCharacteristic biopod_raw2 = null;
        static Guid charac_biopod_rms = Guid.Parse("00003A89-0000-1000-8000-00805F9B34FB");
        static Guid charac_biopod_rms2 = Guid.Parse("00003A90-0000-1000-8000-00805F9B34FB");
        static Guid charac_biopod_leadoff = Guid.Parse("00003A91-0000-1000-8000-00805F9B34FB");
        static Guid service_biopod_config = Guid.Parse("000098AC-0000-1000-8000-00805F9B34FB");
        static Guid charac_biopod_command = Guid.Parse("00003A93-0000-1000-8000-00805F9B34FB");
        /// <summary>
        /// Assigned and subscribed in InitBiopod before that method first calls
        /// Utils.WriteBiopodCommandByte. Replies arrive in NotifRecueBiopodCommand.
        /// </summary>
        public static GattCharacteristic biopod_command = null;
        /// <summary>
        /// Set by ReadAndNotifyBat for a BioPod just before SendBatBiopod first reads it. Every
        /// later battery notification reads it again.
        /// </summary>
        public static GattCharacteristic biopodBatHealth = null;

        /// <summary>
        /// Filled by InitBiopod from the device information characteristics. They go out in the
        /// BioPod connect message built by AbonnementCharac, and a serial of zero ends the process.
        /// </summary>
        public static UInt32 serialBiopod = 0, modelBiopod = 0, fwBiopod = 0, hwBiopod = 0, idBiopod = 0;

        /// <summary>
        /// Blueback
        /// </summary>
        static Guid service_blueback_parametres = Guid.Parse("89e6b9fd-f08f-4b6c-93e6-49a24ba04200");
        static Guid charac_blueback_FW = Guid.Parse("36410ec0-a40f-49af-aa74-27b875ba8751");
        public static GattCharacteristic blueback_FW = null;
        static Guid charac_serial = Guid.Parse("5bb7a23a-d9b6-4ed1-8a41-0c7b5152d1bc");
        public static GattCharacteristic blueback_serial = null;
        static Guid charac_secteur = Guid.Parse("d35386e6-0b1e-453b-963e-9e1f2b527fe7");
        public static GattCharacteristic blueback_secteur = null;
        static Guid charac_blueback_force_sleep = Guid.Parse("00428317-9ae7-49d7-adf5-8e295880ace8");
        public static GattCharacteristic blueback_force_sleep = null;
        static Guid charac_blueback_recherche_usb = Guid.Parse("6651518d-939b-4936-97ec-e575e0658e45");
        public static GattCharacteristic blueback_recherche_usb = null;

        static Guid service_blueback_contractions = Guid.Parse("d72dcc05-7e84-464d-91a6-b8cc7fe47b2a");
        static Guid charac_blueback_contractions = Guid.Parse("5d63afc1-16d0-4c47-bdb8-39de23daf30a");
        static Guid charac_blueback_acquisition = Guid.Parse("5b4153a2-3f1c-4dc4-872e-e43265446878");
        public static GattCharacteristic blueback_acquisition = null;

        static Guid service_blueback_calibration = Guid.Parse("a4459812-7361-4607-95e1-e58b2fc953d9");
        static Guid charac_blueback_calibration = Guid.Parse("0860ac22-b172-468e-9755-03a53f3c7e40");
        public static GattCharacteristic blueback_calibration = null;
        static Guid charac_blueback_erreur_calibration = Guid.Parse("60583850-163a-4c00-a0dc-2dfdd223a716");
        public static GattCharacteristic blueback_erreur_calibration = null;
        static Guid charac_blueback_new_calibration = Guid.Parse("fe5eb478-cc3b-4ef0-b33c-b674b32e0c41");
        public static GattCharacteristic blueback_new_calibration = null;
        static Guid charac_blueback_patient_calibre = Guid.Parse("14ea1380-37d7-4a89-a2b7-8aafe4f2d313");
        public static GattCharacteristic blueback_patient_calibre = null;
        /// <summary>
        /// Prefix one hex digit short of a full UUID. ConnectBlueback appends 1 to 6 to it;
        /// appending "1" gives 44ab85fa-8c0f-4d9b-8c70-3c619d237701.
        /// </summary>
        public static string blueback_base_charac_calib = "44ab85fa-8c0f-4d9b-8c70-3c619d23770";
        /// <summary>
        /// Holds the six calibration characteristics from ConnectBlueback, in suffix order 1 to 6.
        /// </summary>
        public static List<GattCharacteristic> blueback_calibrations = new List<GattCharacteristic>();
        /// <summary>
        /// FIFO of advertised addresses that the Start loop has yet to try. It is also the lock
        /// object that guards both this list and prioInQueue, shared between the watcher thread and
        /// the loop.
        /// </summary>
        static List<ulong> list_dev_addr = new List<ulong>();
        /// <summary>
        /// FIFO of priority addresses, drained before list_dev_addr. An address is added only if it
        /// is not already waiting.
        /// </summary>
        static List<ulong> prioInQueue = new List<ulong>();
        /// <summary>
        /// Static references to every device, service and characteristic with a live subscription,
        /// so they stay reachable while notifications arrive. TryDevice also checks membership here
        /// to decide whether a device may be disposed.
        /// </summary>
        static List<object> gcProtect = new List<object>();
        #endregion

        #region Connections
        /// <summary>
        /// Connections
        /// </summary>
        /// 
        public static async void Start()
        {
            try
            {
                // CheckIfBluetooth ends the process when the radio is off or missing on Windows
                // 11. On other systems a missing radio is only logged and scanning still starts.
                await CheckIfBluetooth();
                // Start time for the one-minute scan limit in the loop condition.
                long start_ticks = DateTime.Now.Ticks;
                BluetoothLEAdvertisementWatcher bluetooth_le_advertisement_watcher = new BluetoothLEAdvertisementWatcher();
                // Active mode has the watcher request scan responses in addition to passive
                // advertisements.
                bluetooth_le_advertisement_watcher.ScanningMode = BluetoothLEScanningMode.Active;
                // Runs on watcher threads for every advertisement, so both queues are changed
                // under the same lock the loop uses. An address is queued again only after the
                // loop has taken it out. A priority address already waiting is ignored and never
                // falls through to list_dev_addr.
                bluetooth_le_advertisement_watcher.Received += (w, bt) =>
                {
                    lock (list_dev_addr)
                    {
                        if (lastConnected.Contains(bt.BluetoothAddress))
                        {
                            if (prioInQueue.Contains(bt.BluetoothAddress) == false)
                            {
                                prioInQueue.Add(bt.BluetoothAddress);
                                return;
                            }
                        }
                        else if (list_dev_addr.Contains(bt.BluetoothAddress) == false)
                        {
                            list_dev_addr.Add(bt.BluetoothAddress);
                        }
                    }
                };
                bluetooth_le_advertisement_watcher.Start();
                // Scanning runs while some family is still wanted, and stops after a minute unless
                // nothing at all has connected yet, in which case it keeps going with no time limit.
                while ((aConnecter != 0) && ((DateTime.Now.Ticks < start_ticks + TimeSpan.TicksPerMinute) || (aConnecter == tousLesObjets)))
                {
                    // Zero means nothing was queued on this pass; a real device address is assumed
                    // never to be zero.
                    ulong bt_adr = 0; // device connectable qu'on va essayer de gerer (ou pas ;-p)
                    lock (list_dev_addr)
                    {
                        // Priority addresses are taken before ordinary ones, oldest first in each
                        // queue.
                        if (prioInQueue.Count > 0)
                        {
                            bt_adr = prioInQueue[0];
                            prioInQueue.RemoveAt(0);
                            Utils.WriteLine("tentative de connection prioritaire : " + bt_adr.ToString());
                        }
                        else if (list_dev_addr.Count > 0)
                        {
                            bt_adr = list_dev_addr[0]; // device connectable qu'on va essayer de gerer (ou pas ;-p)
                            list_dev_addr.RemoveAt(0);    // l'enlever de la liste
                        }
                    }
                    if (bt_adr != 0)
                    {
                        // Awaited, so only one device is queried or connected at a time. Other
                        // advertisements keep queuing meanwhile.
                        await TryDevice(bt_adr);
                    }
                    else
                    {
                        // With both queues empty, the loop blocks for 100 ms and then checks the
                        // condition and queues again.
                        Thread.Sleep(100); // on dort inch si pas de device à annalyser
                    }
                }
                // Reached when every family has connected, or after the minute has passed with at
                // least one connection.
                bluetooth_le_advertisement_watcher.Stop();
                Utils.WriteLine("Stop scan");
                bluetooth_le_advertisement_watcher = null;
            }
            catch (Exception ex)
            {
                // Any exception while setting up or running the watcher ends the process with
                // cause 0.
                NoBluetooth(0, "plateforme non compatible", ex);
            }
        }

        #endregion

        #region BlueTooth





        public static async Task CheckIfBluetooth()
        {
            try
            {
                // Decides below whether a missing radio is fatal.
                bool iswin11 = Utils.IsWindows11();
                // Takes the first radio of Bluetooth kind; null when the system reports none.
                Windows.Devices.Radios.Radio bluetooth_radio = (await Windows.Devices.Radios.Radio.GetRadiosAsync()).FirstOrDefault(radio => radio.Kind == RadioKind.Bluetooth);
                if (bluetooth_radio == null)
                {
                    Utils.WriteLine("Impossible de détecter le BT. Si PC Win 11, activer le driver" + Environment.OSVersion.Version.Major);
                    // Only Windows 11 ends here; elsewhere execution returns to Start and the scan
                    // is still tried.
                    if (iswin11)
                    {
                        NoBluetooth(1, "pas de BT sur ce PC");
                    }
                }
                else
                {
                    // NoBluetooth ends the process, so the hardware line below is logged only when
                    // the radio is on.
                    if (bluetooth_radio.State != RadioState.On)
                    {
                        NoBluetooth(2, "composant BT non active");
                    }
                    Utils.WriteLine("HW OK : " + bluetooth_radio.Name);
                }
            }
            catch (Exception ex)
            {
                NoBluetooth(3, "plateforme non compatible", ex);
            }
        }

        /// <summary>
        /// Sends "Z;&lt;cause&gt;;" (for example "Z;2;" when the radio is off), logs the
        /// explanation and any exception, waits two seconds, then ends the process with exit code
        /// 0. Causes used here: 0 Start failure, 1 no radio on Windows 11, 2 radio off, 3 exception
        /// while checking.
        /// </summary>
        public static void NoBluetooth(int cause, string explication, Exception e = null)
        {
            Utils.SendBiostim(String.Format("Z;{0};", cause));
            Utils.WriteLine(explication);
            if (e != null)
            {
                Utils.WriteLine(e.ToString());
            }
            Thread.Sleep(2000);
            Environment.Exit(0);
        }

        private static async Task TryDevice(ulong bt_adr)
        {
            // Declared outside the try so the finally block can release it whatever happens.
            BluetoothLEDevice device = null;
            try
            {
                // Can yield null, in which case nothing is tried and nothing needs releasing.
                device = await BluetoothLEDevice.FromBluetoothAddressAsync(bt_adr);
                if (device != null)
                {
                    Utils.WriteLine(String.Format("Device trouve : {0} ({1} en attente)", device.Name, list_dev_addr.Count()));
                    // Matching uses prefixes of the lowercased name, checked in this order, and
                    // each test also needs its family bit set. With aConnecter = All, "Perifit-01"
                    // becomes "perifit-01" and takes the Sonde branch. Once the Sonde bit is
                    // cleared, the same name fails every test and the device is released.
                    string dev_name = device.Name.ToLower();
                    if (((aConnecter & Utils.DeviceFamily.Sonde) != 0) && (dev_name.StartsWith("emy")))
                    {
                        if (await ConnectEtAbonnementDevice(bt_adr, device, service_emy, charac_emy, Utils.DeviceType.Emy, NotifRecueEmy))
                        {
                            // The bit was tested as set just above, so XOR clears it. After this,
                            // Emy and Perifit-like names are both skipped, because they share the
                            // Sonde family.
                            aConnecter = aConnecter ^ Utils.DeviceFamily.Sonde;
                        }
                    }
                    else
                    {
                        // Perifit-like names and Emy are alternatives for the single Sonde slot;
                        // whichever connects first takes it.
                        if (((aConnecter & Utils.DeviceFamily.Sonde) != 0) && ((dev_name.StartsWith("urgo") || dev_name.StartsWith("urg0")) || dev_name.StartsWith("perifit") || dev_name.StartsWith("hhtrain")))
                        {
                            if (await ConnectEtAbonnementDevice(bt_adr, device, service_perifit, charac_perifit, Utils.DeviceType.Perifit, NotifRecuePerifit))
                            {
                                aConnecter = aConnecter ^ Utils.DeviceFamily.Sonde;
                            }
                        }
                        else
                        {
                            if (((aConnecter & Utils.DeviceFamily.Balance) != 0) && (dev_name.StartsWith("mazet") || dev_name.StartsWith("biomoov")))
                            {
                                // A balance device is read through the Nordic rotation-matrix
                                // characteristic and decoded by NotifRecueNordic.
                                if (await ConnectEtAbonnementDevice(bt_adr, device, service_nordic, charac_nordic_rotation_matrix, Utils.DeviceType.Mazet, NotifRecueNordic))
                                {
                                    aConnecter = aConnecter ^ Utils.DeviceFamily.Balance;
                                }
                            }
                            else
                            {
                                if (((aConnecter & Utils.DeviceFamily.BlueBack) != 0) && (dev_name.StartsWith("physio")))
                                {
                                    if (await ConnectBlueback(bt_adr, device))
                                    {
                                        aConnecter = aConnecter ^ Utils.DeviceFamily.BlueBack;
                                    }
                                }
                                else
                                {
                                    if (((aConnecter & Utils.DeviceFamily.BioPod) != 0) && (dev_name.StartsWith("biofeed")))
                                    {
                                        // For a BioPod the main subscription is the RMS
                                        // characteristic; the other channels are set up inside
                                        // InitBiopod.
                                        if (await ConnectEtAbonnementDevice(bt_adr, device, service_biopod, charac_biopod_rms, Utils.DeviceType.BioPod, NotifRecueBiopodRms))
                                        {
                                            aConnecter = aConnecter ^ Utils.DeviceFamily.BioPod;
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Covers failures such as Single throwing when a service or characteristic is
                // missing. The family bit stays set, so later advertisements can still fill that
                // slot.
                Utils.WriteLine("Erreur dans TryDevice : " + e);
            }
            finally
            {
                // A device that was not kept (no family matched, or its connection failed) is
                // released, without the Blueback disconnect handler.
                if ((device != null) && !gcProtect.Contains(device))
                {
                    device.ConnectionStatusChanged -= ModifConnexionBlueback;
                    device.Dispose();
                }
            }
        }

        /// <summary>
        /// Registered only by ConnectBlueback. Any status change that leaves the device not
        /// connected ends the whole process.
        /// </summary>
        private static void ModifConnexionBlueback(BluetoothLEDevice device, object args)
        {
            // appelée à chaque changement de connexion.

            if (device.ConnectionStatus != BluetoothConnectionStatus.Connected)
            {
                Environment.Exit(0);
            }
        }
        /// <summary>
        /// Same rule as ModifConnexionBlueback: a change to any status other than Connected ends
        /// the process.
        /// </summary>
        private static void ModifConnexionInnerUp(BluetoothLEDevice device, object args)
        {
            // appelée à chaque changement de connexion.

            if (device.ConnectionStatus != BluetoothConnectionStatus.Connected)
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Service and characteristic lookups use Uncached mode, so values come from the device and
        /// not the system cache. Single throws when the UUID is missing or repeated, and the
        /// exception reaches TryDevice. The result is AbonnementCharac's answer, true only if the
        /// main characteristic could be subscribed.
        /// </summary>
        private static async Task<bool> ConnectEtAbonnementDevice(ulong bt_adr, BluetoothLEDevice device, Guid service_uid, Guid charac_uid, Utils.DeviceType type, TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> notif)
        {
            GattDeviceServicesResult services = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
            GattCharacteristicsResult characs = await services.Services.Single(s => s.Uuid == service_uid).GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
            GattCharacteristic charac = characs.Characteristics.Single(c => c.Uuid == charac_uid);

            // Must come before AbonnementCharac, whose BioPod connect message carries the info
            // values InitBiopod reads.
            if (type == Utils.DeviceType.BioPod)
            {
                await InitBiopod(device, services, characs);
            }
            // Emy skips the battery service; its frames carry their own status byte, sent in each
            // S message.
            if ((type != Utils.DeviceType.NA) && (type != Utils.DeviceType.Emy))
            {
                await ReadAndNotifyBat(services, type);
            }
            return await AbonnementCharac(bt_adr, device, charac, type, notif);
        }

        /// <summary>
        /// Returns false without touching the characteristic when it lacks the Notify property. The
        /// caller then leaves the family bit set, and TryDevice disposes the device. Otherwise the
        /// descriptor is written before the handler is attached. A connect message is then sent,
        /// "C;&lt;type number&gt;;&lt;address&gt;;", because {0:D} prints the enum as its integer.
        /// </summary>
        private static async Task<bool> AbonnementCharac(ulong bt_adr, BluetoothLEDevice device, GattCharacteristic charac, Utils.DeviceType type, TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> notif)
        {
            if (charac.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
            {
                await charac.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                charac.ValueChanged += notif;
                Utils.WriteLine(String.Format("Abonnement aux notif OK ({0})", charac.Uuid));
                if (type == Utils.DeviceType.BioPod)
                {
                    // The BioPod variant appends serial, model, firmware, hardware and system id
                    // to the connect message.
                    Utils.SendBiostim(String.Format("C;{0:D};{1};{2};{3};{4};{5};{6};", type, bt_adr, serialBiopod, modelBiopod, fwBiopod, hwBiopod, idBiopod));
                }
                else
                {
                    // NA marks the auxiliary BioPod characteristics from InitBiopod; they are
                    // subscribed silently and passed a null device.
                    if (type != Utils.DeviceType.NA)
                    {
                        Utils.SendBiostim(String.Format("C;{0:D};{1};", type, bt_adr));
                    }
                }
                if (device != null)
                {
                    gcProtect.Add(device);
                }
                // Service and characteristic are kept even when device is null, so auxiliary
                // subscriptions stay referenced too.
                gcProtect.Add(charac.Service);
                gcProtect.Add(charac);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The connection-status handler is added before discovery, so a disconnect at any point
        /// afterwards ends the process; TryDevice removes it again if the connection fails.
        /// </summary>
        private static async Task<bool> ConnectBlueback(ulong bt_adr, BluetoothLEDevice device)
        {
            device.ConnectionStatusChanged += ModifConnexionBlueback;
            // Unlike ConnectEtAbonnementDevice, this uses the default cache mode for discovery.
            GattDeviceServicesResult services = await device.GetGattServicesAsync();

            //s1
            GattDeviceService service1 = services.Services.Single(s => s.Uuid == service_blueback_contractions);
            // Contractions service: the measurement characteristic is subscribed below, while
            // acquisition is only stored for use through the static field.
            var characs1 = await service1.GetCharacteristicsAsync();
            var contractions = characs1.Characteristics.Single(c => c.Uuid == charac_blueback_contractions);
            blueback_acquisition = characs1.Characteristics.Single(c => c.Uuid == charac_blueback_acquisition);

            //s2
            GattDeviceService service2 = services.Services.Single(s => s.Uuid == service_blueback_parametres);
            // Parameters service: firmware and sector are read once here for the connect message;
            // the other three are only stored.
            var characs2 = await service2.GetCharacteristicsAsync();
            blueback_FW = characs2.Characteristics.Single(c => c.Uuid == charac_blueback_FW);
            blueback_serial = characs2.Characteristics.Single(c => c.Uuid == charac_serial);
            blueback_secteur = characs2.Characteristics.Single(c => c.Uuid == charac_secteur);
            blueback_force_sleep = characs2.Characteristics.Single(c => c.Uuid == charac_blueback_force_sleep);
            blueback_recherche_usb = characs2.Characteristics.Single(c => c.Uuid == charac_blueback_recherche_usb);
            string fw = await Utils.ReadStringCharac(blueback_FW);
            int secteur = await Utils.ReadByteCharac(blueback_secteur);

            //s3
            GattDeviceService service3 = services.Services.Single(s => s.Uuid == service_blueback_calibration);
            var characs3 = await service3.GetCharacteristicsAsync();
            blueback_calibration = characs3.Characteristics.Single(c => c.Uuid == charac_blueback_calibration);
            blueback_erreur_calibration = characs3.Characteristics.Single(c => c.Uuid == charac_blueback_erreur_calibration);
            blueback_new_calibration = characs3.Characteristics.Single(c => c.Uuid == charac_blueback_new_calibration);
            blueback_patient_calibre = characs3.Characteristics.Single(c => c.Uuid == charac_blueback_patient_calibre);
            // Runs for i = 1 through 6, building the six calibration UUIDs from
            // blueback_base_charac_calib.
            for (int i = 1; i < 7; i++)
            {
                Guid charac = Guid.Parse(blueback_base_charac_calib + i.ToString());
                blueback_calibrations.Add(characs3.Characteristics.Single(c => c.Uuid == charac));
            }

            // Sets batBlueBack before the connect message below uses it. ReadAndNotifyBat attaches
            // no Blueback battery handler, so this value stays as first read.
            await ReadAndNotifyBat(services, Utils.DeviceType.BlueBack);

            // Four notifications are enabled, each with its descriptor written before the handler
            // is attached: sector, contraction measurement, new calibration and calibration error.
            await blueback_secteur.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            blueback_secteur.ValueChanged += BluebackSecteur;

            await contractions.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            contractions.ValueChanged += BluebackMesureContraction;

            await blueback_new_calibration.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            blueback_new_calibration.ValueChanged += BluebackNewCalibration;
            await blueback_erreur_calibration.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            blueback_erreur_calibration.ValueChanged += BluebackErreurCalibration;
            Utils.WriteLine("Abonnement aux notif Blueback OK");

            // Connect message "C;<type>;<address>;<battery>;<sector byte>;<firmware>;".
            Utils.SendBiostim(String.Format("C;{0:D};{1};{2};{3};{4};", Utils.DeviceType.BlueBack, bt_adr, batBlueBack, secteur, fw));

            // The other characteristics stay reachable through static fields, so only the device,
            // the calibration service and contractions are added here. Every failure path throws,
            // so reaching this point means success.
            gcProtect.Add(device);
            gcProtect.Add(service3);
            gcProtect.Add(contractions);
            return true;
        }

        /// <summary>
        /// Reads byte 0 of the standard battery level characteristic and stores it according to
        /// type. For a BioPod it sends the level with battery health at once. Notifications are
        /// then enabled if the characteristic supports them; Perifit, Mazet and BioPod get a
        /// handler, while Blueback gets the descriptor write only.
        /// </summary>
        private static async Task ReadAndNotifyBat(GattDeviceServicesResult services, Utils.DeviceType type)
        {
            GattDeviceService service = services.Services.Single(s => s.Uuid == service_batt);
            var characs = await service.GetCharacteristicsAsync();
            var charac = characs.Characteristics.Single(c => c.Uuid == charac_batt);
            byte bat_level = (await charac.ReadValueAsync()).Value.GetByte(0);
            if (type == Utils.DeviceType.Perifit)
            {
                batPerifit = bat_level;
            }
            else if (type == Utils.DeviceType.Mazet)
            {
                batBalance = bat_level;
            }
            else if (type == Utils.DeviceType.BlueBack)
            {
                batBlueBack = bat_level;
            }
            else if (type == Utils.DeviceType.BioPod)
            {
                // Must be assigned before SendBatBiopod, which reads it.
                biopodBatHealth = characs.Characteristics.Single(c => c.Uuid == charac_batt_health);
                SendBatBiopod(bat_level);
            }
            Utils.WriteLine(String.Format("batt au dem = {0}",bat_level));
            if (charac.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
            {
                await charac.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                if (type == Utils.DeviceType.Perifit)
                {
                    charac.ValueChanged += NotifBatPerifit;
                }
                else if (type == Utils.DeviceType.Mazet)
                {
                    charac.ValueChanged += NotifBatBalance;
                }
                else if (type == Utils.DeviceType.BioPod)
                {
                    charac.ValueChanged += NotifBatBioPod;
                }
                Utils.WriteLine("Abonnement aux notif bat");
                gcProtect.Add(service);
                gcProtect.Add(charac);
            }
        }

        /// <summary>
        /// Each battery notification triggers a fresh health read before the P0 message goes out.
        /// </summary>
        static private void NotifBatBioPod(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            SendBatBiopod(args.CharacteristicValue.GetByte(0));
        }

        /// <summary>
        /// Sends "P0;&lt;level&gt;;&lt;health&gt;;", with health read as a little-endian unsigned
        /// value by ReadUintCharac. As async void, the caller continues before the message is sent.
        /// </summary>
        static private async void SendBatBiopod(UInt32 batt_level)
        {
            var notif_health = await ReadUintCharac(biopodBatHealth);
            Utils.SendBiostim($"P0;{batt_level};{notif_health};");
        }

        static private void NotifBatPerifit(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            batPerifit = args.CharacteristicValue.GetByte(0);
        }

        static private void NotifBatBalance(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            batBalance = args.CharacteristicValue.GetByte(0);
        }

        /// <summary>
        /// Offsets in the Emy frame: levelCal is little-endian 16-bit at bytes 2–3, temperature
        /// uses bytes 10–11, status is byte 12, and level is little-endian 32-bit at bytes 13–16.
        /// Bytes 2 = 0x10 and 3 = 0x01 give levelCal 16 + 256 = 272. Bytes 10 = 5 and 11 = 1 give
        /// temp 0.5 + 25.4 = 25.9. Only status and levelCal are sent; level (integer-divided by
        /// 1000) and temp are logged only.
        /// </summary>
        static private void NotifRecueEmy(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            IBuffer data = args.CharacteristicValue;
            byte emy_status = data.GetByte(12);
            int level = (data.GetByte(13) + data.GetByte(14) * 256 + data.GetByte(15) * 256 * 256 + data.GetByte(16) * 256 * 256 * 256);
            int levelCal = (data.GetByte(2) + data.GetByte(3) * 256);


            Utils.SendBiostim(String.Format("S;{0};{1};0;", emy_status, levelCal));
            long now = DateTime.Now.Ticks;
            double temp = data.GetByte(10) * 0.1 + data.GetByte(11) * 25.4;
            // The first reading, or every reading in debug mode, is logged in full; otherwise only
            // long gaps are logged.
            if ((last_reception_sonde == 0) || Utils.debug)
            {
                Utils.WriteLine(String.Format("Reception Emy. temp : {0:0.0} bat : {1} level : {2:0} levelCal : {3}", temp, emy_status, level / 1000, levelCal));
            }
            else
            {
                // 3500000 ticks is 350 ms; a longer gap between two readings gets logged in ms.
                if (now - last_reception_sonde > (3500000))
                {
                    Utils.WriteLine(String.Format("Delai long {0}ms. temp : {1:0.0} bat : {2} level : {3:0} levelCal : {4}", (now - last_reception_sonde) / TimeSpan.TicksPerMillisecond, temp, emy_status, level / 1000, levelCal));
                }
            }
            last_reception_sonde = now;
        }

        /// <summary>
        /// Recuperation du resultat de la mesure periphique 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        static private void NotifRecuePerifit(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            IBuffer data = args.CharacteristicValue;
            int level1 = (data.GetByte(0) * 256 + data.GetByte(1));
            int level2 = (data.GetByte(2) * 256 + data.GetByte(3));
            Utils.SendBiostim(String.Format("S;{0};{1};{2};", batPerifit, level1, level2));
            long now = DateTime.Now.Ticks;
            if ((last_reception_sonde == 0) || Utils.debug)
            {
                Utils.WriteLine(String.Format("Reception Perifit. level_1 : {0} level_2 : {1}", level1, level2));
            }
            else
            {
                if (now - last_reception_sonde > (3500000))
                {
                    Utils.WriteLine(String.Format("Delai long {0}ms. level_1 : {1} level_2 : {2}", ((now - last_reception_sonde) / TimeSpan.TicksPerMillisecond), level1, level2));
                }
            }
            last_reception_sonde = now;
        }

        /// <summary>
        /// Decodes nine signed little-endian 16-bit values from bytes 0–17; a pair 0xFF, 0xFF gives
        /// -1. Each value ends in ';', so the message reads "B;&lt;battery&gt;;v1;…;v9;".
        /// </summary>
        static private void NotifRecueNordic(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            IBuffer data = args.CharacteristicValue;
            string valeurs = "";
            for (UInt32 i = 0; i < 9; i++)
            {
                Int16 v = (Int16)(data.GetByte((2 * i) + 1) << 8 | data.GetByte(2 * i));
                valeurs += v.ToString() + ";";
            }
            Utils.SendBiostim(String.Format("B;{0};{1}", batBalance, valeurs));
        }


        /// <summary>
        /// Order matters here: the command characteristic is subscribed before the first command is
        /// written, so its reply reaches NotifRecueBiopodCommand. The raw characteristics are only
        /// stored, RMS2 and lead-off are subscribed without a connect message, and last the device
        /// information values are read. A serial of zero logs an error, waits 500 ms and ends the
        /// process.
        /// </summary>
        private static async Task InitBiopod(BluetoothLEDevice device, GattDeviceServicesResult services, GattCharacteristicsResult characs)
        {
            var service_characs = await services.Services.Single(s => s.Uuid == service_biopod_config).GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
            biopod_command = service_characs.Characteristics.Single(c => c.Uuid == charac_biopod_command);
            await AbonnementCharac(0, null, biopod_command, Utils.DeviceType.NA, NotifRecueBiopodCommand);
            await Utils.WriteBiopodCommandByte(21, 0);
            biopod_raw = characs.Characteristics.Single(c => c.Uuid == charac_biopod_raw);
            biopod_raw2 = characs.Characteristics.Single(c => c.Uuid == charac_biopod_raw2);
            GattCharacteristic rms2_charac = characs.Characteristics.Single(c => c.Uuid == charac_biopod_rms2);
            await AbonnementCharac(0, null, rms2_charac, Utils.DeviceType.NA, NotifRecueBiopodRms2);
            GattCharacteristic leadoff_charac = characs.Characteristics.Single(c => c.Uuid == charac_biopod_leadoff);
            await AbonnementCharac(0, null, leadoff_charac, Utils.DeviceType.NA, NotifRecueBiopodLeadOff);
            var service_info_charac = await services.Services.Single(s => s.Uuid == service_info).GetCharacteristicsAsync(BluetoothCacheMode.Uncached);

            serialBiopod = await ReadUintCharac(service_info_charac, charac_info_serial);
            if (serialBiopod == 0)
            {
                Utils.WriteLine("===== Erreur à l'init du BioPod ======");
                Thread.Sleep(500);
                Environment.Exit(0);
            }
            modelBiopod = await ReadUintCharac(service_info_charac, charac_info_modele);
            fwBiopod = await ReadUintCharac(service_info_charac, charac_info_firmware);
            hwBiopod = await ReadUintCharac(service_info_charac, charac_info_hardware);
            idBiopod = await ReadUintCharac(service_info_charac, charac_info_systid);
        }

        /// <summary>
        /// Looks up the characteristic by UUID (Single throws if it is absent) and reads it as an
        /// unsigned integer.
        /// </summary>
        private static async Task<uint> ReadUintCharac(GattCharacteristicsResult characs, Guid guid)
        {
            return await ReadUintCharac(characs.Characteristics.Single(c => c.Uuid == guid));
        }

        /// <summary>
        /// Reads the value as little-endian by walking from the last byte down to the first. Bytes
        /// 0x34, 0x12 give 0x12, then 0x12 * 256 + 0x34 = 4660. For an empty value, len - 1 wraps
        /// to -1 as int, the loop never runs and 0 is returned. Past four bytes, the higher bytes
        /// wrap out of the 32-bit result.
        /// </summary>
        private static async Task<uint> ReadUintCharac(GattCharacteristic charac)
        {
            var buffer = (await charac.ReadValueAsync()).Value;
            var len = buffer.Length;
            UInt32 res = 0;
            for (int i = ((int)(len - 1)); i >= 0; i--)
            {
                res = res * 256 + buffer.GetByte((uint)i);
            }
            return res;
        }

        /// <summary>
        /// The first four bytes become a float in machine byte order through BitConverter. The
        /// value is scaled by 10^7 and printed with no decimals, so 0.0000123 becomes "P1;123;". A
        /// frame shorter than four bytes throws and is logged to the console instead of through
        /// Utils.WriteLine.
        /// </summary>
        private static void NotifRecueBiopodRms(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            try
            {
                IBuffer data = args.CharacteristicValue;
                int count = 4;
                byte[] dataArray = new byte[count];
                for (uint i = 0; i < count; i++)
                {
                    dataArray[i] = data.GetByte(i);
                }

                float rms = BitConverter.ToSingle(dataArray, 0) * 10000000;
                Utils.SendBiostim(String.Format("P1;{0:F0};", rms));
            }
            catch (Exception e)
            {
                Console.WriteLine("Erreur dans la gestion de NotifRecueBiopodRms : " + e.Message);
            }
        }

        /// <summary>
        /// Same decoding as NotifRecueBiopodRms, sent with the P2 prefix.
        /// </summary>
        private static void NotifRecueBiopodRms2(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            try
            {
                IBuffer data = args.CharacteristicValue;
                int count = 4;
                byte[] dataArray = new byte[count];
                for (uint i = 0; i < count; i++)
                {
                    dataArray[i] = data.GetByte(i);
                }

                float rms = BitConverter.ToSingle(dataArray, 0) * 10000000;
                Utils.SendBiostim(String.Format("P2;{0:F0};", rms));
            }
            catch (Exception e)
            {
                Console.WriteLine("Erreur dans la gestion de NotifRecueBiopodRms2 : " + e.Message);
            }
        }

        /// <summary>
        /// Sends byte 0 as two uppercase hex digits; 5 becomes "PLO;05;".
        /// </summary>
        private static void NotifRecueBiopodLeadOff(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            try
            {
                byte data = args.CharacteristicValue.GetByte(0);
                Utils.SendBiostim(String.Format("PLO;{0:X2};", data));
            }
            catch (Exception e)
            {
                Console.WriteLine("Erreur dans la gestion de NotifRecueBiopodLeadOff : " + e.Message);
            }
        }

        /// <summary>
        /// The descriptor is written as None before Notify, which resets the subscription on the
        /// device. The handler is then attached; biopod_raw must already be set by InitBiopod.
        /// </summary>
        async public static void RegisterBiopodRaw()
        {
            await biopod_raw.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
            await biopod_raw.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            biopod_raw.ValueChanged += NotifRecueBiopodRaw;
        }
        /// <summary>
        /// Turns off notifications on the device and detaches the handler.
        /// </summary>
        async public static void UnregisterBiopodRaw()
        {
            await biopod_raw.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
            biopod_raw.ValueChanged -= NotifRecueBiopodRaw;
        }
        /// <summary>
        /// Same sequence as RegisterBiopodRaw, applied to the second raw channel.
        /// </summary>
        async public static void RegisterBiopodRaw2()
        {
            await biopod_raw2.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
            await biopod_raw2.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            biopod_raw2.ValueChanged += NotifRecueBiopodRaw2;
        }
        async public static void UnregisterBiopodRaw2()
        {
            await biopod_raw2.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
            biopod_raw2.ValueChanged -= NotifRecueBiopodRaw2;
        }

        /// <summary>
        /// Sends the whole frame as uppercase hex with no separators; bytes 0x0A, 0xFF give
        /// "PR1;0AFF;".
        /// </summary>
        private static void NotifRecueBiopodRaw(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            try
            {
                IBuffer data = args.CharacteristicValue;

                uint length = data.Length;
                string result = "";
                for (uint i = 0; i < length; i++)
                {
                    byte value = data.GetByte(i);
                    result += value.ToString("X2"); // Formate la valeur avec deux caractères hexadécimaux.
                }
                Utils.SendBiostim("PR1;" + result + ";");
            }
            catch (Exception e)
            {
                Utils.WriteLine("Erreur dans la gestion de NotifRecueBiopodRaw : " + e.Message);
            }
        }

        /// <summary>
        /// Same as NotifRecueBiopodRaw, with the PR2 prefix.
        /// </summary>
        private static void NotifRecueBiopodRaw2(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            try
            {
                IBuffer data = args.CharacteristicValue;

                uint length = data.Length;
                string result = "";
                for (uint i = 0; i < length; i++)
                {
                    byte value = data.GetByte(i);
                    result += value.ToString("X2"); // Formate la valeur avec deux caractères hexadécimaux.
                }
                Utils.SendBiostim("PR2;" + result + ";");
            }
            catch (Exception e)
            {
                Utils.WriteLine("Erreur dans la gestion de NotifRecueBiopodRaw2 : " + e.Message);
            }
        }
        /// <summary>
        /// Reassembly state for command replies that span several notifications. Zero here means
        /// the next notification must be a header frame.
        /// </summary>
        static int nbBytesARecevoir = 0;
        static int nbBytesRecus = 0;
        static byte[] buffer;
        static int commandeEnCours = 0;
        /// <summary>
        /// A header frame is 0xAA, the command id, a little-endian 16-bit payload length, then
        /// payload from byte 4. Later notifications append from byte 0 until the length is reached,
        /// and any extra bytes in the last one are dropped. For example, AA 13 05 00 'a' 'b' stores
        /// 2 of 5 bytes for command 19, and a following 3-byte notification completes it. A header
        /// not starting with 0xAA is ignored.
        /// </summary>
        private static void NotifRecueBiopodCommand(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            try
            {
                IBuffer data = args.CharacteristicValue;
                uint nbBytes = data.Length;
                uint offset = 0;
                Utils.WriteLine(String.Format("command : {0} octets recus ({1} / {2})", nbBytes, nbBytesRecus, nbBytesARecevoir));
                if (nbBytesARecevoir == 0)
                {
                    // cette trame permet de connaitre la commande (premier octet) et la taille des données utiles attendues (2 octets);
                    if (data.GetByte(0) != 0xAA)
                    {
                        return; // erreur protocole...
                    }
                    commandeEnCours = data.GetByte(1);
                    nbBytesARecevoir = data.GetByte(2) + 256 * data.GetByte(3);
                    Utils.WriteLine(String.Format("command : trame {0}, {1} octets", commandeEnCours, nbBytesARecevoir));
                    nbBytesRecus = 0;
                    buffer = new byte[nbBytesARecevoir];
                    offset = 4;
                }
                for (UInt32 i = offset; i < nbBytes; i++)
                {
                    buffer[nbBytesRecus] = data.GetByte(i);
                    nbBytesRecus++;
                    if (nbBytesRecus >= nbBytesARecevoir)
                    {
                        break;
                    }
                }
                if (nbBytesRecus >= nbBytesARecevoir)
                {
                    traiteCommande();
                }
            }
            catch (Exception e)
            {
                Utils.WriteLine("Erreur dans la gestion de NotifRecueBiopodCommand : " + e.Message);
                Utils.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Only command 19 is forwarded: each payload byte is cast directly to a char, with no
        /// UTF-8 decoding, and sent as "PJSON;&lt;text&gt;;". Other commands are dropped. Resetting
        /// nbBytesARecevoir makes the next notification be read as a header.
        /// </summary>
        private static void traiteCommande()
        {
            Utils.WriteLine("traite commande");
            if (commandeEnCours == 19)
            {
                string result = "";
                for (uint i = 0; i < buffer.Length; i++)
                {
                    result += ((char)buffer[i]).ToString();
                }
                Utils.SendBiostim("PJSON;" + result + ";");
            }
            nbBytesARecevoir = 0;
        }
        /// <summary>
        /// Forwards byte 0 as "K;NC;&lt;value&gt;;".
        /// </summary>
        static private void BluebackNewCalibration(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            int value = args.CharacteristicValue.GetByte(0);
            Utils.SendBiostim(String.Format("K;NC;{0};", value));
        }

        /// <summary>
        /// Forwards byte 0 as "K;EC;&lt;value&gt;;".
        /// </summary>
        static private void BluebackErreurCalibration(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            int value = args.CharacteristicValue.GetByte(0);
            Utils.SendBiostim(String.Format("K;EC;{0};", value));
        }

        /// <summary>
        /// Rise time is little-endian 24-bit at bytes 0–2, amplitude is 16-bit at bytes 3–4, and Q
        /// is byte 5. The message order is amplitude, Q, time; bytes 10 00 00 2C 01 07 give
        /// "K;MC;300;7;16;".
        /// </summary>
        static private void BluebackMesureContraction(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            IBuffer data = args.CharacteristicValue;

            int tempsDeMonte = data.GetByte(0) + data.GetByte(1) * 256 + data.GetByte(2) * 256 * 256;
            int AmpMax = data.GetByte(3) + data.GetByte(4) * 256;
            int Q = data.GetByte(5);
            Utils.SendBiostim(String.Format("K;MC;{0};{1};{2};", AmpMax, Q, tempsDeMonte));
        }
        /// <summary>
        /// Any non-zero byte sends "V;"; zero is only logged.
        /// </summary>
        static private void BluebackSecteur(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            int chargeEnCours = args.CharacteristicValue.GetByte(0);
            Utils.WriteLine("blueback en charge : " + chargeEnCours.ToString());
            if (chargeEnCours > 0)
            {
                Utils.SendBiostim("V;");
            }
        }
        #endregion
    }

}
