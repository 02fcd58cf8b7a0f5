/*
 * Drives Fingerprint capture and control calls against a StubUnit, scripted by writing files into
 * it before Open hands back the fingerprint. CaptureSample results follow the touches.txt entries
 * in order, ControlUnit replies come from control-N.bin files, and FetchSampleData is fed a
 * MsgPacker packet through FetchSampleDataFunc so each unpacked field can be checked.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Torlanex.TestCore.MsgPack;
using Torlanex.Warpper;
using WinBioNET.Enums;
using Xunit;

namespace Torlanex.Tests.Warpper
{
    public class FingerprintCaptureTests
    {
        [Fact]
        public void CaptureSampleKeepsBadCapturesAndReportsOthersAsOk()
        {
            using (var unit = new StubUnit())
            {
                // Checked before any stub file is written or Open is called, so the shared
                // instance has no unit to capture from.
                Assert.Equal(CaptureSampleStatus.Error, Fingerprint.Instance.CaptureSample().CaptureStatus);
                // Only three touches are consumed below: alice gives Ok, bad gives
                // WINBIO_E_BAD_CAPTURE, alice gives Ok again, so CaptureSampleBegine itself takes
                // no touch.
                unit.Write("touches.txt", "alice", "bad", "alice", "alice");
                var fingerprint = unit.Open();

                Assert.Equal(WinBioErrorCode.Ok, fingerprint.CaptureSampleBegine());
                Assert.Equal(WinBioErrorCode.Ok, fingerprint.CaptureSample().OperationStatus);
                Assert.Equal(WinBioErrorCode.WINBIO_E_BAD_CAPTURE, fingerprint.CaptureSample().OperationStatus);
                Assert.Equal(WinBioErrorCode.Ok, fingerprint.CaptureSample().OperationStatus);
                Assert.Equal(WinBioErrorCode.Ok, fingerprint.CaptureSampleEnd());

                // IsFRRAFRTest is static, so it stays set for every later test in the same
                // process.
                Fingerprint.IsFRRAFRTest = true;
                fingerprint.FetchSampleDataFunc = action => null;
                Assert.Equal(WinBioErrorCode.None, fingerprint.CaptureSampleBegine());
            }
        }

        [Fact]
        public void ControlUnitReturnsTheReplyAndFailsWithout()
        {
            using (var unit = new StubUnit())
            {
                unit.Write("control-1.bin", new byte[] { 1, 2, 3 });
                unit.Write("control-2.bin", new byte[] { 4 }).Write("control-2.delay", "5000");
                var fingerprint = unit.Open();

                // The reply is the three scripted bytes zero-padded to 1024 (3 + 1021), and the
                // input is written to control-1.sent.
                Assert.Equal(WinBioErrorCode.Ok, fingerprint.ControlUnit(1, new byte[] { 9, 8 }, out byte[] reply));
                Assert.Equal(new byte[] { 1, 2, 3 }.Concat(new byte[1021]), reply);
                Assert.Equal(new byte[] { 9, 8 }, File.ReadAllBytes(unit.Path("control-1.sent")));

                // Empty input is rejected with ParameterError.
                Assert.Equal(WinBioErrorCode.ParameterError, fingerprint.ControlUnit(1, new byte[0], out reply));
                // A 200 ms timeout is shorter than the 5000 in control-2.delay, so the call gives
                // up with CaptureError and no reply.
                fingerprint.Timeout = TimeSpan.FromMilliseconds(200);
                Assert.Equal(WinBioErrorCode.CaptureError, fingerprint.ControlUnit(2, new byte[] { 1 }, out reply));
                Assert.Null(reply);
                // No control-3.bin exists, so the call fails and the reply stays null.
                Assert.NotEqual(WinBioErrorCode.Ok, fingerprint.ControlUnit(3, new byte[] { 1 }, out reply));
                Assert.Null(reply);
                // ControlUnitNoReply still writes its input, replacing the earlier control-1.sent
                // contents.
                Assert.Equal(WinBioErrorCode.Ok, fingerprint.ControlUnitNoReply(1, new byte[] { 7 }));
                Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(unit.Path("control-1.sent")));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FetchSampleDataUnpacksThePacket(bool preProcessor)
        {
            using (var unit = new StubUnit())
            using (var packer = new MsgPacker())
            {
                // A 20 by 15 image, 300 bytes, whose byte at index i is i truncated to a byte.
                var image = Enumerable.Range(0, 20 * 15).Select(i => (byte)i).ToArray();
                // Packet order: status, reject detail, width, height, quality, coverage, sample
                // size, image bytes, then three byte arrays.
                packer.Pack(0u);
                packer.Pack((uint)WinBioRejectDetail.SENSOR_MESSY_CONTACT_DETECTED);
                foreach (var value in new ushort[] { 20, 15, 80, 90 })
                {
                    packer.Pack(value);
                }
                packer.Pack((uint)image.Length);
                packer.PackBytes(image);
                packer.PackBytes(new byte[] { 1 });
                packer.PackBytes(new byte[] { 2 });
                packer.PackBytes(new byte[] { 3 });
                var fingerprint = Fingerprint.Instance;
                Fingerprint.IsFRRAFRTest = true;
                fingerprint.OutputRawData = true;
                fingerprint.IsNeedPreProcessor = preProcessor;
                var packet = packer.GetBytes();
                // The lambda captures the packet variable rather than its value, so reassigning
                // packet later changes what FetchSampleData receives; the packet is zero-padded to
                // MaxReciveSize.
                fingerprint.FetchSampleDataFunc = action => packet.Concat(new byte[fingerprint.MaxReciveSize - packet.Length]).ToArray();

                var result = fingerprint.FetchSampleData();

                Assert.Equal(WinBioErrorCode.Ok, result.OperationStatus);
                Assert.Equal(WinBioRejectDetail.SENSOR_MESSY_CONTACT_DETECTED, result.RejectDetial);
                Assert.Equal((20, 15, 80, 90, 300), (result.Width, result.Height, result.Quality, result.Coverage, result.SampleSize));
                Assert.Equal(image, result.ImageData);
                // Pixel (1, 2) in a 20-wide image is byte 2 * 20 + 1 = 41, drawn as grey 41.
                Assert.Equal(Color.FromArgb(41, 41, 41), result.Picture.GetPixel(1, 2));
                Assert.Equal(new byte[] { 1 }, result.RawData);
                // With the preprocessor the second and third arrays become BaseData and
                // SampleHeader, otherwise BrokenPointerData and AntiFake.
                Assert.Equal(preProcessor ? new byte[] { 2 } : null, result.BaseData);
                Assert.Equal(preProcessor ? new byte[] { 3 } : null, result.SampleHeader);
                Assert.Equal(preProcessor ? null : new byte[] { 2 }, result.BrokenPointerData);
                Assert.Equal(preProcessor ? null : new byte[] { 3 }, result.AntiFake);

                packer.Clear();
                packer.Pack(0x9999995u);
                packet = packer.GetBytes();
                // A packet holding only a non-zero status comes back as that OperationStatus.
                Assert.Equal(0x9999995, (int)fingerprint.FetchSampleData().OperationStatus);
            }
        }
    }
}
