using System;

namespace vaIPCnet
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ServerAttribute : Attribute
    {
        public readonly string server;
        public ServerAttribute(string server) { this.server = server; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
        public readonly string service;
        public ServiceAttribute(string service) { this.service = service; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ClassAttribute : Attribute
    {
        public readonly string _class;
        public ClassAttribute(string _class) { this._class = _class; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class MethodAttribute : Attribute
    {
        public readonly string method;
        public MethodAttribute(string method) { this.method = method; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ReturnValueTypeAttribute : Attribute
    {
        public readonly Type type;
        public ReturnValueTypeAttribute(Type type) { this.type = type; }
    }

    public class NoReturnValueAttribute : ReturnValueTypeAttribute
    {
        public NoReturnValueAttribute() : base(typeof(Reply)) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ReturnValueAttribute : Attribute
    {
    }

    public enum TimeoutType
    {
        Quick,
        Lengthy,
        Infinite
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TimeoutAttribute : Attribute
    {
        public readonly TimeoutType type;
        public TimeoutAttribute(TimeoutType type) { this.type = type; }
    }

    public class QuickCallAttribute : TimeoutAttribute
    {
        public QuickCallAttribute() : base(TimeoutType.Quick) { }
    }

    public class LengthyCallAttribute : TimeoutAttribute
    {
        public LengthyCallAttribute() : base(TimeoutType.Lengthy) { }
    }

    public class InfiniteCallAttribute : TimeoutAttribute
    {
        public InfiniteCallAttribute() : base(TimeoutType.Infinite) { }
    }

    public struct Target
    {
        public string server;
        public string service;
        public string _class;
        public string method;
        public Type return_type;
        public TimeoutType timeout_type;
    }

    public delegate void TargetModifierDelegate(ref Target target);

    public class IPCException : Exception
    {
        public IPCException(string message) : base(message) { }
    }

    public class ServerException : IPCException
    {
        public ServerException(string message) : base(message) { }
    }

    public class ServerCrashedIPCException : IPCException
    {
        public ServerCrashedIPCException(string message) : base(message) { }
    }
}
