/*
 * Declares the message types a client sends to the code-inspection server's FileParser service.
 * Each nested class is one call, its DataMember fields are the arguments, and a nested ReturnValue
 * class, where present, holds the reply fields. InvokeOnServer.GetTarget_nocache reads the
 * Service, Class and Server attributes from the enclosing FileParser class. Because no message
 * carries a Method attribute, each message's own type name becomes the method name. Messages
 * deriving from InvokeInstanceMessage act on an existing parser object, and the others do not.
 */
using System;
using System.Runtime.Serialization;
using vaIPCnet;

namespace TelvoVan.VaCodeInspections.IPC.Messages
{
    /// <summary>
    /// Attributes here are searched after those on a message type, so for any attribute kind set on
    /// both, the message's own attribute is the one used.
    /// </summary>
    [Service("CI")]
    [Class("FileParser")]
    [Server("VaCodeInspectionsServer.exe")]
    [QuickCall]
    public static class FileParser
    {
        [DataContract]
        [LengthyCall]
        public class Parse : InvokeInstanceMessage
        {
            [DataMember]
            public ParseData data;

            [DataContract]
            public new class ReturnValue : Reply
            {
                [DataMember]
                public ParseResultsSketch results;
            }
        }

        [DataContract]
        public class get_filePath : InvokeInstanceMessage
        {
            [DataContract]
            public new class ReturnValue : Reply
            {
                [DataMember]
                public string path;
            }
        }

        [DataContract]
        [LengthyCall]
        public class ClaimReplacementsNew : InvokeMessage
        {
            [DataMember]
            public Int32 token;

            [DataContract]
            public new class ReturnValue : Reply
            {
                [DataMember]
                public System.Collections.Generic.List<ReplacementSketch> replacements;
            }
        }

        [DataContract]
        [LengthyCall]
        public class FormatCode : InvokeMessage
        {
            [DataMember]
            public string code;

            [DataMember]
            public FormatStyle style;

            [DataMember]
            public UInt32 column_limit;

            [DataMember]
            public UInt32 indent_width;

            [DataMember]
            public Boolean use_tabs;

            [DataContract]
            public new class ReturnValue : Reply
            {
                [DataMember]
                public string formatted_code = null;
            }
        }

        [DataContract]
        [ReturnValueType(typeof(ConstructorReply))]
        public class Constructor : InvokeMessage
        {
            [DataMember]
            public string filePath;

            [DataMember]
            public CompilationOptions compilationOptions; 
        }

        [DataContract]
        public class Destructor : InvokeInstanceMessage
        {
        }

        [DataContract]
        [ReturnValueType(typeof(CheckInstanceReply))]
        public class CheckInstance : InvokeInstanceMessage
        {
        }

        [DataContract]
        public class DumpAll : InvokeMessage
        {
        }

        [DataContract]
        public class Enable : InvokeInstanceMessage
        {
            [DataMember]
            public Boolean enabled;
        }
    }
}
