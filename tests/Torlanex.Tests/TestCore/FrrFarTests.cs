/*
 * Tests the FRR/FAR path: pairing captured template folders with sample folders by finger,
 * importing a template folder file by file into the unit, and fetching a capture's data from a
 * unit opened in FRRFAR mode. Finger builds folders under TestConfig's template and sample roots.
 * DeleteFolders clears those roots before and after the pairing test, so folders left by another
 * run cannot change the pairs. The FRRFAR mode is a static Dispatcher setting, so the last test
 * resets the Dispatcher singleton after switching and restores MPTest in its finally block.
 */
using System;
using System.IO;
using System.Linq;
using Torlanex.TestCore;
using Torlanex.TestCore.Activitys;
using Torlanex.TestCore.MsgPack;
using Torlanex.Warpper;
using WinBioNET.Enums;
using Xunit;

namespace Torlanex.Tests.TestCore
{
    /// <summary>
    /// What a FAR or FRR run drives: the captured finger folders, the import of a template folder,
    /// and a capture's data fetched from the unit in FRR/FAR mode.
    /// </summary>
    public class FrrFarTests
    {
        /// <summary>
        /// A finger folder holding that many sample files. The code takes the finger name after the
        /// last '\' of the path (Windows), so here the folder's own name starts with one.
        /// </summary>
        private static string Finger(string root, string name, int files)
        {
            string folder = Directory.CreateDirectory(Path.Combine(root, "\\" + name)).FullName;
            // Each file gets a three-digit index, so the name "P1_E_R1_001" with i = 7 gives
            // "P1_E_R1_001_007.dat". Only the number of files matters here.
            for (int i = 0; i < files; i++)
            {
                File.WriteAllBytes(Path.Combine(folder, $"{name}_{i:D3}.dat"), new byte[] { 1 });
            }
            return folder;
        }

        private static void DeleteFolders()
        {
            // Both roots are removed recursively, and a root that does not exist yet is skipped.
            foreach (string root in new[] { TestConfig.Instance.FarFrrTemplatePath, TestConfig.Instance.FarFrrSamplePath })
            {
                if (Directory.Exists(root))
                {
                    Directory.Delete(root, true);
                }
            }
        }

        [Fact]
        public void IdentitySourceCollecter_PairsTemplatesAndSamplesByFinger()
        {
            var config = TestConfig.Instance;
            DeleteFolders();
            try
            {
                string errmsg;
                // With no template folder at all, GetFRRSource returns null and sets exactly this
                // message.
                Assert.Null(IdentitySourceCollecter.GetFRRSource(out errmsg));
                Assert.Equal("not capture any template image!", errmsg);

                // Templates of more than one environment carry the environment number last.
                Finger(config.FarFrrTemplatePath, "P1_E_R1_001", 8);
                Finger(config.FarFrrTemplatePath, "P1_E_L2_001", 8);
                // The L3 folders are one file short on each side, 7 templates and 14 samples, and
                // L3 appears in neither result below.
                Finger(config.FarFrrTemplatePath, "P1_E_L3_001", 7);
                // Sample folders lack the trailing environment number, so the template
                // "P1_E_R1_001" pairs with the sample folder "P1_E_R1".
                Finger(config.FarFrrSamplePath, "P1_E_R1", 15);
                Finger(config.FarFrrSamplePath, "P1_E_L2", 15);
                Finger(config.FarFrrSamplePath, "P1_E_L3", 14);

                // FRR maps each template to the sample folders of its own finger, shown as
                // "template:samples".
                var frr = IdentitySourceCollecter.GetFRRSource(out errmsg);
                Assert.Equal(new[] { "P1_E_L2_001:P1_E_L2", "P1_E_R1_001:P1_E_R1" },
                    frr.Select(pair => pair.Key.FingerName + ":" + string.Join(",", pair.Value)).OrderBy(s => s).ToArray());
                // The subtype follows the finger code in the name: R1 gives the right thumb and L2
                // the left index.
                Assert.Equal(new[] { WinBioBiometricSubType.WINBIO_FINGER_LEFT_INDEX, WinBioBiometricSubType.WINBIO_FINGER_RIGHT_THUMB },
                    frr.Keys.OrderBy(t => t.FingerName).Select(t => t.SubType).ToArray());
                // Both remaining templates hold 8 files, so the check holds whichever key comes
                // first.
                Assert.Equal(8, frr.Keys.First().Files.Length);

                // FAR instead pairs each sample folder with the templates of the other finger: L2
                // samples with the R1 template and R1 samples with the L2 template.
                var far = IdentitySourceCollecter.GetFARSource(out errmsg);
                Assert.Equal(new[] { "P1_E_L2:P1_E_R1_001", "P1_E_R1:P1_E_L2_001" },
                    far.Select(pair => pair.Key.FingerName + ":" + string.Join(",", pair.Value)).OrderBy(s => s).ToArray());
            }
            finally
            {
                DeleteFolders();
            }
        }

