/*
 * Lays out the native IrDA IAS query structure byte for byte for interop. Each nested buffer
 * struct names one byte but declares a Size, so it reserves that many bytes inline; the attribute
 * union overlays three views at offset 0. With sequential layout the parts sit at offsets 0, 4,
 * 68, 324 and 328, and the whole struct is 4 + 64 + 256 + 4 + 1028 = 1356 bytes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IrDAComm
{
    [StructLayoutAttribute(LayoutKind.Sequential)]
    public struct IAS_QUERY
    {
        private const short IAS_MAX_CLASSNAME = 64;
        private const short IAS_MAX_ATTRIBNAME = 256;
        private const short IAS_MAX_OCTET_STRING = 1024;
        private const short IAS_MAX_USER_STRING = 256;

        /// <summary>
        /// Only FixedElementField has a name; the other bytes are reached through its address or by
        /// marshalling the whole struct.
        /// </summary>
        [StructLayoutAttribute(LayoutKind.Sequential, Size = 4), UnsafeValueTypeAttribute()]
        public struct DeviceIdBuffer { public byte FixedElementField; }
        public DeviceIdBuffer irdaDeviceID;

        [StructLayoutAttribute(LayoutKind.Sequential, Size = IAS_QUERY.IAS_MAX_CLASSNAME), UnsafeValueTypeAttribute()]
        public struct ClassNameBuffer { public byte FixedElementField; }
        public ClassNameBuffer irdaClassName;

        [StructLayoutAttribute(LayoutKind.Sequential, Size = IAS_QUERY.IAS_MAX_ATTRIBNAME), UnsafeValueTypeAttribute()]
        public struct AttribNameBuffer { public byte FixedElementField; }
        public AttribNameBuffer irdaAttribName;

        /// <summary>
        /// The native u_long and LONG fields are 4 bytes, so they are uint and int here.
        /// </summary>
        public uint irdaAttribType;

        /// <summary>
        /// The native union: every member starts at offset 0.
        /// </summary>
        [StructLayoutAttribute(LayoutKind.Explicit)]
        public struct IrDAAttribute
        {
            [FieldOffsetAttribute(0)]
            public int irdaAttribInt;

            /// <summary>
            /// Octet view: a 4-byte length followed by 1024 bytes. This is the largest member, so
            /// the union is 1028 bytes.
            /// </summary>
            [StructLayoutAttribute(LayoutKind.Sequential)]
            public struct IrDAAttribOctetSeq
            {
                public uint Len;

                [StructLayoutAttribute(LayoutKind.Sequential, Size = IAS_QUERY.IAS_MAX_OCTET_STRING), UnsafeValueTypeAttribute()]
                public struct OctetSeqBuffer { public byte FixedElementField; }
                public OctetSeqBuffer OctetSeq;
            }
            [FieldOffsetAttribute(0)]
            public IrDAAttribOctetSeq irdaAttribOctetSeq;

            /// <summary>
            /// User-string view: a length, a character-set code and 256 bytes, 264 bytes in all.
            /// </summary>
            [StructLayoutAttribute(LayoutKind.Sequential)]
            public struct IrDAAttribUsrStr
            {
                public uint Len;
                public uint CharSet;

                [StructLayoutAttribute(LayoutKind.Sequential, Size = IAS_QUERY.IAS_MAX_USER_STRING), UnsafeValueTypeAttribute()]
                public struct UserStringBuffer { public byte FixedElementField; }
                public UserStringBuffer UsrStr;
            }
            [FieldOffsetAttribute(0)]
            public IrDAAttribUsrStr irdaAttribUsrStr;
        }
        public IrDAAttribute irdaAttribute;
    }
}
