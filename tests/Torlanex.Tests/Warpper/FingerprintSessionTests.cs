/*
 * Checks how Fingerprint opens its session through a StubUnit: starting the stopped WbioSrvc
 * service, taking the unit id and device instance id from units.txt, and deriving vendor, product
 * and driver version from the matching devices.txt line. It also covers failing without a unit,
 * reading PID and DEV tags from instance ids, and emptying the private pool while the session
 * stays valid.
 */
using System;
using System.IO;
using Torlanex.Warpper;
using WinBioNET;
using Xunit;

namespace Torlanex.Tests.Warpper
{
    public class FingerprintSessionTests
    {
        [Fact]
        public void VerifyEnvironmentStartsTheServiceAndReadsTheUnit()
        {
            using (var unit = new StubUnit())
            {
                const string id = @"USB\VID_27C6&PID_538C\7&2B1F&0&2";
                unit.Write("units.txt", "3 " + id);
                // Tab-separated lines of instance id, manufacturer and driver version; only the
                // line whose id matches units.txt is used, so the version is 1.2.3.40000, not
                // 9.9.9.9.
                unit.Write("devices.txt", @"USB\VID_27C6&PID_0001\1" + "\tTorlanex\t9.9.9.9", id + "\tTorlanex Inc.\t1.2.3.40000");
                PrivatePoolConfiguration.StopService("WbioSrvc");
                Fingerprint.SetDebugLogFile(unit.Path("debug.log"));

                var fingerprint = unit.Open();
                // Flushed before the log file is read so the instance id line is already on disk.
                fingerprint.FlushLog();

                Assert.True(PrivatePoolConfiguration.CheckServiceStatus("WbioSrvc"));
                Assert.True(fingerprint.Session.IsValid);
                Assert.Equal(3, fingerprint.UnitId);
                // Both ids are read as hex from the VID_ and PID_ tags of the instance id.
                Assert.Equal(0x27C6, fingerprint.VenderId);
                Assert.Equal(0x538C, fingerprint.ProductId);
                Assert.Equal(new Version(1, 2, 3, 40000), fingerprint.DriverVersion);
                Assert.Contains("Device instance id: " + id, File.ReadAllText(unit.Path("debug.log")));
            }
        }

        [Fact]
        public void VerifyEnvironmentWithoutUnitThrows()
        {
            using (var unit = new StubUnit())
            {
                // An empty units.txt makes VerifyEnvironment throw and leaves the session invalid.
                unit.Write("units.txt");
                Assert.Throws<WinBioException>(() => Fingerprint.Instance.VerifyEnvironment(null, 1));
                Assert.False(Fingerprint.Instance.Session.IsValid);
            }
        }

        [Fact]
        public void ParserProductIdReadsTheTagsThereAre()
        {
            using (var unit = new StubUnit())
            {
                Fingerprint.Instance.ParserProductId(@"USB\PID_00A1\1", out int pid, out int vid);
                // Without a VID_ tag the vendor id comes back as -1.
                Assert.Equal((0xA1, -1), (pid, vid));
                Fingerprint.Instance.ParserProductId(@"ACPI\GXTP7A80&DEV_5125\1", out pid, out vid);
                // A DEV_ tag is read as the product id.
                Assert.Equal((0x5125, -1), (pid, vid));
                // An HID instance id throws even though it carries both tags.
                Assert.Throws<NotSupportedException>(() => Fingerprint.Instance.ParserProductId(@"HID\VID_27C6&PID_5125", out pid, out vid));
            }
        }

        [Fact]
        public void ClearPrivatePoolEmptiesTheDatabaseAndReopens()
        {
            using (var unit = new StubUnit())
            {
                var fingerprint = unit.Open();
                var database = string.Format(WinBioConfiguration.PrivateWinBioDatabasePath, fingerprint.DatabaseId);
                File.WriteAllText(database, Guid.NewGuid() + " 2 alice\n");

                Assert.True(fingerprint.ClearPrivatePool());

                Assert.Equal("", File.ReadAllText(database));
                Assert.True(fingerprint.Session.IsValid);
            }
        }
    }
}
