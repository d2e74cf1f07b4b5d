/*
 * Builds firmware image files for the loader tests. Pattern gives the bytes, IntelHex or SRecord
 * cuts them into records with Slice and Record, and Write stores the text in a temp file whose
 * path goes to File_name.
 */
using System.IO;
using System.Text;

/// <summary>
/// Writes firmware images the tests load: Intel HEX and Motorola S-records of the given bytes,
/// starting at address 0, 16 data bytes a record.
/// </summary>
static class Images
{
    public static byte[] Pattern(int length)
    {
        byte[] image = new byte[length];
        for (int i = 0; i < length; i++)
        {
            // Adding i / 256 shifts each 256-byte block, so later blocks differ from the first: at
            // i = 256, 1792 + 1 = 1793 keeps 0x01.
            image[i] = (byte)(i * 7 + i / 256);
        }
        return image;
    }

    public static string IntelHex(byte[] image)
    {
        StringBuilder text = new StringBuilder();
        for (int address = 0; address < image.Length; address += 16)
        {
            // Past each 64 KiB boundary, an extended address record (type 04, offset 0000) carries
            // the upper address bits before the data records resume at offset 0.
            if (address % 0x10000 == 0 && address > 0)
            {
                text.Append(Record(":", 0x04, new byte[] { 0, 0 }, new byte[] { 0, (byte)(address >> 16) }, false));
            }
            text.Append(Record(":", 0x00, null, Slice(image, address), false, address & 0xFFFF));
        }
        // The end-of-file record, type 01 with no data.
        return text.Append(":00000001FF\r\n").ToString();
    }

    public static string SRecord(byte[] image)
    {
        StringBuilder text = new StringBuilder();
        for (int address = 0; address < image.Length; address += 16)
        {
            byte[] addressBytes = { (byte)(address >> 16), (byte)(address >> 8), (byte)address };
            // S2 records take a 24-bit big-endian address, so images stay below 16 MiB.
            text.Append(Record("S2", -1, addressBytes, Slice(image, address), true));
        }
        // S8 terminator with address 000000: 0x04 + 0 + 0 + 0 = 4, and ~4 ends in 0xFB.
        return text.Append("S804000000FB\r\n").ToString();
    }

    public static string Write(string text)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        return path;
    }

    private static byte[] Slice(byte[] image, int address)
    {
        // The last record is shorter when the length is not a multiple of 16.
        byte[] data = new byte[System.Math.Min(16, image.Length - address)];
        System.Array.Copy(image, address, data, 0, data.Length);
        return data;
    }

    /// <summary>
    /// Intel: length, 16-bit offset, type, data, two's complement checksum. S-record: count of
    /// address, data and checksum bytes, address, data, one's complement checksum.
    /// </summary>
    private static string Record(string start, int type, byte[] address, byte[] data, bool motorola, int offset = 0)
    {
        MemoryStream bytes = new MemoryStream();
        if (motorola)
        {
            bytes.WriteByte((byte)(address.Length + data.Length + 1));
            bytes.Write(address, 0, address.Length);
        }
        else
        {
            bytes.WriteByte((byte)data.Length);
            bytes.WriteByte((byte)(offset >> 8));
            bytes.WriteByte((byte)offset);
            bytes.WriteByte((byte)type);
        }
        bytes.Write(data, 0, data.Length);
        int sum = 0;
        foreach (byte b in bytes.ToArray())
        {
            sum += b;
        }
        // Example: Intel data record of byte 0x11 at offset 0 gives 01 00 00 00 11, sum 0x12, and
        // -0x12 ends in 0xEE, so ":0100000011EE".
        bytes.WriteByte(motorola ? (byte)~sum : (byte)-sum);
        StringBuilder text = new StringBuilder(start);
        foreach (byte b in bytes.ToArray())
        {
            text.Append(b.ToString("X2"));
        }
        return text.Append("\r\n").ToString();
    }
}
