/*
 * Character-set codes: 0 to 9 for ASCII and the ISO 8859 sets, and 0xff for Unicode.
 */
namespace IrDAComm
{
    public enum IrDACharacterSet
    {
        ASCII = 0x00,
        ISO8859Latin1 = 0x01,
        ISO8859Latin2 = 0x02,
        ISO8859Latin3 = 0x03,
        ISO8859Latin4 = 0x04,
        ISO8859Cyrillic = 0x05,
        ISO8859Arabic = 0x06,
        ISO8859Greek = 0x07,
        ISO8859Hebrew = 0x08,
        ISO8859Latin5 = 0x09,
        Unicode = 0xff
    }
}
