/*
 * Round-trips one KeyValuePacker buffer holding every value kind through KeyValueUnPacker, with 64
 * zero bytes appended first so the trailing zeros must not change anything read back.
 */
using System.Linq;
using System.Text;
using Torlanex.TestCore.MsgPack;
using Xunit;

namespace Torlanex.Tests.Warpper
{
    public class MsgPackTests
    {
        [Fact]
        public void KeyValuesRoundTripThroughAZeroFilledBuffer()
        {
            // Ids run up to 19 * 70000 = 1,330,000, beyond the 16-bit range.
            var ids = Enumerable.Range(0, 20).Select(i => (uint)i * 70000).ToArray();
            var name = new string('n', 40);
            using (var packer = new KeyValuePacker())
            {
                packer.Pack("count", 300);
                // A negative value whose size is beyond the 16-bit range.
                packer.Pack("delta", -70000);
                packer["flag"] = (ushort)7;
                packer.Pack("ids", ids);
                packer.Pack("raw", new byte[] { 0, 255 });
                packer.PackAsciiValue("name", name);
                packer.PackUnicodeValue("label", "\u6307\u7eb9");
                // Non-ASCII text is packed as UTF-8 and read back with UTF-8 explicitly, although
                // the unpacker's default encoding is ASCII.
                packer.Pack("lines", new[] { "a", "\u00e9t\u00e9" }, Encoding.UTF8);

                var values = KeyValueUnPacker.FromBytes(packer.Buffer.Concat(new byte[64]).ToArray(), Encoding.ASCII);

                Assert.Equal(300, values.GetValue<int>("count"));
                Assert.Equal(-70000, values.GetValue<int>("delta"));
                Assert.Equal((ushort)7, values.GetValue<ushort>("flag"));
                Assert.Equal(ids, values.GetArrayValue<uint>("ids"));
                Assert.Equal(new byte[] { 0, 255 }, values.GetArrayValue<byte>("raw"));
                Assert.Equal(name, values.GetAsciiValue("name"));
                Assert.Equal("\u6307\u7eb9", values.GetUnicodeValue("label"));
                Assert.Equal(new[] { "a", "\u00e9t\u00e9" }, values.GetStringArray("lines", Encoding.UTF8));
            }
        }
    }
}
