using System;
using System.Collections.Generic;
using System.IO;

namespace Torlanex.TestCore
{
    /// <summary>
    /// One typed block of a sample file: its type, its length and its bytes.
    /// </summary>
    public class DataBlock
    {
        public DataBlockType Type { get; set; }

        public byte[] Content { get; set; }

        public int Length { get; set; }
    }

    /// <summary>
    /// The block-based .dat sample file. Little-endian: UInt16 Width, Height, Quality, Coverage,
    /// SensorType and First (1 for the first sample of a capture run, else 0), Int32 block count,
    /// then per block Int32 Type, Int32 Length and Length bytes.
    /// </summary>
    public class DataFileFormat
    {
        public UInt16 Width { get; set; }

        public UInt16 Height { get; set; }

        public UInt16 Quality { get; set; }

        public UInt16 Coverage { get; set; }

        public UInt16 SensorType { get; set; }

        public List<DataBlock> DataBlocks { get; } = new List<DataBlock>();

        /// <summary>
        /// Writes the header and the blocks to path, replacing an existing file.
        /// </summary>
        public void Write(string path, bool isFirst)
        {
            using (var bw = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write)))
            {
                bw.Write(this.Width);
                bw.Write(this.Height);
                bw.Write(this.Quality);
                bw.Write(this.Coverage);
                bw.Write(this.SensorType);
                bw.Write((UInt16)(isFirst ? 1 : 0));
                bw.Write(this.DataBlocks.Count);
                foreach (var block in this.DataBlocks)
                {
                    bw.Write((Int32)block.Type);
                    bw.Write(block.Length);
                    bw.Write(block.Content, 0, block.Length);
                }
            }
        }

        /// <summary>
        /// Converts one EVK touch (the raw frame file and the base frame file of the same name) into
        /// exportFile, creating its folder. NewFormat writes this header with a Raw and a Base block;
        /// CompatibleFormat writes the old sequential layout of the capture screen: Int16 Width,
        /// Int16 Height, the raw frame in the image's place, UInt32 Coverage, UInt32 Quality, then
        /// the base frame. Returns false when a file cannot be read or written.
        /// </summary>
        public bool ImportFromEvkFormat(string rawFile, string baseFile, string exportFile, ExportFormat format)
        {
            try
            {
                var raw = File.ReadAllBytes(rawFile);
                var baseData = File.ReadAllBytes(baseFile);
                Directory.CreateDirectory(Path.GetDirectoryName(exportFile));
                if (format == ExportFormat.NewFormat)
                {
                    this.DataBlocks.Clear();
                    this.DataBlocks.Add(new DataBlock() { Type = DataBlockType.Raw, Content = raw, Length = raw.Length });
                    this.DataBlocks.Add(new DataBlock() { Type = DataBlockType.Base, Content = baseData, Length = baseData.Length });
                    this.Write(exportFile, false);
                    return true;
                }

                using (var bw = new BinaryWriter(new FileStream(exportFile, FileMode.Create, FileAccess.Write)))
                {
                    bw.Write((Int16)this.Width);
                    bw.Write((Int16)this.Height);
                    bw.Write(raw);
                    bw.Write((UInt32)this.Coverage);
                    bw.Write((UInt32)this.Quality);
                    bw.Write(baseData);
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
