using System;
using System.Runtime.Serialization;

namespace vaIPCnet
{
    [DataContract]
    public class Message
    {
        [DataMember]
        public string message;

        public R MakeReply<R>() where R : Reply, new()
        {
            return new R();
        }
    }

    [DataContract]
    public class InvokeMessage : Message
    {
        [DataMember]
        public string _class;

        [DataMember]
        public string method;

        [DataContract]
        public class ReturnValue : Reply
        {
        }

        public InvokeMessage()
        {
            message = "invoke";
        }
    }

    [DataContract]
    public class InvokeInstanceMessage : InvokeMessage
    {
        [DataMember]
        public Instance instance;
    }

    // [ReturnValue] is inherited: a nested reply class of a message is its return type.
    [DataContract]
    [ReturnValue]
    public class Reply
    {
        [DataMember]
        public string error_message;

        [DataMember]
        public string debug_reply;
    }

    [DataContract]
    public class ConstructorReply : Reply
    {
        [DataMember]
        public Instance instance;
    }

    [DataContract]
    public class CheckInstanceReply : Reply
    {
        [DataMember]
        public bool ok;
    }
}
