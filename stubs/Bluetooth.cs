// Stand-in de l'API Bluetooth LE de Windows (Windows.Devices.*) et des appareils, pour que
// BLEconnect tourne là où cette API manque. Les appareils viennent du fichier nommé par la
// variable d'environnement BLE_DEVICES (format : README.md, exemple : devices.txt).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Cached, Uncached }
    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public class BluetoothLEDevice : IDisposable
    {
        internal readonly ulong adresse;
        internal int coupure = -1;
        internal readonly List<GattDeviceService> services = new List<GattDeviceService>();
        bool servicesDemandes;

        internal BluetoothLEDevice(ulong adresse, string nom)
        {
            this.adresse = adresse;
            Name = nom;
        }

        public string Name { get; }
        public BluetoothConnectionStatus ConnectionStatus { get; private set; } = BluetoothConnectionStatus.Connected;
        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public static async Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            await Task.Yield();
            return Appareils.Liste.FirstOrDefault(a => a.adresse == bluetoothAddress);
        }

        public Task<GattDeviceServicesResult> GetGattServicesAsync()
        {
            return GetGattServicesAsync(BluetoothCacheMode.Cached);
        }

        /// <summary>
        /// The cache mode is ignored and the same list is returned each time, unlike Windows, where
        /// Uncached asks the device again.
        /// </summary>
        public async Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            await Task.Yield();
            // drop <ms> : le lien tombe ce délai après la première demande des services
            if (!servicesDemandes && coupure >= 0)
            {
                _ = Couper();
            }
            servicesDemandes = true;
            return new GattDeviceServicesResult(services);
        }

        async Task Couper()
        {
            await Task.Delay(coupure);
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
            ConnectionStatusChanged?.Invoke(this, null);
        }

        // Un appareil du fichier ne tient aucune ressource système : rien à libérer.
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Le fichier d'appareils, lu une fois au premier usage ; Lu reste faux quand BLE_DEVICES
    /// ne nomme aucun fichier lisible.
    /// </summary>
    internal static class Appareils
    {
        internal static readonly bool Lu;
        internal static readonly string Radio = "On";
        internal static readonly List<BluetoothLEDevice> Liste = new List<BluetoothLEDevice>();

        static Appareils()
        {
            string chemin = Environment.GetEnvironmentVariable("BLE_DEVICES");
            if (chemin == null || !File.Exists(chemin))
            {
                return;
            }
            BluetoothLEDevice appareil = null;
            GattDeviceService service = null;
            GattCharacteristic charac = null;
            foreach (string ligne in File.ReadAllLines(chemin))
            {
                string[] mots = ligne.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (mots.Length == 0)
                {
                    continue;
                }
                switch (mots[0])
                {
                    case "radio":
                        Radio = mots[1];
                        break;
                    case "device":
                        appareil = new BluetoothLEDevice(ulong.Parse(mots[1]), string.Join(" ", mots.Skip(2)));
                        Liste.Add(appareil);
                        break;
                    case "drop":
                        appareil.coupure = int.Parse(mots[1]);
                        break;
                    case "service":
                        service = new GattDeviceService(Guid.Parse(mots[1]));
                        appareil.services.Add(service);
                        break;
                    case "char":
                        charac = new GattCharacteristic(service, Guid.Parse(mots[1]), Enum.Parse<GattCharacteristicProperties>(mots[2]),
                            Convert.FromHexString(mots.Length > 3 ? mots[3] : ""));
                        service.characs.Add(charac);
                        break;
                    case "notify":
                        charac.notifications.AddRange(mots.Skip(1).Select(Convert.FromHexString));
                        break;
                    case "reply":
                        charac.reponses.Add(mots.Skip(1).Select(Convert.FromHexString).ToArray());
                        break;
                    default:
                        throw new FormatException(chemin + " : ligne inconnue : " + ligne);
                }
            }
            Lu = true;
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Passive, Active }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal set; }
    }

    /// <summary>
    /// De Start à Stop, annonce chaque appareil du fichier, dans son ordre, une fois par seconde.
    /// </summary>
    public class BluetoothLEAdvertisementWatcher
    {
        volatile bool actif;

        /// <summary>
        /// ScanningMode changes nothing in this stub, unlike Windows, where Active also requests
        /// scan responses.
        /// </summary>
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            actif = true;
            _ = Annoncer();
        }

        public void Stop()
        {
            actif = false;
        }

        async Task Annoncer()
        {
            while (actif)
            {
                foreach (BluetoothLEDevice appareil in Appareils.Liste)
                {
                    Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = appareil.adresse });
                }
                await Task.Delay(1000);
            }
        }
    }
}

namespace Windows.Devices.Radios
{
    public enum RadioKind { Bluetooth }
    public enum RadioState { On, Off }

    public class Radio
    {
        public RadioKind Kind { get; } = RadioKind.Bluetooth;
        public RadioState State { get; private set; }
        public string Name { get; } = "Bluetooth";

        /// <summary>
        /// Sans fichier d'appareils, fait comme un PC sans l'API Bluetooth de Windows ; radio None :
        /// aucune radio Bluetooth.
        /// </summary>
        public static async Task<IReadOnlyList<Radio>> GetRadiosAsync()
        {
            await Task.Yield();
            if (!Windows.Devices.Bluetooth.Appareils.Lu)
            {
                throw new PlatformNotSupportedException("API Bluetooth LE de Windows absente : BLE_DEVICES ne nomme aucun fichier d'appareils");
            }
            if (Windows.Devices.Bluetooth.Appareils.Radio == "None")
            {
                return new Radio[0];
            }
            return new[] { new Radio { State = Enum.Parse<RadioState>(Windows.Devices.Bluetooth.Appareils.Radio) } };
        }
    }
}

// espaces de noms importés par src/ sans qu'il y prenne de type
namespace Windows.Devices.Enumeration
{
    internal static class EspaceVide { }
}

namespace Windows.Devices.Bluetooth.Background
{
    internal static class EspaceVide { }
}
