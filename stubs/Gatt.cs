// Stand-in de l'API Bluetooth LE de Windows (Windows.Devices.Bluetooth.GenericAttributeProfile)
// et des appareils, pour que BLEconnect tourne là où cette API manque : services,
// caractéristiques, valeurs lues et notifications viennent du fichier d'appareils.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    [Flags]
    public enum GattCharacteristicProperties : uint { None = 0, Read = 2, Write = 8, Notify = 16 }
    public enum GattClientCharacteristicConfigurationDescriptorValue { None = 0, Notify = 1 }
    /// <summary>
    /// Only Success exists and every call here returns it, unlike Windows, which also reports
    /// Unreachable, ProtocolError and AccessDenied.
    /// </summary>
    public enum GattCommunicationStatus { Success = 0 }

    public class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services) { Services = services; }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics) { Characteristics = characteristics; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public class GattReadResult
    {
        internal GattReadResult(IBuffer value) { Value = value; }
        public IBuffer Value { get; }
    }

    public class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer characteristicValue) { CharacteristicValue = characteristicValue; }
        public IBuffer CharacteristicValue { get; }
    }

    public class GattDeviceService
    {
        internal readonly List<GattCharacteristic> characs = new List<GattCharacteristic>();

        internal GattDeviceService(Guid uuid) { Uuid = uuid; }
        public Guid Uuid { get; }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync()
        {
            return GetCharacteristicsAsync(BluetoothCacheMode.Cached);
        }

        /// <summary>
        /// The cache mode is ignored here too, unlike Windows, where Uncached reads the
        /// characteristics from the device.
        /// </summary>
        public async Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            await Task.Yield();
            return new GattCharacteristicsResult(characs);
        }
    }

    /// <summary>
    /// Joue ses trames notify, une toutes les 100 ms, à chaque abonné ajouté pendant que les
    /// notifications sont actives ; une écriture écrit "ble write" sur l'erreur standard puis
    /// notifie les trames des reply dont le premier champ commence les octets écrits.
    /// </summary>
    public class GattCharacteristic
    {
        readonly byte[] valeur;
        internal readonly List<byte[]> notifications = new List<byte[]>();
        internal readonly List<byte[][]> reponses = new List<byte[][]>();
        volatile bool notifie;
        TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> abonnes;

        internal GattCharacteristic(GattDeviceService service, Guid uuid, GattCharacteristicProperties proprietes, byte[] valeur)
        {
            Service = service;
            Uuid = uuid;
            CharacteristicProperties = proprietes;
            this.valeur = valeur;
        }

        public GattDeviceService Service { get; }
        public Guid Uuid { get; }
        public GattCharacteristicProperties CharacteristicProperties { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged
        {
            add
            {
                abonnes += value;
                if (notifie)
                {
                    _ = Notifier(notifications);
                }
            }
            remove { abonnes -= value; }
        }

        public async Task<GattReadResult> ReadValueAsync()
        {
            await Task.Yield();
            return new GattReadResult(new Tampon(valeur));
        }

        /// <summary>
        /// Only a buffer built by this stub is accepted, since the cast fails for any other
        /// IBuffer, unlike Windows, which takes any IBuffer.
        /// </summary>
        public async Task<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            await Task.Yield();
            byte[] octets = ((Tampon)value).octets;
            Console.Error.WriteLine("ble write " + Uuid + " " + Convert.ToHexString(octets));
            foreach (byte[][] reponse in reponses.Where(r => octets.AsSpan().StartsWith(r[0])))
            {
                _ = Notifier(reponse.Skip(1));
            }
            return GattCommunicationStatus.Success;
        }

        public async Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            await Task.Yield();
            notifie = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
            return GattCommunicationStatus.Success;
        }

        async Task Notifier(IEnumerable<byte[]> trames)
        {
            foreach (byte[] trame in trames.ToList())
            {
                await Task.Delay(100);
                if (!notifie)
                {
                    return;
                }
                abonnes?.Invoke(this, new GattValueChangedEventArgs(new Tampon(trame)));
            }
        }
    }
}
