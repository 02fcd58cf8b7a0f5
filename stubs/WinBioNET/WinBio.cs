// Stand-in for the WinBioNET wrapper's WinBio calls, the Windows Biometric Service and one fingerprint unit.
// Sessions, handles and unit locks live in memory; units, touches on the sensor, control replies and template
// databases are files in WINBIO_STUB_DIR, read at each call (see README.md, "Preparing what the unit answers").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using WinBioNET.Enums;

namespace WinBioNET
{
    public static class WinBio
    {
        private const WinBioErrorCode Failed = (WinBioErrorCode)unchecked((int)0x80004005);
        private const WinBioErrorCode UnknownId = (WinBioErrorCode)unchecked((int)0x80098003);
        private const WinBioErrorCode Canceled = (WinBioErrorCode)unchecked((int)0x80098004);
        private const WinBioErrorCode NoMatch = (WinBioErrorCode)unchecked((int)0x80098005);
        private const string BadTouch = "bad";

        private static readonly object sync = new object();
        private static readonly Dictionary<int, Session> sessions = new Dictionary<int, Session>();
        private static readonly Dictionary<int, int> unitLocks = new Dictionary<int, int>();
        private static int lastHandle;

        /// <summary>
        /// The session's cancel count when the running callback call was started, so that a Cancel made before
        /// its worker thread waits still ends it.
        /// </summary>
        [ThreadStatic]
        private static int? startCancelCount;

        /// <summary>
        /// An open session; its monitor guards the pending-call count and the cancel count.
        /// </summary>
        private class Session
        {
            public int Handle;
            public int UnitId;
            public Guid DatabaseId;
            public int Pending;
            public int CancelCount;
            public WinBioBiometricSubType EnrollSubFactor;
            public int EnrollSamples;
            public string EnrollFinger;
        }

        public static WinBioUnitSchema[] EnumBiometricUnits(WinBioBiometricType factor)
        {
            if (!PrivatePoolConfiguration.Running)
            {
                return new WinBioUnitSchema[0];
            }

            var path = Path.Combine(WinBioConfiguration.StubDirectory, "units.txt");
            var lines = File.Exists(path) ? Items("units.txt") : new[] { @"1 USB\VID_27C6&PID_5125\6&1A2B3C4D&0&1" };
            return lines.Select(l => l.Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries))
                .Select(p => new WinBioUnitSchema { UnitId = int.Parse(p[0]), DeviceInstanceId = p[1].Trim() }).ToArray();
        }

        public static WinBioSessionHandle OpenSession(WinBioBiometricType factor, WinBioPoolType poolType, WinBioSessionFlag flags, int[] unitArray, Guid databaseId)
        {
            var units = EnumBiometricUnits(factor);
            if (units.Length == 0 || unitArray != null && unitArray.Any(u => units.All(x => x.UnitId != u)))
            {
                throw new WinBioException(Failed, "The biometric service is stopped or the unit is not present.");
            }

            var path = string.Format(WinBioConfiguration.PrivateWinBioDatabasePath, databaseId);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!File.Exists(path))
            {
                File.WriteAllText(path, "");
            }

