using System;
using System.Collections.Generic;
using System.IO;

namespace CanTest.MyHelperClass
{
    /// <summary>
    /// Reads Intel HEX files: as their records' bytes for the serial update, or as one binary image
    /// for the CAN update.
    /// </summary>
    public class HexFileHelper
    {
        /// <summary>
        /// Lowest address of the image made by ConvertHexToBin.
        /// </summary>
        public uint StartAddress { get; private set; }

        /// <summary>
        /// The image from StartAddress to its last byte; bytes no record gives are 0xFF.
        /// </summary>
        public byte[] BinData { get; private set; }

        /// <summary>
        /// Each record of the file as its bytes, without the ':' (count, address, type, data,
        /// checksum), so the record type stands at index 3.
        /// </summary>
        public List<byte[]> ConvertHexFileToLines(string path)
        {
            List<byte[]> lines = new List<byte[]>();
            foreach (string line in File.ReadAllLines(path))
            {
                string record = line.Trim();
                if (record.StartsWith(":"))
                    lines.Add(StaticMethods.StringToHex(record.Substring(1)));
            }
            return lines;
        }

        /// <summary>
        /// Sets StartAddress and BinData from the file's data records, with extended segment (02)
        /// and extended linear (04) address records honoured, and with saveBinFile also writes the
        /// image beside the file as .bin. False when a record is malformed or its checksum is wrong.
        /// </summary>
        public bool ConvertHexToBin(string path, bool saveBinFile)
        {
            List<KeyValuePair<uint, byte[]>> blocks = new List<KeyValuePair<uint, byte[]>>();
            uint baseAddress = 0;
            uint start = uint.MaxValue;
            uint end = 0;
            foreach (string line in File.ReadAllLines(path))
            {
                string text = line.Trim();
                if (text.Length == 0)
                    continue;
                byte[] record = ParseRecord(text);
                if (record == null)
                    return false;
                byte type = record[3];
                if (type == 0x01)
                    break;
                if (type == 0x00)
                {
                    uint address = baseAddress + (uint)((record[1] << 8) | record[2]);
                    byte[] data = new byte[record[0]];
                    Array.Copy(record, 4, data, 0, data.Length);
                    blocks.Add(new KeyValuePair<uint, byte[]>(address, data));
                    start = Math.Min(start, address);
                    end = Math.Max(end, address + (uint)data.Length);
                }
                else if (type == 0x02 || type == 0x04)
                {
                    if (record[0] != 2)
                        return false;
                    baseAddress = (uint)((record[4] << 8) | record[5]) << (type == 0x02 ? 4 : 16);
                }
            }
            if (blocks.Count == 0)
                start = end = 0;
            byte[] image = new byte[end - start];
            for (int i = 0; i < image.Length; i++)
                image[i] = 0xFF;
            foreach (KeyValuePair<uint, byte[]> block in blocks)
                Array.Copy(block.Value, 0, image, block.Key - start, block.Value.Length);
            StartAddress = start;
            BinData = image;
            if (saveBinFile)
                File.WriteAllBytes(Path.ChangeExtension(path, ".bin"), BinData);
            return true;
        }

        /// <summary>
        /// The bytes of one ":..." record, or null when it is not hex, its length disagrees with
        /// its count or its checksum is wrong.
        /// </summary>
        private static byte[] ParseRecord(string text)
        {
            if (!text.StartsWith(":") || text.Length < 11 || text.Length % 2 == 0)
                return null;
            foreach (char c in text.Substring(1))
            {
                if (!Uri.IsHexDigit(c))
                    return null;
            }
            byte[] record = StaticMethods.StringToHex(text.Substring(1));
            if (record.Length != record[0] + 5)
                return null;
            byte sum = 0;
            foreach (byte b in record)
                sum += b;
            return sum == 0 ? record : null;
        }
    }
}
