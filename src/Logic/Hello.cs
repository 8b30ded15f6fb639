using System;

namespace Overtime.Logic
{
    /// <summary>
    /// A one-off "we both run this mod" message exchanged when the session goes Ready. It does not
    /// reject: a mismatch is reported.
    ///
    /// Byte encoding:
    ///   [mod version string] [hash uint32] [from host bool] [content version int32] [content hash string] [content state byte]
    /// </summary>
    public readonly struct Hello
    {
        /// <summary>
        /// Sends the default content stamp.
        /// </summary>
        public Hello(string modVersion, uint configHash, bool fromHost)
            : this(modVersion, configHash, fromHost, default)
        {
        }

        public Hello(string modVersion, uint configHash, bool fromHost, ContentStamp content)
        {
            ModVersion = modVersion ?? string.Empty;
            ConfigHash = configHash;
            FromHost = fromHost;
            Content = content;
        }

        public string ModVersion { get; }

        public uint ConfigHash { get; }

        public bool FromHost { get; }

        public ContentStamp Content { get; }

        public byte[] Encode()
        {
            return new WireWriter()
                .WriteString(ModVersion)
                .WriteUInt32(ConfigHash)
                .WriteBool(FromHost)
                .WriteInt32(Content.Version)
                .WriteString(Content.Hash)
                .WriteByte((byte)Content.State)
                .ToArray();
        }

        /// <summary>
        /// Encodes the whole message just to measure it.
        /// </summary>
        public static int EncodedLength(Hello hello)
        {
            return hello.Encode().Length;
        }

        public static bool TryDecode(byte[] payload, out Hello hello)
        {
            hello = default;
            var reader = new WireReader(payload);
            // These three fields are required; a payload shorter than them fails to decode.
            if (!reader.TryReadString(out string modVersion)
                || !reader.TryReadUInt32(out uint configHash)
                || !reader.TryReadBool(out bool fromHost))
                return false;
            // A record that ends before the content stamp, or carries an unknown state, still decodes
            // with the default stamp.
            ContentStamp content = default;
            if (reader.TryReadInt32(out int contentVersion)
                && reader.TryReadString(out string contentHash)
                && reader.TryReadByte(out byte state)
                && state <= 2)
            {
                content = new ContentStamp(contentVersion, contentHash, (ContentState)state);
            }
            hello = new Hello(modVersion, configHash, fromHost, content);
            return true;
        }
    }
}
