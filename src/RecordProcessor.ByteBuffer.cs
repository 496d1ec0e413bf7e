/*
 * Turns a type signature stored in Payload into a Type by moving one shared cursor, Offset,
 * forward through the bytes. ReadTypeSignature first skips modifier markers using single-byte
 * reads. It then reads the kind as a compressed integer through ReadCompressedUInt and maps
 * primitive kinds directly. For pointer and array element types it calls itself, and it resolves
 * class and value type tokens through the given module. A by-reference marker seen before the kind
 * wraps the final result, and Offset is left after every byte consumed.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class RecordProcessor
{
    private sealed partial class ByteBuffer
    {
        /// <summary>
        /// These kind codes are compared with both the single marker byte and the compressed kind
        /// value; all are below 0x80, so either read gives the same number for them.
        /// </summary>
        private const int EndKind = 0x00;
        private const int VoidKind = 0x01;
        private const int BooleanKind = 0x02;
        private const int CharKind = 0x03;
        private const int SByteKind = 0x04;
        private const int ByteKind = 0x05;
        private const int Int16Kind = 0x06;
        private const int UInt16Kind = 0x07;
        private const int Int32Kind = 0x08;
        private const int UInt32Kind = 0x09;
        private const int Int64Kind = 0x0A;
        private const int UInt64Kind = 0x0B;
        private const int SingleKind = 0x0C;
        private const int DoubleKind = 0x0D;
        private const int StringKind = 0x0E;
        private const int PointerKind = 0x0F;
        private const int ByRefKind = 0x10;
        private const int ValueTypeKind = 0x11;
        private const int ClassKind = 0x12;
        private const int IntPtrKind = 0x18;
        private const int UIntPtrKind = 0x19;
        private const int ObjectKind = 0x1C;
        private const int ArrayKind = 0x1D;
        private const int RequiredModifierKind = 0x1F;
        private const int OptionalModifierKind = 0x20;
        private const int SentinelKind = 0x41;
        private const int PinnedKind = 0x45;

        /// <summary>
        /// Each table tag fills the top byte of a metadata token and is ORed with a row number to
        /// build the token passed to Module.ResolveType.
        /// </summary>
        private const uint TypeDefTable = 0x02000000;
        private const uint TypeRefTable = 0x01000000;
        private const uint TypeSpecTable = 0x1B000000;

        /// <summary>
        /// The HRESULT carried by the COMException thrown for any kind not mapped in the switch
        /// below.
        /// </summary>
        private const int UnsupportedKindResult = unchecked((int)0x80131247);

        public Type ReadTypeSignature(Module module)
        {
            // Declared outside the outer loop, so a by-reference marker read in any pass still
            // wraps the type that is finally returned.
            bool byRef = false;
            while (true)
            {
                bool readingModifiers = true;
                while (readingModifiers)
                {
                    int marker = ReadByte();
                    // Sentinel and pinned markers are consumed and dropped without affecting the
                    // result.
                    if (marker == SentinelKind || marker == PinnedKind)
                    {
                        continue;
                    }

                    if (marker == ByRefKind)
                    {
                        byRef = true;
                    }
                    else if (marker == RequiredModifierKind || marker == OptionalModifierKind)
                    {
                        // The modifier's type token is read only to move past it; the modifier is
                        // not applied to the result.
                        ReadCompressedUInt();
                    }
                    else
                    {
                        readingModifiers = false;
                        // Steps back over the byte just read so that the kind switch reads it
                        // again as a compressed integer.
                        Offset--;
                    }
                }

                Type type;
                switch ((int)ReadCompressedUInt())
                {
                    case EndKind:
                        type = null;
                        break;
                    case VoidKind:
                        type = typeof(void);
                        break;
                    case BooleanKind:
                        type = typeof(bool);
                        break;
                    case CharKind:
                        type = typeof(char);
                        break;
                    case SByteKind:
                        type = typeof(sbyte);
                        break;
                    case ByteKind:
                        type = typeof(byte);
                        break;
                    case Int16Kind:
                        type = typeof(short);
                        break;
                    case UInt16Kind:
                        type = typeof(ushort);
                        break;
                    case Int32Kind:
                        type = typeof(int);
                        break;
                    case UInt32Kind:
                        type = typeof(uint);
                        break;
                    case Int64Kind:
                        type = typeof(long);
                        break;
                    case UInt64Kind:
                        type = typeof(ulong);
                        break;
                    case SingleKind:
                        type = typeof(float);
                        break;
                    case DoubleKind:
                        type = typeof(double);
                        break;
                    case StringKind:
                        type = typeof(string);
                        break;
                    case IntPtrKind:
                        type = typeof(IntPtr);
                        break;
                    case UIntPtrKind:
                        type = typeof(UIntPtr);
                        break;
                    case ObjectKind:
                        type = typeof(object);
                        break;
                    case PointerKind:
                        // The element signature follows at once; the nested call runs its own
                        // modifier scan with its own by-reference flag.
                        type = ReadTypeSignature(module).MakePointerType();
                        break;
                    case ArrayKind:
                        // MakeArrayType with no rank gives a one-dimensional, zero-based array
                        // type.
                        type = ReadTypeSignature(module).MakeArrayType();
                        break;
                    case ValueTypeKind:
                    case ClassKind:
                        // The two low bits of the compressed token pick the table and the rest is
                        // the row; for example 0x09 has low bits 1, so it maps to TypeRefTable,
                        // and the row is 0x09 >> 2 = 2, giving 0x01000002.
                        uint token = ReadCompressedUInt();
                        uint table;
                        switch (token & 3)
                        {
                            case 0:
                                table = TypeDefTable;
                                break;
                            case 1:
                                table = TypeRefTable;
                                break;
                            case 2:
                                table = TypeSpecTable;
                                break;
                            default:
                                // Low bits of 3 match no table, so continue restarts the outer
                                // loop, which reads the following bytes as a fresh marker and
                                // kind.
                                continue;
                        }

                        type = module.ResolveType((int)table | (int)(token >> 2));
                        break;
                    default:
                        throw new COMException(null, UnsupportedKindResult);
                }

                if (byRef)
                {
                    // Applied last, so by-reference wraps the fully built type, pointer and array
                    // types included.
                    type = type.MakeByRefType();
                }

                return type;
            }
        }

        /// <summary>
        /// The signature bytes being read.
        /// </summary>
        private readonly byte[] Payload;

        /// <summary>
        /// The shared cursor into Payload, left after every byte consumed.
        /// </summary>
        private int Offset;

        public ByteBuffer(byte[] payload)
        {
            Payload = payload;
        }

        public byte ReadByte()
        {
            // Returns the byte at the cursor and advances it by one.
            return Payload[Offset++];
        }

        /// <summary>
        /// The high bits of the first byte give the encoded length of 1, 2 or 4 bytes, and Offset
        /// moves past exactly that many.
        /// </summary>
        public uint ReadCompressedUInt()
        {
            byte first = Payload[Offset];
            uint value;
            if ((first & 0x80) == 0)
            {
                // A clear top bit means a single byte holding 0 to 0x7F.
                value = first;
                Offset += 1;
            }
            else if ((first & 0x40) == 0)
            {
                // Bit pattern 10 means two bytes: the six low bits form the high byte, so 0x81
                // 0x23 decodes to 0x123.
                value = (uint)(((first & 0x3F) << 8) + Payload[Offset + 1]);
                Offset += 2;
            }
            else
            {
                // Bit pattern 11 means four bytes: the five low bits of the first byte come first,
                // followed by three big-endian bytes, so C0 00 40 00 decodes to 0x4000.
                value = ((uint)(first & 0x1F) << 24)
                    + ((uint)Payload[Offset + 1] << 16)
                    + ((uint)Payload[Offset + 2] << 8)
                    + Payload[Offset + 3];
                Offset += 4;
            }

            return value;
        }
    }
}
