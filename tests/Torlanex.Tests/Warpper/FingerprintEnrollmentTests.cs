/*
 * Runs enrollment, cancellation, template deletion and matching through Fingerprint against a
 * StubUnit whose touches.txt scripts each finger touch and whose private database is a text file
 * of lines holding a template guid, a sub-factor number and a name. The enrollment tests run once
 * through Enrollment and once through EnrollmentCallback, collecting the result and status pairs
 * the callback reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Torlanex.Warpper;
using WinBioNET;
using WinBioNET.Enums;
using Xunit;

namespace Torlanex.Tests.Warpper
{
    public class FingerprintEnrollmentTests
    {
        private const WinBioBiometricSubType Finger = WinBioBiometricSubType.WINBIO_FINGER_RIGHT_INDEX;
        private const WinBioErrorCode Canceled = (WinBioErrorCode)unchecked((int)0x80098004);

        /// <summary>
        /// Both paths report through the same callback, so the same expected list applies to each;
        /// the out value of Enrollment is discarded.
        /// </summary>
        private static bool Enroll(Fingerprint fingerprint, bool withCallback, List<(WinBioErrorCode, CaptureSampleStatus)> reports)
        {
            EnrollCompleteCallback callback = (hr, reject, status) => reports.Add((hr, status));
            return withCallback ? fingerprint.EnrollmentCallback(Finger, callback) : fingerprint.Enrollment(Finger, callback, 10, out _);
        }

        private static string Database(Fingerprint fingerprint)
        {
            // The database file path is the configured format filled with the instance's
            // DatabaseId.
            return string.Format(WinBioConfiguration.PrivateWinBioDatabasePath, fingerprint.DatabaseId);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EnrollmentReportsEachTouchAndStoresTheFinger(bool withCallback)
        {
            using (var unit = new StubUnit())
            {
                // Four touches: three good ones complete the enrollment and the bad one in between
                // is reported but not counted.
                unit.Write("touches.txt", "alice", "bad", "alice", "alice");
                var reports = new List<(WinBioErrorCode, CaptureSampleStatus)>();
                var fingerprint = unit.Open();

                Assert.True(Enroll(fingerprint, withCallback, reports));

                // The final good touch returns Ok while its status is still MoreData.
                Assert.Equal(new[]
                {
                    (WinBioErrorCode.MoreData, CaptureSampleStatus.MoreData),
                    (WinBioErrorCode.WINBIO_E_BAD_CAPTURE, CaptureSampleStatus.BadCapture),
                    (WinBioErrorCode.MoreData, CaptureSampleStatus.MoreData),
                    (WinBioErrorCode.Ok, CaptureSampleStatus.MoreData)
                }, reports);
                // The stored line ends with 2, the number the delete test pairs with the right
                // index finger.
                Assert.EndsWith(" 2 alice", File.ReadAllText(Database(fingerprint)).Trim());
            }
        }

        [Theory]
        [InlineData(false, CaptureSampleStatus.Error)]
        [InlineData(true, CaptureSampleStatus.CantProcessError)]
        public async Task CanceledEnrollmentStoresNothing(bool withCallback, CaptureSampleStatus canceledStatus)
        {
            using (var unit = new StubUnit())
            {
                unit.Write("touches.txt", "alice");
                var reports = new List<(WinBioErrorCode, CaptureSampleStatus)>();
                var fingerprint = unit.Open();

                // With a single scripted touch the enrollment cannot collect enough good samples,
                // so it ends only through cancellation.
                var enrollment = Task.Run(() => Enroll(fingerprint, withCallback, reports));
                // Cancels, once the first touch is reported, until the pending capture has ended.
                while (await Task.WhenAny(enrollment, Task.Delay(100)) != enrollment)
                {
                    if (reports.Count > 0)
                    {
                        fingerprint.CancelEnrollment();
                    }
                }

                // Enrollment reports the cancel as Canceled with status Error, EnrollmentCallback
                // as Canceled with CantProcessError.
                Assert.False(await enrollment);
                Assert.Equal(new[] { (WinBioErrorCode.MoreData, CaptureSampleStatus.MoreData), (Canceled, canceledStatus) }, reports);
                // A cancelled enrollment leaves the database file empty.
                Assert.Equal("", File.ReadAllText(Database(fingerprint)));
            }
        }

        [Fact]
        public void DeleteTemplateRemovesTheSubFactor()
        {
            using (var unit = new StubUnit())
            {
                var fingerprint = unit.Open();
                var identity = new WinBioIdentity { Type = WinBioIdentityType.TemplateGuid, TemplateGuid = Guid.NewGuid() };
                // One identity with two sub-factors: 2 for the right index finger and 3 for the
                // right middle finger.
                File.WriteAllText(Database(fingerprint), $"{identity.TemplateGuid} 2 alice\n{identity.TemplateGuid} 3 alice-middle\n");

                Assert.True(fingerprint.DeleteTemplate(identity, Finger));

                Assert.Equal(new[] { WinBioBiometricSubType.WINBIO_FINGER_RIGHT_MIDDLE }, fingerprint.GetSubFactorByIdentity(identity));
                // Once the right index entry is gone there is nothing left to delete for it, so
                // the second call returns false.
                Assert.False(fingerprint.DeleteTemplate(identity, Finger));
            }
        }

        [Fact]
        public void VerifyAndIdentifyMatchOnlyTheEnrolledFinger()
        {
            using (var unit = new StubUnit())
            {
                var fingerprint = unit.Open();
                var identity = new WinBioIdentity { Type = WinBioIdentityType.TemplateGuid, TemplateGuid = Guid.NewGuid() };
                File.WriteAllText(Database(fingerprint), $"{identity.TemplateGuid} 2 alice\n");
                // Each call below takes one touch, so the alice touches match the stored finger
                // and the bob touches do not, pairing eight touches with eight calls.
                unit.Write("touches.txt", "alice", "bob", "alice", "bob", "alice", "bob", "alice", "bob");

                Assert.True(fingerprint.Verify(identity, Finger, out _));
                Assert.False(fingerprint.Verify(identity, Finger, out _));
                Assert.True(fingerprint.VerifyCallback(identity, Finger, out _));
                Assert.False(fingerprint.VerifyCallback(identity, Finger, out _));
                Assert.Equal(identity.TemplateGuid, fingerprint.Identity(out _).TemplateGuid);
                // Identity returns null instead of an identity when the touch matches nothing.
                Assert.Null(fingerprint.Identity(out _));
                Assert.Equal(identity.TemplateGuid, fingerprint.IdentityCallback(out _).TemplateGuid);
                Assert.Null(fingerprint.IdentityCallback(out _));
            }
        }
    }
}
