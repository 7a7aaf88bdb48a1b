// Stand-in for Exchange's TNEF reader and writer (Microsoft.Exchange.Data.ContentTypes.Tnef),
// with only the types and members that the ExSign transport agent calls. It does not parse or
// write TNEF: the reader finds no attributes in any stream, and the writer writes no bytes, so
// a TNEF part that the agent rewrites comes out empty.
using System;
using System.IO;

namespace Microsoft.Exchange.Data.ContentTypes.Tnef
{
    public enum TnefComplianceMode { Strict, Loose }

    public enum TnefAttributeLevel { Message = 1, Attachment = 2 }

    public enum TnefAttributeTag { AttachRenderData, AttachTitle, Attachment, MapiProperties }

    public enum TnefPropertyId { AttachFilename = 0x3704, AttachContentId = 0x3712 }

    public enum TnefPropertyType { String8 = 0x001E }

    public struct TnefPropertyTag
    {
        private readonly int tag;

        public TnefPropertyTag(int tag)
        {
            this.tag = tag;
        }

        public TnefPropertyTag(TnefPropertyId id, TnefPropertyType type)
        {
            tag = ((int)id << 16) | (int)type;
        }

        public TnefPropertyId Id { get { return (TnefPropertyId)((tag >> 16) & 0xFFFF); } }
    }

    public class TnefPropertyReader
    {
        public TnefPropertyTag PropertyTag { get; private set; }

        public bool ReadNextProperty()
        {
            return false;
        }

        public string ReadValueAsString()
        {
            return null;
        }
    }

    public class TnefReader
    {
        /// <summary>
        /// The stream, codepage and compliance mode are ignored here. Exchange's reader parses the
        /// given stream.
        /// </summary>
        public TnefReader(Stream inputStream, int defaultMessageCodepage, TnefComplianceMode complianceMode)
        {
            PropertyReader = new TnefPropertyReader();
        }

        /// <summary>
        /// This is always 0 in the stub, whereas Exchange's reader takes the attachment key from
        /// the stream's header.
        /// </summary>
        public short AttachmentKey { get; private set; }
        public TnefAttributeLevel AttributeLevel { get; private set; }
        public TnefAttributeTag AttributeTag { get; private set; }
        public TnefPropertyReader PropertyReader { get; private set; }

        public bool ReadNextAttribute()
        {
            return false;
        }

        public void Close()
        {
        }
    }

    public class TnefWriter
    {
        private readonly Stream outputStream;

        public TnefWriter(Stream outputStream, short attachmentKey)
        {
            this.outputStream = outputStream;
        }

        public void StartAttribute(TnefAttributeTag tag, TnefAttributeLevel level) { }
        public void WriteProperty(TnefPropertyTag tag, string value) { }
        public void WriteProperty(TnefPropertyReader reader) { }
        public void WriteAllProperties(TnefPropertyReader reader) { }
        public void WriteAttribute(TnefReader reader) { }
        public void StartProperty(TnefPropertyTag tag) { }
        public void StartProperty(TnefPropertyTag tag, Guid propertySetGuid, int propertyId) { }
        public void WritePropertyValue(string value) { }
        public void WritePropertyValue(bool value) { }
        public void WritePropertyValue(int value) { }

        public void Close()
        {
            outputStream.Close();
        }
    }
}
