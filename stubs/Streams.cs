// Stand-in de l'API Windows (Windows.Storage.Streams et l'extension GetByte de
// System.Runtime.InteropServices.WindowsRuntime), pour que BLEconnect tourne là où elle manque.
using System;
using System.Collections.Generic;
using System.Text;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    public enum ByteOrder { LittleEndian, BigEndian }

    internal class Tampon : IBuffer
    {
        internal readonly byte[] octets;

        internal Tampon(byte[] octets) { this.octets = octets; }
        public uint Length => (uint)octets.Length;
    }

    public class DataWriter
    {
        readonly List<byte> octets = new List<byte>();

        public ByteOrder ByteOrder { get; set; } = ByteOrder.BigEndian;

        public void WriteByte(byte value) { octets.Add(value); }
        public void WriteInt16(short value) { Ecrire(BitConverter.GetBytes(value)); }
        public void WriteInt32(int value) { Ecrire(BitConverter.GetBytes(value)); }

        void Ecrire(byte[] valeur)
        {
            if (BitConverter.IsLittleEndian != (ByteOrder == ByteOrder.LittleEndian))
            {
                Array.Reverse(valeur);
            }
            octets.AddRange(valeur);
        }

        public IBuffer DetachBuffer()
        {
            Tampon tampon = new Tampon(octets.ToArray());
            octets.Clear();
            return tampon;
        }
    }

    public class DataReader
    {
        readonly byte[] octets;
        int position;

        DataReader(byte[] octets) { this.octets = octets; }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            // Only buffers built by this stub are accepted, here and in GetByte, unlike Windows,
            // which takes any IBuffer.
            return new DataReader(((Tampon)buffer).octets);
        }

        public string ReadString(uint codeUnitCount)
        {
            string texte = Encoding.UTF8.GetString(octets, position, (int)codeUnitCount);
            position += (int)codeUnitCount;
            return texte;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static byte GetByte(this IBuffer source, uint byteOffset)
        {
            return ((Tampon)source).octets[byteOffset];
        }
    }
}