            ReadDatabase(databaseId);
            lock (sync)
            {
                var session = new Session { Handle = ++lastHandle, UnitId = unitArray?.FirstOrDefault() ?? units[0].UnitId, DatabaseId = databaseId };
                sessions.Add(session.Handle, session);
                return new WinBioSessionHandle { Value = session.Handle };
            }
        }

        public static WinBioErrorCode CloseSession(WinBioSessionHandle sessionHandle)
        {
            var result = Cancel(sessionHandle);
            lock (sync)
            {
                sessions.Remove(sessionHandle.Value);
                foreach (var unit in unitLocks.Where(l => l.Value == sessionHandle.Value).Select(l => l.Key).ToList())
                {
                    unitLocks.Remove(unit);
                }
            }

            return result;
        }

        /// <summary>
        /// Ends every call pending on the session at this moment; they return the canceled code.
        /// </summary>
        public static WinBioErrorCode Cancel(WinBioSessionHandle sessionHandle)
        {
            var session = Find(sessionHandle);
            if (session == null)
            {
                return WinBioErrorCode.InvalidHandle;
            }

            lock (session)
            {
                session.CancelCount++;
                Monitor.PulseAll(session);
            }

            return WinBioErrorCode.Ok;
        }

        /// <summary>
        /// Returns once no callback call is pending on the session (each callback has run).
        /// </summary>
        public static WinBioErrorCode Wait(WinBioSessionHandle sessionHandle)
        {
            var session = Find(sessionHandle);
            if (session == null)
            {
                return WinBioErrorCode.InvalidHandle;
            }

            lock (session)
            {
                while (session.Pending > 0)
                {
                    Monitor.Wait(session);
                }
            }

            return WinBioErrorCode.Ok;
        }

        public static WinBioErrorCode LockUnit(WinBioSessionHandle sessionHandle, int unitId)
        {
            lock (sync)
            {
                if (Find(sessionHandle) == null || unitLocks.TryGetValue(unitId, out int owner) && owner != sessionHandle.Value)
                {
                    return Failed;
                }

                unitLocks[unitId] = sessionHandle.Value;
                return WinBioErrorCode.Ok;
            }
        }

        public static WinBioErrorCode UnlockUnit(WinBioSessionHandle sessionHandle, int unitId)
        {
            lock (sync)
            {
                if (!unitLocks.TryGetValue(unitId, out int owner) || owner != sessionHandle.Value)
                {
                    return Failed;
                }

                unitLocks.Remove(unitId);
                return WinBioErrorCode.Ok;
            }
        }

        /// <summary>
        /// Replies with the bytes of control-&lt;code&gt;.bin after control-&lt;code&gt;.delay milliseconds, and keeps
        /// the send buffer in control-&lt;code&gt;.sent. Without a .bin file the unit gives no reply: a failure at once.
        /// </summary>
        public static WinBioErrorCode ControlUnit(WinBioSessionHandle sessionHandle, int unitId, WinBioComponent component, uint controlCode, byte[] sendBuffer, int sendBufferSize, byte[] receiveBuffer, int receiveBufferSize, out int receiveDataSize, out WinBioErrorCode operationStatus)
        {
            receiveDataSize = 0;
            var session = Find(sessionHandle);
            var path = Path.Combine(WinBioConfiguration.StubDirectory, "control-" + controlCode);
            File.WriteAllBytes(path + ".sent", sendBuffer.Take(sendBufferSize).ToArray());
            var reply = File.Exists(path + ".bin") ? File.ReadAllBytes(path + ".bin") : null;
            operationStatus = session == null ? WinBioErrorCode.InvalidHandle : reply == null ? Failed : WinBioErrorCode.Ok;
            if (operationStatus == WinBioErrorCode.Ok)
            {
                var until = DateTime.UtcNow.AddMilliseconds(Number("control-" + controlCode + ".delay", 0));
                if (Await(session, () => DateTime.UtcNow >= until ? reply : null) == null)
                {
                    operationStatus = Canceled;
                }
                else
                {
                    receiveDataSize = Math.Min(reply.Length, receiveBufferSize);
                    Array.Copy(reply, receiveBuffer, receiveDataSize);
                }
            }

            return operationStatus;
        }

        public static WinBioErrorCode EnrollBegin(WinBioSessionHandle sessionHandle, WinBioBiometricSubType subFactor, int unitId)
        {
            var session = Find(sessionHandle);
            if (session == null)
            {
                return WinBioErrorCode.InvalidHandle;
            }

            session.EnrollSubFactor = subFactor;
            session.EnrollSamples = 0;
            session.EnrollFinger = null;
            return WinBioErrorCode.Ok;
        }

        /// <summary>
        /// Takes one touch: MoreData until enroll-samples.txt good touches (default 3) were given, then Ok.
        /// </summary>
        public static WinBioErrorCode EnrollCapture(WinBioSessionHandle sessionHandle, out WinBioRejectDetail rejectDetail)
        {
            rejectDetail = WinBioRejectDetail.None;
            var session = Find(sessionHandle);
            var touch = session == null ? null : Await(session, TakeTouch);
            if (touch == null || touch == BadTouch)
            {
                return session == null ? WinBioErrorCode.InvalidHandle : touch == null ? Canceled : WinBioErrorCode.WINBIO_E_BAD_CAPTURE;
            }

            session.EnrollFinger = touch;
            return ++session.EnrollSamples >= Number("enroll-samples.txt", 3) ? WinBioErrorCode.Ok : WinBioErrorCode.MoreData;
        }

        public static WinBioErrorCode EnrollCaptureWithCallback(WinBioSessionHandle sessionHandle, WinBioEnrollCaptureCallback callback, IntPtr context)
        {
            return Start(sessionHandle, () =>
            {
                var status = EnrollCapture(sessionHandle, out WinBioRejectDetail rejectDetail);
                callback(context, status, rejectDetail);
            });
        }

        /// <summary>
        /// Stores the enrolled finger; false with the stored identity when that finger is enrolled already.
        /// </summary>
        public static bool EnrollCommit(WinBioSessionHandle sessionHandle, out WinBioIdentity identity)
        {
            var session = Find(sessionHandle);
            if (session?.EnrollFinger == null || session.EnrollSamples < Number("enroll-samples.txt", 3))
            {
                throw new WinBioException(Failed, "No complete enrollment to commit.");
            }

            var finger = session.EnrollFinger;
            session.EnrollFinger = null;
            var existing = ReadDatabase(session.DatabaseId).FirstOrDefault(t => t.Finger == finger);
            identity = new WinBioIdentity { Type = WinBioIdentityType.TemplateGuid, TemplateGuid = existing.Finger == null ? Guid.NewGuid() : existing.Id };
            if (existing.Finger != null)
            {
                return false;
            }

            File.AppendAllText(string.Format(WinBioConfiguration.PrivateWinBioDatabasePath, session.DatabaseId), $"{identity.TemplateGuid} {(int)session.EnrollSubFactor} {finger}\n");
            return true;
        }

        public static WinBioErrorCode EnrollDiscard(WinBioSessionHandle sessionHandle)
        {
            return EnrollBegin(sessionHandle, default, 0);
        }

        /// <summary>
        /// Returns normally when the touched finger is the one stored for the identity and sub-factor, else throws.
        /// </summary>
        public static void Verify(WinBioSessionHandle sessionHandle, WinBioIdentity identity, WinBioBiometricSubType subFactor, out int unitId, out WinBioRejectDetail rejectDetail)
        {
            var status = VerifyCore(sessionHandle, identity, subFactor, out unitId, out rejectDetail);
            if (status != WinBioErrorCode.Ok)
            {
                throw new WinBioException(status, "Verify failed: " + status);
            }
        }

        public static WinBioErrorCode VerifyWithCallback(WinBioSessionHandle sessionHandle, WinBioIdentity identity, WinBioBiometricSubType subFactor, WinBioVerifyCallback callback, IntPtr context)
        {
            return Start(sessionHandle, () =>
            {
                var status = VerifyCore(sessionHandle, identity, subFactor, out int unitId, out WinBioRejectDetail rejectDetail);
                callback(context, status, unitId, status == WinBioErrorCode.Ok, rejectDetail);
            });
        }

        public static WinBioErrorCode Identify(WinBioSessionHandle sessionHandle, out int unitId, out WinBioIdentity identity, out WinBioBiometricSubType subFactor, out WinBioRejectDetail rejectDetail)
        {
            identity = null;
            subFactor = default;
            var status = Touch(sessionHandle, out unitId, out rejectDetail, out string touch);
            if (status != WinBioErrorCode.Ok)
            {
                return status;
            }

            var found = ReadDatabase(Find(sessionHandle)?.DatabaseId ?? Guid.Empty).FirstOrDefault(t => t.Finger == touch);
            if (found.Finger == null)
            {
                return UnknownId;
            }

            identity = new WinBioIdentity { Type = WinBioIdentityType.TemplateGuid, TemplateGuid = found.Id };
            subFactor = found.SubFactor;
            return WinBioErrorCode.Ok;
        }

        /// <summary>
        /// The callback gets a pointer to the 76-byte native identity, or IntPtr.Zero when none was found.
        /// </summary>
        public static WinBioErrorCode IdentifyWithCallback(WinBioSessionHandle sessionHandle, WinBioIdentifyCallback callback, IntPtr context)
        {
            return Start(sessionHandle, () =>
            {
                var status = Identify(sessionHandle, out int unitId, out WinBioIdentity identity, out WinBioBiometricSubType subFactor, out WinBioRejectDetail rejectDetail);
                var block = identity == null ? IntPtr.Zero : Marshal.AllocHGlobal(76);
                try
                {
                    if (identity != null)
                    {
                        Marshal.Copy(identity.ToBytes(), 0, block, 76);
                    }

                    callback(context, status, unitId, block, subFactor, rejectDetail);
                }
                finally
                {
                    if (block != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(block);
                    }
                }
            });
        }

        public static WinBioBiometricSubType[] EnumEnrollments(WinBioSessionHandle sessionHandle, int unitId, WinBioIdentity identity)
        {
            var session = Find(sessionHandle);
            return session == null ? null : ReadDatabase(session.DatabaseId).Where(t => t.Id == identity.TemplateGuid).Select(t => t.SubFactor).ToArray();
        }

        public static WinBioErrorCode DeleteTemplate(WinBioSessionHandle sessionHandle, int unitId, WinBioIdentity identity, WinBioBiometricSubType subFactor)
        {
            var session = Find(sessionHandle);
            if (session == null)
            {
                return WinBioErrorCode.InvalidHandle;
            }

            var templates = ReadDatabase(session.DatabaseId);
            var kept = templates.Where(t => t.Id != identity.TemplateGuid || t.SubFactor != subFactor).ToList();
            File.WriteAllLines(string.Format(WinBioConfiguration.PrivateWinBioDatabasePath, session.DatabaseId), kept.Select(t => $"{t.Id} {(int)t.SubFactor} {t.Finger}"));
            return kept.Count < templates.Count ? WinBioErrorCode.Ok : UnknownId;
        }

        private static WinBioErrorCode VerifyCore(WinBioSessionHandle sessionHandle, WinBioIdentity identity, WinBioBiometricSubType subFactor, out int unitId, out WinBioRejectDetail rejectDetail)
        {
            var status = Touch(sessionHandle, out unitId, out rejectDetail, out string touch);
            if (status != WinBioErrorCode.Ok)
            {
                return status;
            }

            var templates = ReadDatabase(Find(sessionHandle)?.DatabaseId ?? Guid.Empty);
            return templates.Any(t => t.Id == identity.TemplateGuid && t.SubFactor == subFactor && t.Finger == touch) ? WinBioErrorCode.Ok : NoMatch;
        }

        /// <summary>
        /// Waits for one good touch on the session's unit; otherwise the failure code.
        /// </summary>
        private static WinBioErrorCode Touch(WinBioSessionHandle sessionHandle, out int unitId, out WinBioRejectDetail rejectDetail, out string touch)
        {
            var session = Find(sessionHandle);
            unitId = session?.UnitId ?? 0;
            rejectDetail = WinBioRejectDetail.None;
            touch = session == null ? null : Await(session, TakeTouch);
            return session == null ? WinBioErrorCode.InvalidHandle : touch == null ? Canceled : touch == BadTouch ? WinBioErrorCode.WINBIO_E_BAD_CAPTURE : WinBioErrorCode.Ok;
        }

        /// <summary>
        /// Runs a callback call on a worker thread; Wait returns after it has ended.
        /// </summary>
        private static WinBioErrorCode Start(WinBioSessionHandle sessionHandle, Action call)
        {
            var session = Find(sessionHandle);
            if (session == null)
            {
                return WinBioErrorCode.InvalidHandle;
            }

            int cancelCount;
            lock (session)
            {
                session.Pending++;
                cancelCount = session.CancelCount;
            }

            Task.Run(() =>
            {
                try
                {
                    startCancelCount = cancelCount;
                    call();
                }
                finally
                {
                    startCancelCount = null;
                    lock (session)
                    {
                        session.Pending--;
                        Monitor.PulseAll(session);
                    }
                }
            });
            return WinBioErrorCode.Ok;
        }

        /// <summary>
        /// Polls until the function gives a value, or returns null when the session is canceled meanwhile.
        /// </summary>
        private static T Await<T>(Session session, Func<T> poll)
            where T : class
        {
            lock (session)
            {
                var cancelCount = startCancelCount ?? session.CancelCount;
                startCancelCount = null;
                while (true)
                {
                    var value = poll();
                    if (value != null || session.CancelCount != cancelCount)
                    {
                        return value;
                    }

                    Monitor.Wait(session, 50);
                }
            }
        }

        /// <summary>
        /// Removes and returns the first touch of touches.txt, or null when none is waiting.
        /// </summary>
        private static string TakeTouch()
        {
            lock (sync)
            {
                var path = Path.Combine(WinBioConfiguration.StubDirectory, "touches.txt");
                var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
                var index = lines.FindIndex(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#"));
                if (index < 0)
                {
                    return null;
                }

                var touch = lines[index].Trim();
                lines.RemoveAt(index);
                File.WriteAllLines(path, lines);
                return touch;
            }
        }

        private static Session Find(WinBioSessionHandle sessionHandle)
        {
            lock (sync)
            {
                sessions.TryGetValue(sessionHandle.Value, out Session session);
                return session;
            }
        }

        /// <summary>
        /// The items of a text file (a name in the stub folder, or a full path): trimmed non-empty lines that do not start with '#'.
        /// </summary>
        private static string[] Items(string fileName)
        {
            var path = Path.Combine(WinBioConfiguration.StubDirectory, fileName);
            return File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray() : new string[0];
        }

        private static int Number(string fileName, int fallback)
        {
            var items = Items(fileName);
            return items.Length > 0 ? int.Parse(items[0]) : fallback;
        }

        /// <summary>
        /// Reads a template database: one '&lt;identityGuid&gt; &lt;subFactor&gt; &lt;fingerName&gt;' a line.
        /// </summary>
        private static List<(Guid Id, WinBioBiometricSubType SubFactor, string Finger)> ReadDatabase(Guid databaseId)
        {
            var path = string.Format(WinBioConfiguration.PrivateWinBioDatabasePath, databaseId);
            var templates = new List<(Guid, WinBioBiometricSubType, string)>();
            foreach (var line in Items(path))
            {
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 3 || !Guid.TryParse(parts[0], out Guid id) || !byte.TryParse(parts[1], out byte subFactor))
                {
                    throw new WinBioException(Failed, "The template database cannot be opened: " + path);
                }

                templates.Add((id, (WinBioBiometricSubType)subFactor, parts[2]));
            }

            return templates;
        }
    }
}
