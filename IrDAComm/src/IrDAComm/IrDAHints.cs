/*
 * Device hint bits combine with OR; for example, Computer | IrCOMM is 0x404.
 */
using System;

namespace IrDAComm
{
    [Flags()]
    public enum IrDAHints
    {
        None = 0x0,
        PnP = 0x1,
        PdaAndPalmtop = 0x2,
        Computer = 0x4,
        Printer = 0x8,
        Modem = 0x10,
        Fax = 0x20,
        LanAccess = 0x40,
        Extension = 0x80,
        Telephony = 0x100,
        FileServer = 0x200,
        IrCOMM = 0x400,
        Obex = 0x2000
    }


    /// <summary>
    /// A plain enum, not flags: IrLMP's value 3 equals IrCOMM | TinyTP numerically.
    /// </summary>
    public enum IrProtocolType
    {
        None = 0x0,
        IrCOMM = 0x1,
        TinyTP = 0x2,
        IrLMP = 0x3
    }
}
