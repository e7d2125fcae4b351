/*
 * Exposes the native sensor library tci.dll to managed code through P/Invoke declarations and thin
 * wrappers. Most entry points return an STerrCodeEnum, where 0 is success and negative values are
 * errors. Wrappers that take byte arrays allocate an unmanaged block, copy the caller's bytes in,
 * call the library, copy the block back into the same array and free the block, so no native
 * memory outlives a call. Result blocks that the library fills are turned into managed objects by
 * the StBaseStruct subclasses: MarshalSize gives the block size to allocate, and UnBlit reads each
 * field at a fixed byte offset. No managed state is kept between calls.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace FingerPrintUsbCS
{
    /// <summary>
    /// Every member shown is a constant, a nested type, or a static import or wrapper; the nested
    /// classes mirror native block layouts.
    /// </summary>
    public class FingerPrintUsb
    {
        /// <summary>
        /// Allocates a block of ReaderListStruct's packed size, lets the library fill it, and
        /// parses it into p_ReaderList only when the call returns STERR_OK; on any other code the
        /// caller's object is not touched. Passing null is allowed: a temporary instance supplies
        /// the size and a new instance is created for the result.
        /// </summary>
        public static FingerPrintUsb.STerrCodeEnum STListReaders(ref ReaderListStruct p_ReaderList)
        {
            FingerPrintUsb.STerrCodeEnum rc;
            IntPtr pDllStruct;
            // MarshalSize is a fixed 774 bytes (4 for the count plus 5 entries of 154), so a
            // throwaway instance gives the same size when the caller passes null.
            int iMarshalSize = (p_ReaderList ?? new FingerPrintUsb.ReaderListStruct()).MarshalSize();
            pDllStruct = Marshal.AllocCoTaskMem(iMarshalSize);
            rc = STListReadersDll(pDllStruct);
            if (rc == FingerPrintUsb.STerrCodeEnum.STERR_OK)
            {
                if (p_ReaderList == null)
                {
                    p_ReaderList = new FingerPrintUsb.ReaderListStruct();
                }
                // UnBlit runs only after success, so a failed call never overwrites the caller's
                // data with an unfilled block.
                p_ReaderList.UnBlit(pDllStruct);
            }
            // Freed on every path, including failure; by now UnBlit has copied everything it needs
            // into managed fields.
            Marshal.FreeCoTaskMem(pDllStruct);
            return rc;
        }

        /// <summary>
        /// Sensor extents used as fixed array lengths in RepairDataStruct: XMAX ints for BadCol,
        /// YMAX ints for BadRow and Gradient.
        /// </summary>
        public const int XMAX = 256;
        public const int YMAX = 360;
        /// <summary>
        /// Capacity of the bad pixel table in the native layout; BadPix both sizes its block from
        /// it and caps how many entries it parses.
        /// </summary>
        public const uint MAX_BAD_PIX = 50;

        /// <summary>
        /// Number of reader slots in the native reader list, used only to size the block; each slot
        /// is 154 bytes (a 4-byte bus id and three string fields).
        /// </summary>
        public const int MAX_NUM_READERS = 5;
        /// <summary>
        /// Byte length of each fixed string field in a reader entry; each string ends at its first
        /// NUL inside the field.
        /// </summary>
        public const int MAX_DEVICE_STR_LEN = 50;

        /// <summary>
        /// Base for managed mirrors of native result blocks. The default MarshalSize and UnBlit
        /// rely on the marshaller's view of the class layout; the subclasses below override both
        /// and read fields at explicit offsets instead.
        /// </summary>
        public abstract class StBaseStruct
        {
            // Generic structure to hold settings, base structure, totally optional
            internal const uint LMEM_FIXED = 0x0000;
            internal const uint LMEM_MOVEABLE = 0x0002;
            internal const uint LMEM_ZEROINIT = 0x0040;
            /// <summary>
            /// Size constants the subclasses add up to get offsets and block sizes; they assume a
            /// 4-byte int, 2-byte short and 8-byte double in the native layout, and
            /// structByteAlignment doubles as the 4-byte size of one pixel.
            /// </summary>
            internal protected const int structByteAlignment = 4;
            internal protected const int INT_SIZE = 4;
            internal protected const int BYTE_SIZE = 1;
            internal protected const int SHORT_SIZE = 2;
            internal protected const int DOUBLE_SIZE = 8;
            [DllImport("coredll.dll", SetLastError = true)]
            internal static extern IntPtr LocalAlloc(uint uFlags, uint uBytes);
            [DllImport("coredll.dll", SetLastError = true)]
            internal static extern IntPtr LocalFree(IntPtr hMem);

            // Gets the marshaled size of my structure, used to allocate the buffer for the tci structure
            internal protected virtual int MarshalSize()
            {
                // Marshal.SizeOf reports the unmanaged size of the class's marshalled layout; the
                // subclasses replace this with explicit sums.
                return Marshal.SizeOf(this);
            }

            // Load the specified packed byte array pointed to by structPtr into the 'this' instance of the class.
            // Used to get data from dll on application side, without dealing with pinning of bytearray for dll
            internal protected virtual bool UnBlit(IntPtr structPtr)
            {
                // A null pointer returns false without touching any field; every caller in this
                // class ignores the return value.
                if (structPtr == IntPtr.Zero)
                    return false;
                // PtrToStructure copies the block into this existing instance, which requires the
                // class to have a marshallable sequential or explicit layout.
                Marshal.PtrToStructure(structPtr, this);
                return true;
            }
        }

        /// <summary>
        /// The native return value is marshalled straight into this enum, so each value must match
        /// the library's number exactly; STERR_OK is the only success value.
        /// </summary>
        public enum STerrCodeEnum
        {                                           // Negative values indicate an error has occurred
            STERR_OK = 0,
            STERR_NOTAUTHORIZED = -1,
            STERR_ERROR = -2,
            STERR_NODEVICE = -3,
            STERR_DEVICEINUSE = -4,
            STERR_BADPARAMETER = -5,
            STERR_NOT_SUPPORTED = -6,
            STERR_BAD_STATE = -11,
            STERR_NO_LATENT_INFO = -12,
            STERR_BUFFER_TOO_SMALL = -20,
            STERR_FIRMWAREREV = -21,
            STERR_SENSOR_VERSION = -22,
            STERR_BAD_DEVICE = -23,
            STERR_NO_FINGER = -25,
            STERR_FAINT_FINGER = -27,
            STERR_LATENT_FINGERPRINT = -28,
            STERR_SENSOR_COMMUNICATION = -29,
            STERR_INVALID_LICENSE = -38,
            STERR_SENSOR_IS_DIRTY = -39,
            STERR_GENERAL_ERROR = -100,
        }

        /// <summary>
        /// Byte-sized so it occupies a single byte as the first field of SensorDescr.
        /// </summary>
        public enum SensorVersionEnum : byte        // to be used with STOpen
        {
            S1A_SENSOR = 4,
            S2A_SENSOR = 5,
            S1C_SENSOR = 6,
            S2C_SENSOR = 7,
        }

        /// <summary>
        /// Passed by ref to STOpen, so the library receives a pointer to these fields, a byte
        /// followed by two UInt16 values, and can write into them.
        /// </summary>
        public struct SensorDescr                   // structure to be used with STOpen
        {
            public FingerPrintUsb.SensorVersionEnum SensorVersion;
            public System.UInt16 ImageWidth;
            public System.UInt16 ImageHeight;
        }

        public enum ChipStatus                      // enum for STSetChipState
        {
            SLEEP_MODE = 1,
            IMAGING_MODE = 2,
        }

        public enum OemFieldFlagEnum : byte         // flags for OEM-specific field reading and writing
        {
            OEM_FLAG_APPFIELD = 0x01,					// position bits 0 of the Byte flags indicate that the App Specific Field should be used
            OEM_FLAG_OEMFIELD = 0x02,				// position bits 1 of the Byte flags indicate that the OEM Specific Field should be used
        };

        public const int LATENT_CHECK_ONLY = 1;
        public const int LATENT_UPDATE_ONLY = 2;

        /// <summary>
        /// One bad pixel coordinate: two 16-bit values taking 4 bytes, which is why MarshalSize
        /// returns structByteAlignment.
        /// </summary>
        public class pixel : StBaseStruct
        {
            public System.UInt16 xcor;
            public System.UInt16 ycor;

            internal protected override int MarshalSize()
            {
                return structByteAlignment;
            }

            internal protected override bool UnBlit(IntPtr structPtr)
            {
                if (structPtr == IntPtr.Zero)
                    return false;
                IntPtr ptr = structPtr;
                // ReadInt16 returns a signed value; the cast to UInt16 keeps the same bits, so a
                // stored 0xFFFF reads back as 65535 rather than -1.
                this.xcor = (System.UInt16)Marshal.ReadInt16(ptr);
                ptr = new IntPtr(ptr.ToInt64() + SHORT_SIZE);
                this.ycor = (System.UInt16)Marshal.ReadInt16(ptr);
                ptr = new IntPtr(ptr.ToInt64() + SHORT_SIZE);
                return true;
            }

        }

        /// <summary>
        /// Native layout is a 16-bit count followed by a fixed array of MAX_BAD_PIX pixel entries.
        /// Only the first count entries, at most MAX_BAD_PIX, are parsed.
        /// </summary>
        public class BadPix : StBaseStruct
        {
            /// <summary>
            /// Raw count as reported by the library; it is not capped, so it can be larger than
            /// BadPixLst.Length.
            /// </summary>
            public System.UInt16 NumBadPixels;
            public pixel[] BadPixLst;

            internal protected override int MarshalSize()
            {
                // 2 + 50*4 = 202 bytes. The 2-byte count has no padding after it, so the first
                // pixel starts at offset 2.
                return SHORT_SIZE + ((int)MAX_BAD_PIX * pixel.structByteAlignment);
            }

            internal protected override bool UnBlit(IntPtr structPtr)
            {
                if (structPtr == IntPtr.Zero)
                    return false;
                IntPtr ptr = structPtr;
                // The count is read before any entry; zero leaves BadPixLst null rather than
                // empty, so readers of the list must check for null.
                this.NumBadPixels = (System.UInt16)Marshal.ReadInt16(ptr);
                ptr = new IntPtr(ptr.ToInt64() + SHORT_SIZE);
                if (this.NumBadPixels > 0)
                {
                    // Caps the parse at MAX_BAD_PIX: a count of 3 reads pixels at offsets 2, 6 and
                    // 10, while a count of 70 yields only 50 entries.
                    this.BadPixLst = new pixel[Math.Min(NumBadPixels, MAX_BAD_PIX)];
                    for (int i = 0; i < BadPixLst.Length; i++)
                    {
                        BadPixLst[i] = new pixel();
                        BadPixLst[i].UnBlit(ptr);
                        // Advances by the pixel's 4-byte MarshalSize, which is the table stride.
                        ptr = new IntPtr(ptr.ToInt64() + BadPixLst[i].MarshalSize());
                    }
                }
                else
                {
                    this.BadPixLst = null;
                }
                return true;
            }
        }

        /// <summary>
        /// Four consecutive doubles, 32 bytes in total, with no padding between them.
        /// </summary>
        public class GainOffsetStruct : StBaseStruct
        {
            public double gain_ro;
            public double offset_ro;
            public double gain_pix;
            public double offset_pix;

            internal protected override int MarshalSize()
            {
                return (4 * DOUBLE_SIZE);
            }

            internal protected override bool UnBlit(IntPtr structPtr)
            {
                if (structPtr == IntPtr.Zero)
                    return false;
                IntPtr ptr = structPtr;
                // Each double is read as its raw 64-bit pattern and reinterpreted with
                // Int64BitsToDouble, which keeps the exact value; the fields sit at offsets 0, 8,
                // 16 and 24 in declaration order.
                this.gain_ro = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(ptr));
                ptr = new IntPtr(ptr.ToInt64() + DOUBLE_SIZE);
                this.offset_ro = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(ptr));
                ptr = new IntPtr(ptr.ToInt64() + DOUBLE_SIZE);
                this.gain_pix = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(ptr));
                ptr = new IntPtr(ptr.ToInt64() + DOUBLE_SIZE);
                this.offset_pix = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(ptr));
                ptr = new IntPtr(ptr.ToInt64() + DOUBLE_SIZE);
                return true;
            }
        }

        /// <summary>
        /// Result of STSensorTest. Native layout in order: BadRow (YMAX ints), BadCol (XMAX ints),
        /// a BadPix block, a GainOffsetStruct block and Gradient (YMAX ints), with no padding
        /// between parts.
        /// </summary>
        public class RepairDataStruct : StBaseStruct
        {
            /// <summary>
            /// BadRow holds YMAX (360) ints and BadCol XMAX (256) ints; like Gradient, they stay
            /// null until UnBlit runs.
            /// </summary>
            public int[] BadRow;
            public int[] BadCol;
            public BadPix BadPixels;
            public GainOffsetStruct GainOffset;
            public int[] Gradient;

            internal protected override int MarshalSize()
            {
                // Creating fresh BadPixels and GainOffset here means that any call to MarshalSize
                // discards values previously parsed into those two fields.
                BadPixels = new BadPix();
                GainOffset = new GainOffsetStruct();
                // 4*(256+360) = 2464 for the row and column tables, plus 202 for BadPix, 32 for
                // GainOffset and 4*360 = 1440 for Gradient, giving 4138 bytes.
                return INT_SIZE * (XMAX + YMAX) + BadPixels.MarshalSize() + GainOffset.MarshalSize() + YMAX * INT_SIZE;
            }

            internal protected override bool UnBlit(IntPtr structPtr)
            {
                if (structPtr == IntPtr.Zero)
                    return false;
                IntPtr ptr = structPtr;

                BadRow = new int[YMAX];
                Marshal.Copy(ptr, BadRow, 0, YMAX);
                // These two offsets are computed from structPtr rather than chained: BadCol starts
                // at 360*4 = 1440.
                ptr = new IntPtr(structPtr.ToInt64() + YMAX * INT_SIZE);

                BadCol = new int[XMAX];
                Marshal.Copy(ptr, BadCol, 0, XMAX);
                // The BadPix block starts at (360+256)*4 = 2464.
                ptr = new IntPtr(structPtr.ToInt64() + (YMAX + XMAX) * INT_SIZE);

                BadPixels = new BadPix();
                BadPixels.UnBlit(ptr);
                // Advances by the full 202-byte BadPix size, not by the number of pixels present,
                // so GainOffset always starts at 2666.
                ptr = new IntPtr(ptr.ToInt64() + BadPixels.MarshalSize());

                GainOffset = new GainOffsetStruct();
                GainOffset.UnBlit(ptr);
                ptr = new IntPtr(ptr.ToInt64() + GainOffset.MarshalSize());

                // Gradient starts at 2666 + 32 = 2698 and runs 1440 bytes to the end of the
                // 4138-byte block.
                Gradient = new int[YMAX];
                Marshal.Copy(ptr, Gradient, 0, YMAX);

                return true;
            }
        }

        /// <summary>
        /// One reader slot: a 4-byte bus id at offset 0, followed by three 50-byte string fields at
        /// offsets 4, 54 and 104.
        /// </summary>
        public class ReaderListEntry : StBaseStruct
        {
            public int BUSID;
            public string ManufactureString;
            public string DeviceString;
            public string FriendlyNameString;

            internal protected override int MarshalSize()
            {
                // 3*50 + 4 = 154 bytes, which ReaderListStruct also uses as the stride between
                // entries.
                return MAX_DEVICE_STR_LEN * 3 + INT_SIZE;
            }

            internal protected override bool UnBlit(IntPtr structPtr)
            {
                if (structPtr == IntPtr.Zero)
                    return false;

                // Registering the code-pages provider makes code page 1252 available on .NET Core
                // and later, where GetEncoding(1252) would otherwise throw.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                // Each string field is decoded as Windows-1252, a single-byte code page, so each
                // byte becomes one character.
                Encoding encoding = Encoding.GetEncoding(1252);
                int count;
                IntPtr ptr = structPtr;
                BUSID = Marshal.ReadInt32(ptr);
                ptr = new IntPtr(ptr.ToInt64() + INT_SIZE);
                byte[] ByteArray = new byte[MAX_DEVICE_STR_LEN];
                Marshal.Copy(ptr, ByteArray, 0, MAX_DEVICE_STR_LEN);
                // Scans for the terminating NUL, so count is the string's byte length: a field
                // holding three letters and then a zero gives count 3.
                for (count = 0; ByteArray[count] != 0; count++) ;
                ManufactureString = encoding.GetString(ByteArray, 0, count);
                // Each field's offset is computed from structPtr, so a short string does not shift
                // the fields after it.
                ptr = new IntPtr(structPtr.ToInt64() + MAX_DEVICE_STR_LEN + INT_SIZE);
                ByteArray = new byte[MAX_DEVICE_STR_LEN];
                Marshal.Copy(ptr, ByteArray, 0, MAX_DEVICE_STR_LEN);
                for (count = 0; ByteArray[count] != 0; count++) ;
                DeviceString = encoding.GetString(ByteArray, 0, count);
                // FriendlyNameString starts at 2*50 + 4 = 104.
                ptr = new IntPtr(structPtr.ToInt64() + 2 * MAX_DEVICE_STR_LEN + INT_SIZE);
                ByteArray = new byte[MAX_DEVICE_STR_LEN];
                Marshal.Copy(ptr, ByteArray, 0, MAX_DEVICE_STR_LEN);
                for (count = 0; ByteArray[count] != 0; count++) ;
                FriendlyNameString = encoding.GetString(ByteArray, 0, count);
                return true;
            }

        }

        /// <summary>
        /// Result of STListReaders: a 4-byte reader count followed by MAX_NUM_READERS slots of 154
        /// bytes each.
        /// </summary>
        public class ReaderListStruct : StBaseStruct
        {
            public int totalReadersFound;
            public ReaderListEntry[] reader_entry;

            internal protected override int MarshalSize()
            {
                return INT_SIZE + MAX_NUM_READERS * (INT_SIZE + 3 * MAX_DEVICE_STR_LEN); 	//int No + 3 strings x 50 MAX_DEVICE_STR_LEN;
            }

            internal protected override bool UnBlit(IntPtr structPtr)
            {
                if (structPtr == IntPtr.Zero)
                    return false;
                IntPtr ptr = structPtr;
                // The count drives the loop; slot i is read at offset 4 + 154*i, so the third
                // reader (i = 2) starts at 312.
                this.totalReadersFound = Marshal.ReadInt32(ptr);
                ptr = new IntPtr(ptr.ToInt64() + INT_SIZE);
                // A count of zero or less leaves reader_entry null instead of an empty array.
                if (this.totalReadersFound > 0)
                {
                    // One managed entry per reported reader; slots beyond the count are never
                    // read.
                    reader_entry = new ReaderListEntry[totalReadersFound];
                    for (int i = 0; i < totalReadersFound; i++)
                    {
                        reader_entry[i] = new ReaderListEntry();
                        reader_entry[i].UnBlit(ptr);
                        ptr = new IntPtr(ptr.ToInt64() + reader_entry[i].MarshalSize());
                    }
                }
                else
                {
                    this.reader_entry = null;
                }
                return true;
            }
        }

        /// <summary>
        /// Private raw entry point; callers go through STListReaders, which allocates and parses
        /// the block.
        /// </summary>
        [DllImport("tci.dll", EntryPoint = "STListReaders")]
        private static extern FingerPrintUsb.STerrCodeEnum STListReadersDll(IntPtr p_ReaderList);
        /// <summary>
        /// Thin imports: the arguments and the status code are marshalled directly, with no managed
        /// buffering.
        /// </summary>
        [DllImport("tci.dll")]
        public static extern FingerPrintUsb.STerrCodeEnum STSelectReader(System.Int32 readernum);
        [DllImport("tci.dll")]
        public static extern FingerPrintUsb.STerrCodeEnum STInitialize(UInt32 hFingerPresent, UInt32 hFingerLeft);
        [DllImport("tci.dll")]
        public static extern FingerPrintUsb.STerrCodeEnum STOpen(ref FingerPrintUsb.SensorDescr SensorInfo);
        [DllImport("tci.dll")]
        public static extern FingerPrintUsb.STerrCodeEnum STClose();
        [DllImport("tci.dll")]
        public static extern FingerPrintUsb.STerrCodeEnum STTerminate();
        [DllImport("tci.dll")]
        public static extern FingerPrintUsb.STerrCodeEnum STSetWindow(int X0, int Y0, int X, int Y, int IncX, int IncY);

        /// <summary>
        /// Private raw import; the public STGrab below stages the managed array in unmanaged memory
        /// for it.
        /// </summary>
        [DllImport("tci.dll", EntryPoint = "STGrab")]
        private static extern FingerPrintUsb.STerrCodeEnum STGrabDll(IntPtr Buffer, UInt32 BufferSize);
        /// <summary>
        /// Buffer must hold at least BufferSize bytes, because both copy loops index it up to
        /// BufferSize - 1. Its contents are copied in before the call, and the whole block is
        /// copied back afterwards whatever status the library returns.
        /// </summary>
        public static FingerPrintUsb.STerrCodeEnum STGrab(ref System.Byte[] Buffer, UInt32 BufferSize)
        {
            FingerPrintUsb.STerrCodeEnum rc;
            IntPtr pDllBuffer = IntPtr.Zero;
            IntPtr temp_ptr;
            // The allocation takes an int, so BufferSize has to stay within int range.
            pDllBuffer = Marshal.AllocHGlobal((int)BufferSize);
            if (pDllBuffer == IntPtr.Zero)
            {
                rc = FingerPrintUsb.STerrCodeEnum.STERR_ERROR;
            }
            else
            {
                temp_ptr = pDllBuffer;
                // Copies in byte by byte, so the library starts from the caller's current contents
                // rather than from uninitialised memory.
                for (UInt32 i = 0; i < BufferSize; i++)
                {
                    Marshal.WriteByte(temp_ptr, Buffer[i]);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }

                // The library gets only the block and its length; anything it writes there reaches
                // the caller through the copy-back below.
                rc = STGrabDll(pDllBuffer, BufferSize);

                // Copy-back runs even when rc is an error code, so Buffer then holds whatever the
                // block contains.
                temp_ptr = pDllBuffer;
                for (UInt32 i = 0; i < BufferSize; i++)
                {
                    Buffer[i] = Marshal.ReadByte(temp_ptr);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }
            }

            // Freed after the copy-back on every path where the allocation succeeded.
            if (pDllBuffer != IntPtr.Zero)
                Marshal.FreeHGlobal(pDllBuffer);

            return rc;
        }

        [DllImport("tci.dll", EntryPoint = "STGrabBestSett")]
        private static extern FingerPrintUsb.STerrCodeEnum STGrabBestSettDll(IntPtr Buffer, UInt32 BufferSize);
        /// <summary>
        /// Same staging as STGrab: BufferSize bytes copied in, the library called, the same bytes
        /// copied back and the block freed, whatever the status.
        /// </summary>
        public static FingerPrintUsb.STerrCodeEnum STGrabBestSett(ref System.Byte[] Buffer, uint BufferSize)
        {
            FingerPrintUsb.STerrCodeEnum rc;
            IntPtr pDllBuffer = IntPtr.Zero;
            IntPtr temp_ptr;
            pDllBuffer = Marshal.AllocHGlobal((int)BufferSize);
            if (pDllBuffer == IntPtr.Zero)
            {
                rc = FingerPrintUsb.STerrCodeEnum.STERR_ERROR;
            }
            else
            {
                temp_ptr = pDllBuffer;
                for (UInt32 i = 0; i < BufferSize; i++)
                {
                    Marshal.WriteByte(temp_ptr, Buffer[i]);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }

                rc = STGrabBestSettDll(pDllBuffer, BufferSize);

                temp_ptr = pDllBuffer;
                for (UInt32 i = 0; i < BufferSize; i++)
                {
                    Buffer[i] = Marshal.ReadByte(temp_ptr);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }
            }
            if (pDllBuffer != IntPtr.Zero)
                Marshal.FreeHGlobal(pDllBuffer);

            return rc;
        }

        [DllImport("tci.dll", EntryPoint = "STGrabSelSett")]
        private static extern FingerPrintUsb.STerrCodeEnum STGrabSelSettDll(IntPtr Buffer, UInt32 BufferSize, int SelSett);
        /// <summary>
        /// Same staging as STGrab, with SelSett passed through to the library unchanged.
        /// </summary>
        public static FingerPrintUsb.STerrCodeEnum STGrabSelSett(ref System.Byte[] Buffer, uint BufferSize, int SelSett)
        {
            FingerPrintUsb.STerrCodeEnum rc;
            IntPtr pDllBuffer = IntPtr.Zero;
            IntPtr temp_ptr;
            pDllBuffer = Marshal.AllocHGlobal((int)BufferSize);
            if (pDllBuffer == IntPtr.Zero)
            {
                rc = FingerPrintUsb.STerrCodeEnum.STERR_ERROR;
            }
            else
            {
                temp_ptr = pDllBuffer;
                for (UInt32 i = 0; i < BufferSize; i++)
                {
                    Marshal.WriteByte(temp_ptr, Buffer[i]);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }

                rc = STGrabSelSettDll(pDllBuffer, BufferSize, SelSett);

                temp_ptr = pDllBuffer;
                for (UInt32 i = 0; i < BufferSize; i++)
                {
                    Buffer[i] = Marshal.ReadByte(temp_ptr);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }
            }
            if (pDllBuffer != IntPtr.Zero)
                Marshal.FreeHGlobal(pDllBuffer);

            return rc;
        }

        [DllImport("tci.dll", EntryPoint = "STGrabMosaic")]
        private static extern FingerPrintUsb.STerrCodeEnum STGrabMosaicDll(IntPtr Buffer, UInt32 BufferSize);
        /// <summary>
        /// Same staging as STGrab, around the STGrabMosaic entry point.
        /// </summary>
        public static FingerPrintUsb.STerrCodeEnum STGrabMosaic(ref System.Byte[] Buffer, uint BufferSize)
        {
            FingerPrintUsb.STerrCodeEnum rc;
            IntPtr pDllBuffer = IntPtr.Zero;
            IntPtr temp_ptr;
            pDllBuffer = Marshal.AllocHGlobal((int)BufferSize);
            if (pDllBuffer == IntPtr.Zero)
            {
                rc = FingerPrintUsb.STerrCodeEnum.STERR_ERROR;
            }
            else
            {
                temp_ptr = pDllBuffer;
                for (UInt32 i = 0; i < BufferSize; i++)
                {
                    Marshal.WriteByte(temp_ptr, Buffer[i]);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }

                rc = STGrabMosaicDll(pDllBuffer, BufferSize);

                temp_ptr = pDllBuffer;
                for (UInt32 i = 0; i < BufferSize; i++)
                {
                    Buffer[i] = Marshal.ReadByte(temp_ptr);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }
            }
            if (pDllBuffer != IntPtr.Zero)
                Marshal.FreeHGlobal(pDllBuffer);

            return rc;
        }

        [DllImport("tci.dll", EntryPoint = "STImageQuality")]
        private static extern FingerPrintUsb.STerrCodeEnum STImageQualityDll(IntPtr Buffer, UInt32 BufferSize);
        /// <summary>
        /// Same staging as STGrab: the library receives the caller's bytes, and whatever the block
        /// holds afterwards is copied back.
        /// </summary>
        public static FingerPrintUsb.STerrCodeEnum STImageQuality(ref System.Byte[] Buffer, uint BufferSize)
        {
            FingerPrintUsb.STerrCodeEnum rc;
            IntPtr pDllBuffer = IntPtr.Zero;
            IntPtr temp_ptr;
            pDllBuffer = Marshal.AllocHGlobal((int)BufferSize);
            if (pDllBuffer == IntPtr.Zero)
            {
                rc = FingerPrintUsb.STerrCodeEnum.STERR_ERROR;
            }
            else
            {
                temp_ptr = pDllBuffer;
                for (UInt32 i = 0; i < BufferSize; i++)
                {
                    Marshal.WriteByte(temp_ptr, Buffer[i]);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }

                rc = STImageQualityDll(pDllBuffer, BufferSize);

                temp_ptr = pDllBuffer;
                for (UInt32 i = 0; i < BufferSize; i++)
                {
                    Buffer[i] = Marshal.ReadByte(temp_ptr);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }
            }
            if (pDllBuffer != IntPtr.Zero)
                Marshal.FreeHGlobal(pDllBuffer);

            return rc;
        }

        /// <summary>
        /// Unlike most raw imports here, STGrabNFDDll is public, so it can also be called directly
        /// with a pointer the caller manages.
        /// </summary>
        [DllImport("tci.dll", EntryPoint = "STGrabNFD")]
        public static extern FingerPrintUsb.STerrCodeEnum STGrabNFDDll(IntPtr Buffer, UInt32 BufferSize);
        /// <summary>
        /// Same staging as STGrab, around STGrabNFDDll.
        /// </summary>
        public static FingerPrintUsb.STerrCodeEnum STGrabNFD(ref System.Byte[] Buffer, uint BufferSize)
        {
            FingerPrintUsb.STerrCodeEnum rc;
            IntPtr pDllBuffer = IntPtr.Zero;
            IntPtr temp_ptr;
            pDllBuffer = Marshal.AllocHGlobal((int)BufferSize);
            if (pDllBuffer == IntPtr.Zero)
            {
                rc = FingerPrintUsb.STerrCodeEnum.STERR_ERROR;
            }
            else
            {
                temp_ptr = pDllBuffer;
                for (UInt32 i = 0; i < BufferSize; i++)
                {
                    Marshal.WriteByte(temp_ptr, Buffer[i]);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }

                rc = STGrabNFDDll(pDllBuffer, BufferSize);

                temp_ptr = pDllBuffer;
                for (UInt32 i = 0; i < BufferSize; i++)
                {
                    Buffer[i] = Marshal.ReadByte(temp_ptr);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }
            }
            if (pDllBuffer != IntPtr.Zero)
                Marshal.FreeHGlobal(pDllBuffer);

            return rc;
        }

        /// <summary>
        /// Public raw import, like STGrabNFDDll.
        /// </summary>
        [DllImport("tci.dll", EntryPoint = "STGrabBestSettNFD")]
        public static extern FingerPrintUsb.STerrCodeEnum STGrabBestSettNFDDll(IntPtr Buffer, UInt32 BufferSize);
        /// <summary>
        /// Same staging as STGrab, around STGrabBestSettNFDDll.
        /// </summary>
        public static FingerPrintUsb.STerrCodeEnum STGrabBestSettNFD(ref System.Byte[] Buffer, uint BufferSize)
        {
            FingerPrintUsb.STerrCodeEnum rc;
            IntPtr pDllBuffer = IntPtr.Zero;
            IntPtr temp_ptr;
            pDllBuffer = Marshal.AllocHGlobal((int)BufferSize);
            if (pDllBuffer == IntPtr.Zero)
            {
                rc = FingerPrintUsb.STerrCodeEnum.STERR_ERROR;
            }
            else
            {
                temp_ptr = pDllBuffer;
                for (UInt32 i = 0; i < BufferSize; i++)
                {
                    Marshal.WriteByte(temp_ptr, Buffer[i]);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }

                rc = STGrabBestSettNFDDll(pDllBuffer, BufferSize);

                temp_ptr = pDllBuffer;
                for (UInt32 i = 0; i < BufferSize; i++)
                {
                    Buffer[i] = Marshal.ReadByte(temp_ptr);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }
            }
            if (pDllBuffer != IntPtr.Zero)
                Marshal.FreeHGlobal(pDllBuffer);

            return rc;
        }

        [DllImport("tci.dll", EntryPoint = "STImage508DPITo500DPI")]
        private static extern FingerPrintUsb.STerrCodeEnum STImage508DPITo500DPIDll(IntPtr inBuffer, int iWidth, int iHeight, IntPtr outBuffer, ref int outWidth, ref int outHeight);
        /// <summary>
        /// Both native blocks are inWidth*inHeight bytes. The library reports the output dimensions
        /// through outWidth and outHeight, and exactly outWidth*outHeight bytes are then copied
        /// into outBuffer, which must be at least that long. For a 256 by 360 input, each block is
        /// 92160 bytes.
        /// </summary>
        public static FingerPrintUsb.STerrCodeEnum STImage508DPITo500DPI(ref System.Byte[] inBuffer, int inWidth, int inHeight, ref System.Byte[] outBuffer, ref int outWidth, ref int outHeight)
        {
            FingerPrintUsb.STerrCodeEnum rc;
            IntPtr pDllBuffer_in = IntPtr.Zero;
            IntPtr pDllBuffer_out = IntPtr.Zero;
            IntPtr temp_ptr;
            pDllBuffer_in = Marshal.AllocHGlobal(inWidth * inHeight);
            pDllBuffer_out = Marshal.AllocHGlobal(inWidth * inHeight);
            if ((pDllBuffer_in == IntPtr.Zero) || (pDllBuffer_out == IntPtr.Zero))
            {
                rc = FingerPrintUsb.STerrCodeEnum.STERR_ERROR;
            }
            else
            {
                temp_ptr = pDllBuffer_in;
                // inBuffer must hold at least inWidth*inHeight bytes; the loop copies exactly that
                // many.
                for (UInt32 i = 0; i < (inWidth * inHeight); i++)
                {
                    Marshal.WriteByte(temp_ptr, inBuffer[i]);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }

                // outWidth and outHeight are passed by reference, so the values the library leaves
                // in them decide how much the loop below copies.
                rc = STImage508DPITo500DPIDll(pDllBuffer_in, inWidth, inHeight, pDllBuffer_out, ref outWidth, ref outHeight);

                temp_ptr = pDllBuffer_out;
                // Reads back from the output block using the reported dimensions, whatever rc is.
                for (UInt32 i = 0; i < (outWidth * outHeight); i++)
                {
                    outBuffer[i] = Marshal.ReadByte(temp_ptr);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }
            }
            // Both blocks are released together inside this one check.
            if (pDllBuffer_in != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pDllBuffer_in);
                Marshal.FreeHGlobal(pDllBuffer_out);
            }

            return rc;
        }
        [DllImport("tci.dll")]
        public static extern FingerPrintUsb.STerrCodeEnum STInitSensorPar(int data);
        [DllImport("tci.dll")]
        public static extern FingerPrintUsb.STerrCodeEnum STGetBestSett();

        /// <summary>
        /// Public raw import, like the NFD ones.
        /// </summary>
        [DllImport("tci.dll", EntryPoint = "STCheckLatent")]
        public static extern FingerPrintUsb.STerrCodeEnum STCheckLatentDll(IntPtr Buffer, UInt32 BufferSize);
        /// <summary>
        /// Same staging as STGrab: BufferSize bytes copied in, the call made, the same bytes copied
        /// back, then the block freed.
        /// </summary>
        public static FingerPrintUsb.STerrCodeEnum STCheckLatent(ref System.Byte[] Buffer, UInt32 BufferSize)
        {
            FingerPrintUsb.STerrCodeEnum rc;
            IntPtr pDllBuffer = IntPtr.Zero;
            IntPtr temp_ptr;
            pDllBuffer = Marshal.AllocHGlobal((int)BufferSize);
            if (pDllBuffer == IntPtr.Zero)
            {
                rc = FingerPrintUsb.STerrCodeEnum.STERR_ERROR;
            }
            else
            {
                temp_ptr = pDllBuffer;
                for (UInt32 i = 0; i < BufferSize; i++)
                {
                    Marshal.WriteByte(temp_ptr, Buffer[i]);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }
                rc = STCheckLatentDll(pDllBuffer, BufferSize);
                temp_ptr = pDllBuffer;
                for (UInt32 i = 0; i < BufferSize; i++)
                {
                    Buffer[i] = Marshal.ReadByte(temp_ptr);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }
            }
            if (pDllBuffer != IntPtr.Zero)
                Marshal.FreeHGlobal(pDllBuffer);

            return rc;
        }

        [DllImport("tci.dll", EntryPoint = "STCheckLatentEx")]
        public static extern FingerPrintUsb.STerrCodeEnum STCheckLatentExDll(IntPtr Buffer, UInt32 BufferSize, int LATENT);
        /// <summary>
        /// Same staging as STCheckLatent, with LATENT passed to the library unchanged.
        /// </summary>
        public static FingerPrintUsb.STerrCodeEnum STCheckLatentEx(ref System.Byte[] Buffer, UInt32 BufferSize, int LATENT)
        {
            FingerPrintUsb.STerrCodeEnum rc;
            IntPtr pDllBuffer = IntPtr.Zero;
            IntPtr temp_ptr;
            pDllBuffer = Marshal.AllocHGlobal((int)BufferSize);
            if (pDllBuffer == IntPtr.Zero)
            {
                rc = FingerPrintUsb.STerrCodeEnum.STERR_ERROR;
            }
            else
            {
                temp_ptr = pDllBuffer;
                for (UInt32 i = 0; i < BufferSize; i++)
                {
                    Marshal.WriteByte(temp_ptr, Buffer[i]);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }
                rc = STCheckLatentExDll(pDllBuffer, BufferSize, LATENT);
                temp_ptr = pDllBuffer;
                for (UInt32 i = 0; i < BufferSize; i++)
                {
                    Buffer[i] = Marshal.ReadByte(temp_ptr);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }
            }
            if (pDllBuffer != IntPtr.Zero)
                Marshal.FreeHGlobal(pDllBuffer);

            return rc;
        }

        [DllImport("tci.dll", EntryPoint = "STAuthentify")]
        private static extern FingerPrintUsb.STerrCodeEnum STAuthentifyDll(IntPtr AlgoID, IntPtr PassPhrase);
        /// <summary>
        /// Each argument is staged in its own 16-byte native block. The copy loops run over each
        /// array's own length, so both arrays must be at most 16 bytes. After the call, both blocks
        /// are copied back into the arrays whatever the status.
        /// </summary>
        public static FingerPrintUsb.STerrCodeEnum STAuthentify(ref System.Byte[] AlgoID, ref System.Byte[] PassPhrase)
        {
            FingerPrintUsb.STerrCodeEnum rc;
            IntPtr pDllPassPhrase = IntPtr.Zero;
            IntPtr temp_ptr;
            IntPtr pDllAlgoID = IntPtr.Zero;

            // PassPhrase is allocated and filled first; if the AlgoID allocation then fails, the
            // call is skipped and this block is still freed at the end.
            pDllPassPhrase = Marshal.AllocHGlobal(16);
            if (pDllPassPhrase == IntPtr.Zero)
            {
                rc = FingerPrintUsb.STerrCodeEnum.STERR_ERROR;
            }
            else
            {
                temp_ptr = pDllPassPhrase;
                for (UInt32 i = 0; i < PassPhrase.Length; i++)
                {
                    Marshal.WriteByte(temp_ptr, PassPhrase[i]);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }

                pDllAlgoID = Marshal.AllocHGlobal(16);
                if (pDllAlgoID == IntPtr.Zero)
                {
                    rc = FingerPrintUsb.STerrCodeEnum.STERR_ERROR;
                }
                else
                {
                    IntPtr pDllAlgoID2 = pDllAlgoID;
                    for (UInt32 i = 0; i < AlgoID.Length; i++)
                    {
                        Marshal.WriteByte(pDllAlgoID2, AlgoID[i]);
                        pDllAlgoID2 = new IntPtr(pDllAlgoID2.ToInt64() + 1);
                    }

                    // The arguments go in the order AlgoID, then PassPhrase, which is the reverse
                    // of the allocation order.
                    rc = STAuthentifyDll(pDllAlgoID, pDllPassPhrase);

                    temp_ptr = pDllPassPhrase;
                    for (UInt32 i = 0; i < PassPhrase.Length; i++)
                    {
                        PassPhrase[i] = Marshal.ReadByte(temp_ptr);
                        temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                    }
                    pDllAlgoID2 = pDllAlgoID;
                    for (UInt32 i = 0; i < AlgoID.Length; i++)
                    {
                        AlgoID[i] = Marshal.ReadByte(pDllAlgoID2);
                        pDllAlgoID2 = new IntPtr(pDllAlgoID2.ToInt64() + 1);
                    }
                }
            }

            // Each block is freed on its own check, so a partial allocation still releases what
            // was obtained.
            if (pDllPassPhrase != IntPtr.Zero)
                Marshal.FreeHGlobal(pDllPassPhrase);

            if (pDllAlgoID != IntPtr.Zero)
                Marshal.FreeHGlobal(pDllAlgoID);

            return rc;
        }

        [DllImport("tci.dll", EntryPoint = "STGetTCIRevision")]
        public static extern FingerPrintUsb.STerrCodeEnum STGetTCIRevisionDll(IntPtr i_pTCIRev, IntPtr i_szDesc, int DescBufSize);
        /// <summary>
        /// Nothing is copied in: the library receives an uninitialised DescBufSize-byte description
        /// block and a 255-byte revision block. Afterwards DescBufSize bytes go into i_szDesc and
        /// only the first 3 bytes into i_pTCIRev, so the arrays must be at least that long.
        /// </summary>
        public static FingerPrintUsb.STerrCodeEnum STGetTCIRevision(ref System.Byte[] i_pTCIRev, ref System.Byte[] i_szDesc, int DescBufSize)
        {
            FingerPrintUsb.STerrCodeEnum rc;
            IntPtr pDll_i_szDesc = IntPtr.Zero;
            IntPtr pDll_i_pTCIRev = IntPtr.Zero;
            IntPtr temp_ptr;

            pDll_i_szDesc = Marshal.AllocHGlobal(DescBufSize);
            pDll_i_pTCIRev = Marshal.AllocHGlobal(255);

            if (pDll_i_szDesc == IntPtr.Zero)
            {
                rc = FingerPrintUsb.STerrCodeEnum.STERR_ERROR;
            }
            else if (pDll_i_pTCIRev == IntPtr.Zero)
            {
                rc = FingerPrintUsb.STerrCodeEnum.STERR_ERROR;
            }
            else
            {
                // DescBufSize is passed along with the description block and matches the size
                // allocated above.
                rc = STGetTCIRevisionDll(pDll_i_pTCIRev, pDll_i_szDesc, DescBufSize);

                temp_ptr = pDll_i_szDesc;
                for (int i = 0; i < DescBufSize; i++)
                {
                    i_szDesc[i] = Marshal.ReadByte(temp_ptr);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }
                temp_ptr = pDll_i_pTCIRev;
                // Only 3 of the 255 revision bytes are returned to the caller.
                for (int i = 0; i < 3; i++)
                {
                    i_pTCIRev[i] = Marshal.ReadByte(temp_ptr);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }
            }

            // Both blocks are freed independently, which also covers one allocation succeeding
            // while the other fails.
            if (pDll_i_szDesc != IntPtr.Zero)
                Marshal.FreeHGlobal(pDll_i_szDesc);
            if (pDll_i_pTCIRev != IntPtr.Zero)
                Marshal.FreeHGlobal(pDll_i_pTCIRev);
            return rc;
        }

        [DllImport("tci.dll")]
        public static extern FingerPrintUsb.STerrCodeEnum STResetDevice();
        /// <summary>
        /// Returns a plain int rather than a status code, as STGetTotalSettings also does.
        /// </summary>
        [DllImport("tci.dll")]
        public static extern int STGetCurrentSetting();

        /// <summary>
        /// TCLevel is passed by reference, so the library can write a value back into it.
        /// </summary>
        [DllImport("tci.dll")]
        public static extern FingerPrintUsb.STerrCodeEnum STQueryDevice(ref UInt32 TCLevel);
        [DllImport("tci.dll")]
        public static extern int STGetTotalSettings();
        /// <summary>
        /// Takes a raw pointer, so callers need an unsafe context and must provide the target
        /// memory themselves; apnSize is passed by reference, so the library can both read and
        /// write it.
        /// </summary>
        [DllImport("tci.dll")]
        public static unsafe extern FingerPrintUsb.STerrCodeEnum STGetEntropy(void* apEntropy, ref System.Int32 apnSize);
        // sensor low-power state management
        [DllImport("tci.dll")]
        public static extern FingerPrintUsb.ChipStatus STGetChipState();
        /// <summary>
        /// STGetChipState above is declared to return a ChipStatus instead of an STerrCodeEnum; a
        /// value other than SLEEP_MODE or IMAGING_MODE would still be stored in the enum without a
        /// check.
        /// </summary>
        [DllImport("tci.dll")]
        public static extern FingerPrintUsb.STerrCodeEnum STSetChipState(FingerPrintUsb.ChipStatus state);

        // reading and writing to the appfield on the sensor
        [DllImport("tci.dll")]
        public static extern FingerPrintUsb.STerrCodeEnum STReadAppReg(ref int Data);
        /// <summary>
        /// STReadAppReg above takes Data by reference so the value can come back; this write
        /// counterpart takes it by value.
        /// </summary>
        [DllImport("tci.dll")]
        public static extern FingerPrintUsb.STerrCodeEnum STWriteAppReg(int Data);
        // Calibration
        [DllImport("tci.dll", EntryPoint = "STSensorTest")]
        private static extern FingerPrintUsb.STerrCodeEnum STSensorTestDll(IntPtr Repair_data);
        /// <summary>
        /// Sizes a block with Repair_data.MarshalSize (4138 bytes), which also resets Repair_data's
        /// BadPixels and GainOffset. It then lets the library fill the block and parses it into
        /// Repair_data only on STERR_OK. The parameter is not ref, so results reach the caller only
        /// through the object passed in.
        /// </summary>
        public static FingerPrintUsb.STerrCodeEnum STSensorTest(FingerPrintUsb.RepairDataStruct Repair_data)
        {
            FingerPrintUsb.STerrCodeEnum rc;
            IntPtr pDllStruct;
            int iMarshalSize = Repair_data.MarshalSize();
            pDllStruct = Marshal.AllocCoTaskMem(iMarshalSize);
            rc = STSensorTestDll(pDllStruct);
            // On failure the block is freed without parsing, so BadRow, BadCol and Gradient keep
            // their previous values.
            if (rc == FingerPrintUsb.STerrCodeEnum.STERR_OK)
            {
                if (Repair_data == null)
                {
                    Repair_data = new FingerPrintUsb.RepairDataStruct();
                }
                Repair_data.UnBlit(pDllStruct);
            }
            // Freed after parsing on every path; by then all values have been copied into managed
            // arrays and objects.
            Marshal.FreeCoTaskMem(pDllStruct);
            return rc;
        }

        // OEM-specific reading and writing
        [DllImport("tci.dll", EntryPoint = "STReadOEMField")]
        private static extern FingerPrintUsb.STerrCodeEnum STReadOEMFieldDll(IntPtr buffer, int flags);
        /// <summary>
        /// The library fills a 64-byte block, and up to 64 bytes of it are copied into the
        /// caller's array. Nothing is copied in before the call.
        /// </summary>
        public static FingerPrintUsb.STerrCodeEnum STReadOEMField(ref System.Byte[] buffer, int flags)
        {
            FingerPrintUsb.STerrCodeEnum rc;
            IntPtr pDllBuffer = IntPtr.Zero;
            IntPtr temp_ptr;

            // The field block is a fixed 64 bytes, regardless of buffer.Length.
            pDllBuffer = Marshal.AllocHGlobal(64);
            if (pDllBuffer == IntPtr.Zero)
            {
                rc = FingerPrintUsb.STerrCodeEnum.STERR_ERROR;
            }
            else
            {
                // flags is passed as a plain int, so OemFieldFlagEnum values must be cast to int
                // by the caller.
                rc = STReadOEMFieldDll(pDllBuffer, flags);

                temp_ptr = pDllBuffer;
                // Copies back even if rc is an error; a shorter buffer receives only its length,
                // for example 16 of the 64 bytes.
                for (int i = 0; i < buffer.Length && i < 64; i++)
                {
                    buffer[i] = Marshal.ReadByte(temp_ptr);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }
            }
            if (pDllBuffer != IntPtr.Zero)
                Marshal.FreeHGlobal(pDllBuffer);

            return rc;
        }

        [DllImport("tci.dll", EntryPoint = "STWriteOEMField")]
        private static extern FingerPrintUsb.STerrCodeEnum STWriteOEMFieldDll(IntPtr buffer, int flags);
        /// <summary>
        /// Copies up to 64 bytes of buffer into a 64-byte native block before writing. The bytes in
        /// the block beyond the array's length are never set.
        /// </summary>
        public static FingerPrintUsb.STerrCodeEnum STWriteOEMField(ref System.Byte[] buffer, int flags)
        {
            FingerPrintUsb.STerrCodeEnum rc;
            IntPtr pDllBuffer = IntPtr.Zero;
            IntPtr temp_ptr;

            pDllBuffer = Marshal.AllocHGlobal(64);
            if (pDllBuffer == IntPtr.Zero)
            {
                rc = FingerPrintUsb.STerrCodeEnum.STERR_ERROR;
            }
            else
            {
                temp_ptr = pDllBuffer;
                // A 10-byte buffer fills only the first 10 block bytes, and the library still
                // receives the whole 64-byte block.
                for (int i = 0; i < buffer.Length && i < 64; i++)
                {
                    Marshal.WriteByte(temp_ptr, buffer[i]);
                    temp_ptr = new IntPtr(temp_ptr.ToInt64() + 1);
                }

                // Nothing is copied back after the write, so the caller's array is unchanged.
                rc = STWriteOEMFieldDll(pDllBuffer, flags);
            }
            if (pDllBuffer != IntPtr.Zero)
                Marshal.FreeHGlobal(pDllBuffer);

            return rc;
        }
    }
}
