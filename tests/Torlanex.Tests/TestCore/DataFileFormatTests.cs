/*
 * Checks the files DataFileFormat writes by reading them back byte for byte. ReadBlockFile decodes
 * the block layout and asserts that nothing trails the last block. Each test works in its own
 * temporary folder, which Dispose deletes if a test created it. The capture test covers Write and
 * its last header field, and the import test covers ImportFromEvkFormat in both export layouts and
 * on a missing input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Torlanex.TestCore;
using Xunit;

namespace Torlanex.Tests.TestCore
{
    public class DataFileFormatTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "dff-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        /// <summary>Reads the block layout: the six UInt16 header fields, the block types and contents.</summary>
        static (ushort[] Header, List<DataBlockType> Types, List<byte[]> Contents) ReadBlockFile(string path)
        {
            using (var br = new BinaryReader(File.OpenRead(path)))
            {
                var header = new ushort[6];
                for (int i = 0; i < 6; i++) header[i] = br.ReadUInt16();
                var types = new List<DataBlockType>();
                var contents = new List<byte[]>();
                // After the header come an Int32 block count, then for each block an Int32 type
                // and an Int32 length followed by that many bytes.
                for (int n = br.ReadInt32(); n > 0; n--)
                {
                    types.Add((DataBlockType)br.ReadInt32());
                    contents.Add(br.ReadBytes(br.ReadInt32()));
                }
                // Fails on any bytes left after the last block, so an old file that was longer and
                // not truncated would show up here.
                Assert.Equal(br.BaseStream.Length, br.BaseStream.Position);
                return (header, types, contents);
            }
        }

        [Fact]
        public void CaptureSampleIsWrittenAsHeaderAndTypedBlocks()
        {
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "S01_01.dat");
            // Text is put in place first, so the reads below show that Write replaces the file
            // rather than keeping or tripping over the old content.
            File.WriteAllText(path, "old file is replaced");
            byte[] image = { 1, 2, 3 }, baseData = { 4 }, raw = { 5, 6 }, sampleHeader = { 7, 8, 9, 10 };
            var format = new DataFileFormat()
            {
                Width = 80, Height = 64, Quality = 90, Coverage = 70, SensorType = 3,
                DataBlocks =
                {
                    new DataBlock() { Type = DataBlockType.Image, Content = image, Length = image.Length },
                    new DataBlock() { Type = DataBlockType.Base, Content = baseData, Length = baseData.Length },
                    new DataBlock() { Type = DataBlockType.Raw, Content = raw, Length = raw.Length },
                    new DataBlock() { Type = DataBlockType.SampleHeader, Content = sampleHeader, Length = sampleHeader.Length }
                }
            };

            format.Write(path, true);
            var first = ReadBlockFile(path);
            // Write's second argument decides the sixth header field: 1 after true, 0 after false.
            format.Write(path, false);

            Assert.Equal(new ushort[] { 80, 64, 90, 70, 3, 1 }, first.Header);
            Assert.Equal(0, ReadBlockFile(path).Header[5]);
            Assert.Equal(new List<DataBlockType> { DataBlockType.Image, DataBlockType.Base, DataBlockType.Raw, DataBlockType.SampleHeader }, first.Types);
            Assert.Equal(new[] { image, baseData, raw, sampleHeader }, first.Contents);
        }

        [Fact]
        public void EvkImportWritesEitherLayoutAndFailsOnMissingFile()
        {
            Directory.CreateDirectory(dir);
            var rawFile = Path.Combine(dir, "raw.bin");
            var baseFile = Path.Combine(dir, "base.bin");
            File.WriteAllBytes(rawFile, new byte[] { 1, 2, 3 });
            File.WriteAllBytes(baseFile, new byte[] { 9, 8 });
            var format = new DataFileFormat() { Width = 2, Height = 1, Quality = 5, Coverage = 6 };
            // Neither folder exists yet, so each import has to create the directories of its
            // target.
            var newFile = Path.Combine(dir, "Templates", "R1", "a.dat");
            var oldFile = Path.Combine(dir, "Samples", "R1", "a.dat");

            // The same object serves every file of an import, as in the EVK import command.
            Assert.True(format.ImportFromEvkFormat(rawFile, baseFile, newFile, ExportFormat.NewFormat));
            Assert.True(format.ImportFromEvkFormat(rawFile, baseFile, newFile, ExportFormat.NewFormat));
            Assert.True(format.ImportFromEvkFormat(rawFile, baseFile, oldFile, ExportFormat.CompatibleFormat));
            // A missing base file makes the import return false; the check at the end shows
            // oldFile still holds the compatible bytes written just before.
            Assert.False(format.ImportFromEvkFormat(rawFile, Path.Combine(dir, "none.bin"), oldFile, ExportFormat.NewFormat));

            var imported = ReadBlockFile(newFile);
            // SensorType was never set, so the fifth field is 0, and the file carries only the raw
            // then base blocks even after the same target was imported twice.
            Assert.Equal(new ushort[] { 2, 1, 5, 6, 0, 0 }, imported.Header);
            Assert.Equal(new List<DataBlockType> { DataBlockType.Raw, DataBlockType.Base }, imported.Types);
            Assert.Equal(new[] { new byte[] { 1, 2, 3 }, new byte[] { 9, 8 } }, imported.Contents);
            // The compatible layout has no block table: width 2 and height 1 as UInt16, the three
            // raw bytes, coverage 6 and quality 5 as Int32, then the two base bytes.
            Assert.Equal(new byte[] { 2, 0, 1, 0, 1, 2, 3, 6, 0, 0, 0, 5, 0, 0, 0, 9, 8 }, File.ReadAllBytes(oldFile));
        }
    }
}
