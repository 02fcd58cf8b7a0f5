/*
 * Checks TestConfig's step selection in two ways. First, false entries in config.xml hide steps
 * from the MP run: the config is written, read by InvokeBasic, then the MP steps run against the
 * unit, and the test checks which control files were sent. Second, the testSelected section of a
 * settings document survives ProcessSaveConfig followed by ProcessLoadConfig. The TestConfig
 * singleton is reset before saving and again before loading, so each step starts from defaults
 * plus the map entries the test sets.
 */
using System.IO;
using System.Xml;
using Torlanex.TestCore;
using Xunit;

namespace Torlanex.Tests.TestCore
{
    public class TestConfigTests
    {
        [Fact]
        public void ConfigXml_HidesStepsFromTheMPRun()
        {
            using (var unit = DispatcherTests.NewUnit())
            {
                // AppConfig is "<folder>\config.xml": on Windows one file, here File.Exists reads the
                // '\' as part of the name and XmlDocument.Load (a URI) as a separator.
                string[] appConfig = { TestConfig.Instance.AppConfig, TestConfig.Instance.AppConfig.Replace('\\', '/') };
                foreach (string file in appConfig)
                {
                    // SPI and GPIO are set false, Reset gets a value that is not a boolean, and
                    // the last key names no step. The asserts show Reset stays visible.
                    File.WriteAllText(file, "<configuration><add key=\"SPI\" value=\"false\" /><add key=\"GPIO\" value=\"false\" />"
                        + "<add key=\"Reset\" value=\"maybe\" /><add key=\"NoSuchStep\" value=\"false\" /></configuration>");
                }
                try
                {
                    // InvokeBasic reads the config here; the files are deleted right after, so the
                    // asserts below depend on what it kept.
                    Dispatcher.Instance.InvokeBasic();
                }
                finally
                {
                    foreach (string file in appConfig)
                    {
                        File.Delete(file);
                    }
                }
                Assert.False(TestConfig.Instance.IsSupportGPIO);
                Assert.False(TestConfig.Instance.GetIsActivityVisibility(ControlType.GPIO));
                Assert.True(TestConfig.Instance.GetIsActivityVisibility(ControlType.Reset));

                DispatcherTests.AnswerMPSteps(unit);
                Dispatcher.Instance.Invoke();
                // Only three steps run. The control files of hidden steps are never written, while
                // a kept step's file is.
                Assert.Equal(3, Dispatcher.Instance.CurrentCount);
                Assert.False(File.Exists(unit.Path("control-22.sent")));
                Assert.False(File.Exists(unit.Path("control-30.sent")));
                Assert.True(File.Exists(unit.Path("control-20.sent")));
            }
        }

        [Fact]
        public void TheSelection_IsSavedAndLoadedAgain()
        {
            StubUnit.ResetSingleton<TestConfig>();
            var doc = new XmlDocument();
            // The document already holds one SPI node, set to True.
            doc.LoadXml("<settings><testSelected><SPI value=\"True\" /></testSelected></settings>");
            TestConfig.Instance.ActivityNeedExecuteMap[ControlType.SPI] = false;
            TestConfig.Instance.ActivityNeedExecuteMap[ControlType.CheckOTP] = false;
            // Saving overwrites the existing SPI node rather than adding a second one. It writes
            // every MP step's selection, defaults included, and gives no node to FAR or
            // SensorInfo.
            TestConfig.Instance.ProcessSaveConfig(doc.DocumentElement, TestType.MPTest);

            var selected = doc.DocumentElement["testSelected"];
            Assert.Single(selected.SelectNodes("SPI"));
            Assert.Equal("False", selected["SPI"].GetAttribute("value"));
            Assert.Equal("True", selected["CheckOTP"].GetAttribute("value"));
            Assert.Equal("False", selected["FlatEnd"].GetAttribute("value"));
            Assert.Equal("True", selected["Reset"].GetAttribute("value"));
            Assert.Null(selected["FAR"]);
            Assert.Null(selected["SensorInfo"]);
            // A value that does not parse is planted here to check loading.
            selected["PixelOpenShort"].SetAttribute("value", "maybe");

            StubUnit.ResetSingleton<TestConfig>();
            // These map entries are set before loading: Reset is loaded back to True from the
            // document, while PixelOpenShort ends false with "maybe" in the document.
            TestConfig.Instance.ActivityNeedExecuteMap[ControlType.PixelOpenShort] = false;
            TestConfig.Instance.ActivityNeedExecuteMap[ControlType.Reset] = false;
            TestConfig.Instance.ProcessLoadConfig(doc.DocumentElement, TestType.MPTest);
            Assert.False(TestConfig.Instance.GetIsNeedExecute(ControlType.SPI));
            Assert.True(TestConfig.Instance.GetIsNeedExecute(ControlType.Reset));
            Assert.False(TestConfig.Instance.GetIsNeedExecute(ControlType.PixelOpenShort));
        }
    }
}
