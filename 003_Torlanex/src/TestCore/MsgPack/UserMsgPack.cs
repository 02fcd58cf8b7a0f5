/*
 * Writes and reads a flat key/value byte sequence on top of MsgPacker and MsgUnpacker.
 * KeyValuePacker emits each entry as a null-terminated key, packed as bytes, followed by the
 * packed value, and Buffer returns the accumulated bytes. KeyValueUnPacker takes such bytes and
 * lets MsgUnpacker split them into elements. It then pairs those elements alternately into a
 * dictionary that maps each key to its raw value bytes. Typed getters decode a stored value on
 * demand, either through the unpacker's parser methods or by plain string decoding.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Torlanex.TestCore.MsgPack
{
    public class KeyValueUnPacker
    {      

        /// <summary>
        /// Kept after construction because the typed getters reuse its parser methods on the stored
        /// value bytes.
        /// </summary>
        private MsgUnpacker unpacker;

        /// <summary>
        /// Maps each key to its undecoded value element; filled once in the constructor and never
        /// changed afterwards.
        /// </summary>
        private Dictionary<string, byte[]> map;

        public System.Text.Encoding KeyEncoding { get; private set; }
       
        private KeyValueUnPacker(byte[] buffer, System.Text.Encoding keyEncoding)
        {
            this.KeyEncoding = keyEncoding;          

            this.unpacker = MsgUnpacker.FromBytes(buffer);       
            this.map = new Dictionary<string, byte[]>();

            // Elements alternate key, value. For example, the queue [k1, v1, k2] yields {k1: v1},
            // and the trailing k2 is dropped by the second empty check.
            while (true)
            {
                if (this.unpacker.IsEmpty())
                {
                    break;
                }

                // PackKey writes keys with a trailing '\0', so it is trimmed here; "id\0" becomes
                // "id".
                var key = KeyEncoding.GetString(this.unpacker.ElementsQueue.Dequeue()).TrimEnd(new[] {'\0'});
                if (this.unpacker.IsEmpty())
                {
                    break;
                }
                // Add throws ArgumentException if the same key appears twice in the buffer.
                this.map.Add(key, this.unpacker.ElementsQueue.Dequeue());
            }
        }

        /// <summary>
        /// The whole buffer is parsed eagerly by the constructor, so malformed input fails here
        /// rather than in the getters.
        /// </summary>
        public static KeyValueUnPacker FromBytes(byte[] buffer, System.Text.Encoding keyEncoding)
        {
            if (buffer == null)
            {
                throw new NullReferenceException("buffer");
            }
            if (keyEncoding == null)
            {
                throw new NullReferenceException("keyEncoding");
            }
           
            return new KeyValueUnPacker(buffer, keyEncoding);
        }

        public bool Exists(string key)
        {
            return map.ContainsKey(key);
        }

        public T GetValue<T>(string key)
        {
            if (!this.map.ContainsKey(key))
            {
                throw new KeyNotFoundException(key);
            }
            // Parsing starts at offset 0 of this value's own bytes; index is passed by ref so the
            // parser can advance it.
            var index = 0;

            return unpacker.ParserCore<T>(this.map[key], ref index);
        }

        public T[] GetArrayValue<T>(string key)
        {
            if (!this.map.ContainsKey(key))
            {
                throw new KeyNotFoundException(key);
            }

            return unpacker.ParserArrayCore<T>(this.map[key]);
        }

        public string[] GetStringArray(string key,System.Text.Encoding valueEncoding)
        {
            if (!this.map.ContainsKey(key))
            {
                throw new KeyNotFoundException(key);
            }
            return unpacker.ParserStringArrayCore(map[key],valueEncoding);
        }

        public string GetAsciiValue(string key)
        {
            if (!this.map.ContainsKey(key))
            {
                throw new KeyNotFoundException(key);
            }
            return System.Text.Encoding.ASCII.GetString(this.map[key]).TrimEnd(new[] {'\0'});
        }

        public string GetUnicodeValue(string key)
        {
            if (!this.map.ContainsKey(key))
            {
                throw new KeyNotFoundException(key);
            }
            return System.Text.Encoding.Unicode.GetString(this.map[key]).TrimEnd(new[] {'\0'});
        }

        public string GetValue(string key, System.Text.Encoding valueEncoding)
        {
            if (!this.map.ContainsKey(key))
            {
                throw new KeyNotFoundException(key);
            }
            // The key is checked first, so a missing key throws KeyNotFoundException even when
            // valueEncoding is null.
            if (valueEncoding == null)
            {
                throw new NullReferenceException("valueEncoding");
            }

            // Trailing '\0' characters are removed, so a value written by Pack(key, string,
            // encoding), which appends '\0', reads back without it.
            return valueEncoding.GetString(this.map[key]).TrimEnd(new[] {'\0'});
        }
    }

    /// <summary>
    /// Entries land in the packer in call order, each as key then value; writing the same key twice
    /// is accepted here, but reading that buffer back then fails in KeyValueUnPacker.
    /// </summary>
    public class KeyValuePacker : IDisposable
    {
        static readonly Type StringType = typeof(string);

        MsgPacker _packer;
        /// <summary>
        /// True only for the parameterless constructor, which creates its own packer; a packer
        /// passed in is cleared on entry but never disposed here.
        /// </summary>
        bool isNeedDispose;

        /// <summary>
        /// Must match the keyEncoding later given to KeyValueUnPacker.FromBytes, or keys will not
        /// decode to the same strings.
        /// </summary>
        public System.Text.Encoding KeyEncoding { get; set; } = System.Text.Encoding.ASCII;

        public KeyValuePacker()
        {
            this._packer = new MsgPacker();
            this.isNeedDispose = true;
        }

        public KeyValuePacker(MsgPacker packer)
        {
            if (packer == null)
            {
                throw new NullReferenceException("packer");
            }
            this._packer = packer;
            this._packer.Clear();
        }

        /// <summary>
        /// Write-only indexer; equivalent to Pack(key, value) with the value typed as object.
        /// </summary>
        public object this[string key]
        {
            set
            {            
                this.PackKey(key);
                this._packer.Pack(value);
            }
        }

        /// <summary>
        /// Reads the packer's current bytes on every access.
        /// </summary>
        public byte[] Buffer { get { return this._packer.GetBytes(); } }

        public void Pack<T>(string key, T value)
        {
            this.PackKey(key);
            this._packer.Pack(value);
        }

        public void Pack<T>(string key, T[] value)
        {
            this.PackKey(key);
            this._packer.PackArray<T>(value);
        }

        public void Pack(string key, byte[] value)
        {
            this.PackKey(key);
            this._packer.PackBytes(value);
        }

        public void PackAsciiValue(string key, string value)
        {
            this.PackKey(key);
            this._packer.PackAsciiString(value);
        }

        public void PackUnicodeValue(string key, string value)
        {
            this.PackKey(key);
            this._packer.PackUnicodeString(value);
        }

        public void Pack(string key, string value, System.Text.Encoding valueEncoding)
        {
            this.PackKey(key);
            // With Encoding.Unicode the appended terminator becomes two zero bytes; either way the
            // reader's TrimEnd removes it.
            this._packer.PackBytes(valueEncoding.GetBytes(value + '\0'));
        }

        public void Pack(string key, string[] value, System.Text.Encoding valueEncoding)
        {
            this.PackKey(key);
            this._packer.PackStringArray(value, valueEncoding);
        }

        private void PackKey(string key)
        {
            this._packer.PackBytes(this.KeyEncoding.GetBytes(key + '\0'));
        }

        /// <summary>
        /// An owned packer is disposed and set to null, so any later Pack call on this instance
        /// fails with NullReferenceException.
        /// </summary>
        public void Dispose()
        {
            if (this.isNeedDispose)
            {
                if (this._packer != null)
                {
                    this._packer.Dispose();
                    this._packer = null;
                }
            }
        }
    }

}