        [Fact]
        public void ImportPictureAsTemplate_ImportsATemplateFolderAsOneTemplate()
        {
            using (var unit = new StubUnit())
            {
                unit.Open();
                var template = new TemplateSampleInfo { Path = Finger(unit.Dir, "P1_E_R1_001", 8) };
                var import = new ImportPictureAsTemplateActivity { SubType = template.SubType, MaxTemplateNumber = 80, ImportFiles = template.Files };

                // With no reply prepared for ImportPicAsTemplate, Start fails and the receive
                // parameters keep Guid.Empty.
                Assert.False(import.Start());
                Assert.Equal(Guid.Empty, ((ImportPicAsTemplateReceiveData)import.ReceiveParameters).Identity);

                var identity = Guid.NewGuid();
                // One prepared reply answers every file, so all 8 imports succeed and each receive
                // data has quality 60.
                DispatcherTests.Reply(unit, ControlType.ImportPicAsTemplate, new ImportPicAsTemplateReceiveData { OperationStatus = WinBioErrorCode.Ok, Identity = identity, Quality = 60 });
                Assert.True(import.Start());
                Assert.Equal(identity, ((ImportPicAsTemplateReceiveData)import.ReceiveParameters).Identity);
                Assert.Equal(8, import.ReceiveDatas.Count);
                Assert.Equal(60, import.ReceiveDatas[7].Quality);
                // The last request sent carries the Clean action, the subtype as a byte, MaxNum 80
                // and the path of the eighth file.
                var sent = DispatcherTests.Sent<ImportPicAsTemplateSendData>(unit, ControlType.ImportPicAsTemplate);
                Assert.Equal(ImportPicActionType.Clean, sent.ActionType);
                Assert.Equal((byte)WinBioBiometricSubType.WINBIO_FINGER_RIGHT_THUMB, sent.SubType);
                Assert.Equal(80, sent.MaxNum);
                Assert.Equal(template.Files[7], sent.PicturePath);

                // Cancel stops the import after the file in hand and cleans up; the import has failed.
                unit.Write($"control-{(int)ControlType.ImportPicAsTemplate}.delay", "100");
                import.ReceiveDatas.Clear();
                // Start runs on a pool thread, and the loop waits for the first file's answer so
                // that Cancel comes after at least one import.
                var importing = System.Threading.Tasks.Task.Run(() => import.Start());
                while (import.ReceiveDatas.Count == 0)
                {
                    System.Threading.Thread.Sleep(10);
                }
                // Cancel runs on its own task and is bounded by 10 s, so a Cancel that blocks
                // fails the test instead of hanging it.
                Assert.True(System.Threading.Tasks.Task.Run(() => import.Cancel()).Wait(10000));
                Assert.False(importing.Result);
                Assert.True(import.ReceiveDatas.Count < 8);
                Assert.Equal(ImportPicActionType.Clean, DispatcherTests.Sent<ImportPicAsTemplateSendData>(unit, ControlType.ImportPicAsTemplate).ActionType);
            }
        }

        [Fact]
        public void FetchSampleDataFunc_InFrrFarMode_RunsTheCaptureStepsOfTheUnit()
        {
            using (var unit = new StubUnit())
            {
                try
                {
                    // The singleton is reset after the switch so that the next Instance is built
                    // in FRRFAR mode.
                    Dispatcher.TestType = TestType.FRRFAR;
                    StubUnit.ResetSingleton<Dispatcher>();
                    var fingerprint = unit.Open();
                    Assert.NotNull(Dispatcher.Instance);
                    // Without a reply to EnterCaptureSample, CaptureSampleBegine returns None.
                    Assert.Equal(WinBioErrorCode.None, fingerprint.CaptureSampleBegine());

                    DispatcherTests.Reply(unit, ControlType.EnterCaptureSample, new ReceiveData { OperationStatus = WinBioErrorCode.Ok });
                    Assert.Equal(WinBioErrorCode.Ok, fingerprint.CaptureSampleBegine());
                    // Entering capture sends IsLeaveCapture 0; DisableExportData below sends 1.
                    Assert.Equal(0, DispatcherTests.Sent<EnterCaptureSampleSendData>(unit, ControlType.EnterCaptureSample).IsLeaveCapture);
                    // With no capture data prepared, FetchSampleData reports this error status.
                    Assert.Equal(unchecked((int)0x80098026), (int)fingerprint.FetchSampleData().OperationStatus);

                    var image = new byte[] { 10, 20, 30, 40, 50, 60, 70, 80 };
                    using (var packer = new MsgPacker())
                    {
                        // The fields are packed in order: two uint zeros, width 4, a ushort 2,
                        // quality 55, a ushort 80, the image length, then the bytes.
                        // FetchSampleData returns the width, quality and image below.
                        packer.Pack(0u);
                        packer.Pack(0u);
                        packer.Pack((ushort)4);
                        packer.Pack((ushort)2);
                        packer.Pack((ushort)55);
                        packer.Pack((ushort)80);
                        packer.Pack((uint)image.Length);
                        packer.PackBytes(image);
                        unit.Write("control-57.bin", packer.GetBytes());
                    }
                    var sample = fingerprint.FetchSampleData();
                    Assert.Equal(WinBioErrorCode.Ok, sample.OperationStatus);
                    Assert.Equal(4, (int)sample.Width);
                    Assert.Equal(55, (int)sample.Quality);
                    Assert.Equal(image, sample.ImageData);

                    fingerprint.DisableExportData();
                    Assert.Equal(1, DispatcherTests.Sent<EnterCaptureSampleSendData>(unit, ControlType.EnterCaptureSample).IsLeaveCapture);
                }
                finally
                {
                    // This restores the static mode so later tests that build a Dispatcher do not
                    // run in FRRFAR mode.
                    Dispatcher.TestType = TestType.MPTest;
                }
            }
        }
    }
}
