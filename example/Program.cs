/*
 * Runs one capture session through the FingerPrintUsb wrapper in the order the library needs:
 * initialize, list and select a reader, open it, grab, then close and terminate. The sensor
 * description that STOpen returns sizes the capture buffer. The grabbed image then goes through
 * the quality check and the 508-to-500 DPI conversion, and only the trimmed result is saved.
 */
using System;
using System.IO;
using FingerPrintUsbCS;

namespace FingerPrintUsbExample
{
    class Program
    {
        // Opens the first reader, grabs one image, checks its quality and writes it at 500 DPI
        // to finger500.raw. Every return code is printed.
        static void Main()
        {
            FingerPrintUsb.STerrCodeEnum rc;
            // Initialization has to come first: before it, listing readers and opening a sensor
            // report STERR_BAD_STATE.
            rc = FingerPrintUsb.STInitialize(0, 0);
            Console.WriteLine("STInitialize: " + rc);

            FingerPrintUsb.ReaderListStruct readers = new FingerPrintUsb.ReaderListStruct();
            rc = FingerPrintUsb.STListReaders(ref readers);
            Console.WriteLine("STListReaders: " + rc);
            if (rc == FingerPrintUsb.STerrCodeEnum.STERR_OK && readers.reader_entry != null)
            {
                foreach (FingerPrintUsb.ReaderListEntry entry in readers.reader_entry)
                {
                    Console.WriteLine("  bus " + entry.BUSID + ": " + entry.ManufactureString + ", " + entry.DeviceString + ", " + entry.FriendlyNameString);
                }
            }

            rc = FingerPrintUsb.STSelectReader(0);
            Console.WriteLine("STSelectReader(0): " + rc);
            FingerPrintUsb.SensorDescr sensor = new FingerPrintUsb.SensorDescr();
            rc = FingerPrintUsb.STOpen(ref sensor);
            Console.WriteLine("STOpen: " + rc + ", sensor " + sensor.SensorVersion + ", " + sensor.ImageWidth + " x " + sensor.ImageHeight);

            // One byte per pixel for the full frame, so 256 x 360 gives 92160 bytes.
            uint size = (uint)(sensor.ImageWidth * sensor.ImageHeight);
            byte[] image = new byte[size];
            rc = FingerPrintUsb.STGrab(ref image, size);
            Console.WriteLine("STGrab: " + rc);
            if (rc == FingerPrintUsb.STerrCodeEnum.STERR_OK)
            {
                rc = FingerPrintUsb.STImageQuality(ref image, size);
                Console.WriteLine("STImageQuality: " + rc);

                // Sized like the input, which is enough because the conversion only shrinks the
                // image: 256 x 360 becomes 251 x 354.
                byte[] image500 = new byte[size];
                int width500 = 0, height500 = 0;
                rc = FingerPrintUsb.STImage508DPITo500DPI(ref image, sensor.ImageWidth, sensor.ImageHeight, ref image500, ref width500, ref height500);
                Console.WriteLine("STImage508DPITo500DPI: " + rc + ", " + width500 + " x " + height500);
                if (rc == FingerPrintUsb.STerrCodeEnum.STERR_OK)
                {
                    // Only the first width500 * height500 bytes hold the converted image, 88854
                    // for a 251 x 354 result, so the slice drops the unused tail.
                    File.WriteAllBytes("finger500.raw", image500[..(width500 * height500)]);
                    Console.WriteLine("  written to finger500.raw");
                }
            }

            // Reached whatever the grab returned, so the session is closed before the library is
            // terminated.
            rc = FingerPrintUsb.STClose();
            Console.WriteLine("STClose: " + rc);
            rc = FingerPrintUsb.STTerminate();
            Console.WriteLine("STTerminate: " + rc);
        }
    }
}
