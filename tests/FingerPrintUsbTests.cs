/*
 * Tests the FingerPrintUsb wrapper against the native library it calls, checking exact return
 * codes and exact pixel bytes. A test puts a finger on the sensor by writing finger.raw, one byte
 * per pixel row by row, which the library reads at each grab. Deleting the file leaves the sensor
 * empty, so grabs then report STERR_NO_FINGER. xUnit makes a new instance for every test, so each
 * test starts with no finger and ends with the library terminated. The expected arrays encode the
 * library's rules, mainly that setting k shifts every pixel by (k - 4) * 16, clamped to 0..255.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static FingerPrintUsbCS.FingerPrintUsb.STerrCodeEnum;

// The stand-in tci.dll keeps one state per process and reads the shared finger.raw.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FingerPrintUsbCS.Tests
{
    public class FingerPrintUsbTests : IDisposable
    {
        const int Width = FingerPrintUsb.XMAX;
        const int Pixels = FingerPrintUsb.XMAX * FingerPrintUsb.YMAX;

        /// <summary>
        /// With finger.raw removed, no finger is present until a test calls Finger.
        /// </summary>
        public FingerPrintUsbTests()
        {
            File.Delete("finger.raw");
        }

        public void Dispose()
        {
            // Terminating after every test keeps the per-process library state out of the next
            // test; it also runs for tests that never initialized.
            FingerPrintUsb.STTerminate();
            File.Delete("finger.raw");
        }

        static void Open()
        {
            // Both calls must succeed before any grab or device call in the tests below.
            Assert.Equal(STERR_OK, FingerPrintUsb.STInitialize(0, 0));
            FingerPrintUsb.SensorDescr sensor = new FingerPrintUsb.SensorDescr();
            Assert.Equal(STERR_OK, FingerPrintUsb.STOpen(ref sensor));
        }

        // Puts a finger on the sensor: finger.raw with pixel(x, y) row by row.
        static byte[] Finger(Func<int, int, int> pixel)
        {
            byte[] raw = new byte[Pixels];
            for (int i = 0; i < Pixels; i++)
                raw[i] = (byte)pixel(i % Width, i / Width);
            // The cast to byte wraps rather than clamps, so 40 * x + y at (7, 0) gives 280, stored
            // as 24.
            File.WriteAllBytes("finger.raw", raw);
            return raw;
        }

        static byte Clamp(int v)
        {
            // Matches the library's saturation when a setting shifts pixels, e.g. 250 + 48 becomes
            // 255 while 255 - 64 is 191.
            return (byte)Math.Clamp(v, 0, 255);
        }

        [Fact]
        public void ListReaders()
        {
            FingerPrintUsb.ReaderListStruct list = new FingerPrintUsb.ReaderListStruct();
            // A sentinel value: a call rejected for bad state must leave the caller's list
            // unchanged.
            list.totalReadersFound = 7;
            Assert.Equal(STERR_BAD_STATE, FingerPrintUsb.STListReaders(ref list));
            Assert.Equal(7, list.totalReadersFound);

            FingerPrintUsb.STInitialize(0, 0);
            Assert.Equal(STERR_OK, FingerPrintUsb.STListReaders(ref list));
            Assert.Equal(2, list.totalReadersFound);
            for (int i = 0; i < 2; i++)
            {
                FingerPrintUsb.ReaderListEntry entry = list.reader_entry[i];
                Assert.Equal(i + 1, entry.BUSID);
                Assert.Equal("Stand-in", entry.ManufactureString);
                Assert.Equal("TCI stand-in sensor", entry.DeviceString);
                Assert.Equal("Fingerprint reader " + (i + 1), entry.FriendlyNameString);
            }

            // A null list passed by ref comes back allocated and filled.
            list = null;
            Assert.Equal(STERR_OK, FingerPrintUsb.STListReaders(ref list));
            Assert.Equal(2, list.totalReadersFound);
        }

        [Fact]
        public void SelectReaderAndOpenSession()
        {
            FingerPrintUsb.STInitialize(0, 0);
            // With two readers found, index 5 is out of range and index 1 is accepted.
            Assert.Equal(STERR_BADPARAMETER, FingerPrintUsb.STSelectReader(5));
            Assert.Equal(STERR_OK, FingerPrintUsb.STSelectReader(1));
            FingerPrintUsb.SensorDescr sensor = new FingerPrintUsb.SensorDescr();
            Assert.Equal(STERR_OK, FingerPrintUsb.STOpen(ref sensor));
            Assert.Equal(FingerPrintUsb.SensorVersionEnum.S1C_SENSOR, sensor.SensorVersion);
            Assert.Equal(256, sensor.ImageWidth);
            Assert.Equal(360, sensor.ImageHeight);
            Assert.Equal(STERR_OK, FingerPrintUsb.STClose());
            Assert.Equal(STERR_OK, FingerPrintUsb.STTerminate());
            // After STTerminate the session is gone, so opening again needs a new STInitialize.
            Assert.Equal(STERR_BAD_STATE, FingerPrintUsb.STOpen(ref sensor));
        }

        [Fact]
        public void GrabImage()
        {
            Open();
            byte[] raw = Finger((x, y) => x + y);
            byte[] image = new byte[Pixels];
            // A full-frame grab returns finger.raw byte for byte.
            Assert.Equal(STERR_OK, FingerPrintUsb.STGrab(ref image, Pixels));
            Assert.Equal(raw, image);

            // Columns 10, 12, 14 of rows 20, 23, 26.
            Assert.Equal(STERR_OK, FingerPrintUsb.STSetWindow(10, 20, 5, 7, 2, 3));
            byte[] frame = new byte[9];
            Assert.Equal(STERR_OK, FingerPrintUsb.STGrab(ref frame, 9));
            // With pixel x + y, the first sample is 10 + 20 = 30 and the last is 14 + 26 = 40;
            // nine samples need nine bytes, so a size of 8 fails.
            Assert.Equal(new byte[] { 30, 32, 34, 33, 35, 37, 36, 38, 40 }, frame);
            Assert.Equal(STERR_BUFFER_TOO_SMALL, FingerPrintUsb.STGrab(ref frame, 8));

            File.Delete("finger.raw");
            Assert.Equal(STERR_NO_FINGER, FingerPrintUsb.STGrab(ref frame, 9));
            // The NFD variant skips the finger check and returns the empty sensor's frame, which
            // reads 255 everywhere.
            Assert.Equal(STERR_OK, FingerPrintUsb.STGrabNFD(ref frame, 9));
            Assert.All(frame, b => Assert.Equal(255, b));
        }

        [Fact]
        public void GrabWithSettings()
        {
            Open();
            // Mean 80, so setting 7 (+48) brings the mean to 128.
            byte[] raw = Finger((x, y) => 70 + x % 21);
            byte[] image = new byte[Pixels];
            Assert.Equal(8, FingerPrintUsb.STGetTotalSettings());
            // Settings run from 0 to 7, so 8 is rejected.
            Assert.Equal(STERR_BADPARAMETER, FingerPrintUsb.STInitSensorPar(8));
            Assert.Equal(STERR_OK, FingerPrintUsb.STInitSensorPar(2));
            Assert.Equal(2, FingerPrintUsb.STGetCurrentSetting());

            // The last argument applies setting 0 to this grab only: pixels drop by (0 - 4) * 16 =
            // 64, and the current setting stays 2.
            Assert.Equal(STERR_OK, FingerPrintUsb.STGrabSelSett(ref image, Pixels, 0));
            Assert.Equal(raw.Select(b => Clamp(b - 64)), image);
            Assert.Equal(2, FingerPrintUsb.STGetCurrentSetting());

            // The best setting becomes current, and STGrabBestSett picks it again even after
            // STInitSensorPar(4).
            Assert.Equal(STERR_OK, FingerPrintUsb.STGetBestSett());
            Assert.Equal(7, FingerPrintUsb.STGetCurrentSetting());
            FingerPrintUsb.STInitSensorPar(4);
            Assert.Equal(STERR_OK, FingerPrintUsb.STGrabBestSett(ref image, Pixels));
            Assert.Equal(7, FingerPrintUsb.STGetCurrentSetting());
            Assert.Equal(raw.Select(b => Clamp(b + 48)), image);

            // The empty sensor reads 255, nearest to 128 at setting 0.
            File.Delete("finger.raw");
            Assert.Equal(STERR_NO_FINGER, FingerPrintUsb.STGrabBestSett(ref image, Pixels));
            Assert.Equal(STERR_OK, FingerPrintUsb.STGrabBestSettNFD(ref image, Pixels));
            Assert.Equal(0, FingerPrintUsb.STGetCurrentSetting());
            // 255 - 64 = 191 in every pixel.
            Assert.All(image, b => Assert.Equal(191, b));
        }

        [Fact]
        public void GrabMosaic()
        {
            Open();
            byte[] raw = Finger((x, y) => 40 * x + y);
            // Eight window pixels, grabbed once for each of the 8 settings, fill 64 bytes one
            // frame after another, so 63 is too small.
            FingerPrintUsb.STSetWindow(0, 0, 4, 2, 1, 1);
            byte[] mosaic = new byte[64];
            Assert.Equal(STERR_BUFFER_TOO_SMALL, FingerPrintUsb.STGrabMosaic(ref mosaic, 63));
            Assert.Equal(STERR_OK, FingerPrintUsb.STGrabMosaic(ref mosaic, 64));
            // Frame k holds indices 0..3 and 256..259, the first four pixels of rows 0 and 1 in a
            // 256-wide frame, each shifted by (k - 4) * 16.
            byte[] expected = Enumerable.Range(0, 8).SelectMany(k =>
                new[] { 0, 1, 2, 3, 256, 257, 258, 259 }.Select(i => Clamp(raw[i] + (k - 4) * 16))).ToArray();
            Assert.Equal(expected, mosaic);
        }

        [Fact]
        public void ImageQuality()
        {
            // Strong alternating contrast passes, a narrow band around 100 counts as faint, and
            // values near 255 count as no finger; this check needs no open session.
            byte[] good = Enumerable.Range(0, 1000).Select(i => (byte)(i % 2 == 0 ? 40 : 200)).ToArray();
            byte[] faint = Enumerable.Range(0, 1000).Select(i => (byte)(100 + i % 5)).ToArray();
            byte[] empty = Enumerable.Range(0, 1000).Select(i => (byte)(250 + i % 6)).ToArray();
            Assert.Equal(STERR_OK, FingerPrintUsb.STImageQuality(ref good, 1000));
            Assert.Equal(STERR_FAINT_FINGER, FingerPrintUsb.STImageQuality(ref faint, 1000));
            Assert.Equal(STERR_NO_FINGER, FingerPrintUsb.STImageQuality(ref empty, 1000));
        }

        [Fact]
        public void Convert508To500Dpi()
        {
            byte[] input = Enumerable.Range(0, Pixels).Select(i => (byte)(i % 251)).ToArray();
            byte[] output = new byte[Pixels];
            int width = 0, height = 0;
            Assert.Equal(STERR_OK, FingerPrintUsb.STImage508DPITo500DPI(ref input, 256, 360, ref output, ref width, ref height));
            // Each side is scaled by 500/508 and truncated: 256 becomes 251 and 360 becomes 354.
            Assert.Equal(251, width);
            Assert.Equal(354, height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    Assert.Equal(input[(y * 508 / 500) * 256 + x * 508 / 500], output[y * width + x]);
        }

        [Fact]
        public void CheckLatentPrint()
        {
            Open();
            byte[] print = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            byte[] other = print.Select(b => (byte)(255 - b)).ToArray();
            // With nothing stored, a check cannot decide; LATENT_UPDATE_ONLY then stores the image
            // without checking it.
            Assert.Equal(STERR_NO_LATENT_INFO, FingerPrintUsb.STCheckLatentEx(ref print, 1000, FingerPrintUsb.LATENT_CHECK_ONLY));
            Assert.Equal(STERR_OK, FingerPrintUsb.STCheckLatentEx(ref print, 1000, FingerPrintUsb.LATENT_UPDATE_ONLY));
            Assert.Equal(STERR_LATENT_FINGERPRINT, FingerPrintUsb.STCheckLatentEx(ref print, 1000, FingerPrintUsb.LATENT_CHECK_ONLY));
            // The stored image has 1000 bytes, so a 999-byte check has nothing to compare against.
            Assert.Equal(STERR_NO_LATENT_INFO, FingerPrintUsb.STCheckLatentEx(ref print, 999, FingerPrintUsb.LATENT_CHECK_ONLY));
            // The inverted image differs from the stored one, so it is not reported as a latent
            // print.
            Assert.Equal(STERR_OK, FingerPrintUsb.STCheckLatentEx(ref other, 1000, FingerPrintUsb.LATENT_CHECK_ONLY));

            // STCheckLatent checks and then stores, which is why the second check of other reports
            // a latent print.
            Assert.Equal(STERR_LATENT_FINGERPRINT, FingerPrintUsb.STCheckLatent(ref print, 1000));
            Assert.Equal(STERR_OK, FingerPrintUsb.STCheckLatent(ref other, 1000));
            Assert.Equal(STERR_LATENT_FINGERPRINT, FingerPrintUsb.STCheckLatent(ref other, 1000));
        }

        [Fact]
        public void AuthentifyIsRefused()
        {
            byte[] algoId = { 1, 2, 3 };
            byte[] passPhrase = { 4, 5, 6, 7 };
            // The refusal leaves both buffers untouched.
            Assert.Equal(STERR_NOTAUTHORIZED, FingerPrintUsb.STAuthentify(ref algoId, ref passPhrase));
            Assert.Equal(new byte[] { 1, 2, 3 }, algoId);
            Assert.Equal(new byte[] { 4, 5, 6, 7 }, passPhrase);
        }

        [Fact]
        public void LibraryRevision()
        {
            byte[] revision = { 9, 9, 9 };
            byte[] description = new byte[32];
            // The description comes back zero-terminated inside the 32-byte buffer, so the text
            // ends at the first zero byte.
            Assert.Equal(STERR_OK, FingerPrintUsb.STGetTCIRevision(ref revision, ref description, 32));
            Assert.Equal(new byte[] { 1, 0, 0 }, revision);
            Assert.Equal("TCI stand-in", Encoding.ASCII.GetString(description, 0, Array.IndexOf(description, (byte)0)));
        }

        [Fact]
        public unsafe void Entropy()
        {
            Open();
            byte[] entropy = new byte[32];
            int size = 32;
            // STGetEntropy takes a raw pointer, so the array stays pinned across both calls.
            fixed (byte* p = entropy)
            {
                Assert.Equal(STERR_OK, FingerPrintUsb.STGetEntropy(p, ref size));
                Assert.Contains(entropy, b => b != 0);
                size = 0;
                Assert.Equal(STERR_BADPARAMETER, FingerPrintUsb.STGetEntropy(p, ref size));
            }
        }

        [Fact]
        public void ChipPowerState()
        {
            Open();
            Finger((x, y) => 100);
            byte[] image = new byte[Pixels];
            // While the chip sleeps, grabs fail with STERR_BAD_STATE until imaging mode is set
            // again.
            Assert.Equal(STERR_OK, FingerPrintUsb.STSetChipState(FingerPrintUsb.ChipStatus.SLEEP_MODE));
            Assert.Equal(FingerPrintUsb.ChipStatus.SLEEP_MODE, FingerPrintUsb.STGetChipState());
            Assert.Equal(STERR_BAD_STATE, FingerPrintUsb.STGrab(ref image, Pixels));
            Assert.Equal(STERR_OK, FingerPrintUsb.STSetChipState(FingerPrintUsb.ChipStatus.IMAGING_MODE));
            Assert.Equal(STERR_OK, FingerPrintUsb.STGrab(ref image, Pixels));
        }

        [Fact]
        public void AppRegisterAndOemFields()
        {
            Open();
            byte[] block = Enumerable.Range(1, 64).Select(i => (byte)i).ToArray();
            Assert.Equal(STERR_OK, FingerPrintUsb.STWriteOEMField(ref block, 3));
            // The application register shares storage with the first four bytes of OEM field 3,
            // which read back little-endian as 78 56 34 12.
            Assert.Equal(STERR_OK, FingerPrintUsb.STWriteAppReg(0x12345678));
            int data = 0;
            Assert.Equal(STERR_OK, FingerPrintUsb.STReadAppReg(ref data));
            Assert.Equal(0x12345678, data);

            byte[] read = new byte[64];
            Assert.Equal(STERR_OK, FingerPrintUsb.STReadOEMField(ref read, 3));
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }.Concat(block.Skip(4)), read);

            byte[] oem = Enumerable.Repeat((byte)100, 64).ToArray();
            Assert.Equal(STERR_OK, FingerPrintUsb.STWriteOEMField(ref oem, 2));
            // After field 2 is written, field 1 reads as the first 32 bytes of field 3 followed by
            // zeros. Field 2 reads as zeros followed by the second half of what was written. These
            // asserts fix how the fields overlap.
            Assert.Equal(STERR_OK, FingerPrintUsb.STReadOEMField(ref read, 1));
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }.Concat(block.Skip(4).Take(28)).Concat(new byte[32]), read);
            Assert.Equal(STERR_OK, FingerPrintUsb.STReadOEMField(ref read, 2));
            Assert.Equal(new byte[32].Concat(oem.Skip(32)), read);
            // Field numbers stop at 3.
            Assert.Equal(STERR_BADPARAMETER, FingerPrintUsb.STWriteOEMField(ref oem, 4));

            // Only 64 bytes go either way, whatever the array's length.
            byte[] longBlock = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            Assert.Equal(STERR_OK, FingerPrintUsb.STWriteOEMField(ref longBlock, 3));
            byte[] longRead = Enumerable.Repeat((byte)0xFF, 100).ToArray();
            Assert.Equal(STERR_OK, FingerPrintUsb.STReadOEMField(ref longRead, 3));
            // Bytes 64 onward of the read buffer keep their 0xFF.
            Assert.Equal(longBlock.Take(64).Concat(Enumerable.Repeat((byte)0xFF, 36)), longRead);
        }

        [Fact]
        public void SensorTest()
        {
            FingerPrintUsb.RepairDataStruct repair = new FingerPrintUsb.RepairDataStruct();
            // Before initialization nothing is filled in, so BadRow stays null.
            Assert.Equal(STERR_BAD_STATE, FingerPrintUsb.STSensorTest(repair));
            Assert.Null(repair.BadRow);

            Open();
            // Row 7 and column 30 dead, and three dead pixels elsewhere.
            byte[] raw = Finger((x, y) => y == 7 || x == 30 || (x, y) == (250, 10) || (x, y) == (5, 100) || (x, y) == (3, 200) ? 0 : 100 + (x + y) % 50);
            Assert.Equal(STERR_OK, FingerPrintUsb.STSensorTest(repair));
            // BadRow and BadCol mark each dead row and column with 1. Dead pixels off those lines
            // are listed separately, in the order asserted below.
            Assert.Equal(Enumerable.Range(0, 360).Select(y => y == 7 ? 1 : 0), repair.BadRow);
            Assert.Equal(Enumerable.Range(0, 256).Select(x => x == 30 ? 1 : 0), repair.BadCol);
            Assert.Equal(3, repair.BadPixels.NumBadPixels);
            Assert.Equal(new[] { (250, 10), (5, 100), (3, 200) }, repair.BadPixels.BadPixLst.Select(p => ((int)p.xcor, (int)p.ycor)));

            double mean = raw.Average(b => (double)b);
            // 149 and 0 are the largest and smallest values in this image. gain_pix is the
            // population standard deviation and offset_pix is the mean, both compared to six
            // decimal places.
            Assert.Equal(149, repair.GainOffset.gain_ro);
            Assert.Equal(0, repair.GainOffset.offset_ro);
            Assert.Equal(Math.Sqrt(raw.Average(b => (b - mean) * (b - mean))), repair.GainOffset.gain_pix, 6);
            Assert.Equal(mean, repair.GainOffset.offset_pix, 6);
            // Gradient holds each row's mean with integer division, e.g. 0 for the all-zero row 7.
            Assert.Equal(Enumerable.Range(0, 360).Select(y => raw.Skip(y * Width).Take(Width).Sum(b => b) / Width), repair.Gradient);
        }

        [Fact]
        public void ResetAndQueryDevice()
        {
            Open();
            byte[] raw = Finger((x, y) => x * y);
            uint level = 0;
            Assert.Equal(STERR_OK, FingerPrintUsb.STQueryDevice(ref level));
            Assert.Equal(6u, level);

            FingerPrintUsb.STSetWindow(0, 0, 10, 10, 2, 2);
            FingerPrintUsb.STInitSensorPar(1);
            // Reset restores setting 4, which shifts by (4 - 4) * 16 = 0, and the full-frame
            // window, so the grab returns finger.raw unchanged.
            Assert.Equal(STERR_OK, FingerPrintUsb.STResetDevice());
            Assert.Equal(4, FingerPrintUsb.STGetCurrentSetting());
            byte[] image = new byte[Pixels];
            Assert.Equal(STERR_OK, FingerPrintUsb.STGrab(ref image, Pixels));
            Assert.Equal(raw, image);
        }
    }
}
