namespace KactusDiscovery
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Messaging;
    using System.Runtime.Remoting.Proxies;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Description;

    /// <summary>
    /// Opens a channel of contract T to the named service on the application server at address
    /// (host:port), over net.tcp without security.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string address, string service)
        {
            var binding = new NetTcpBinding(SecurityMode.None);
            var factory = new ChannelFactory<T>(binding, new EndpointAddress("net.tcp://" + address + "/" + service));
            KnownTypesOperationBehavior.Apply(factory.Endpoint.Contract);
            Channel = (T)new TransportErrorProxy(typeof(T), factory.CreateChannel()).GetTransparentProxy();
        }

        public T Channel { get; private set; }
    }

    /// <summary>
    /// Passes every call on to the channel, and gives its callers the errors of WCF where Mono's
    /// differ: Mono lets a lost connection through as IOException or SocketException, reports one
    /// that the server closed as a TimeoutException at once, and never faults the channel. Such a
    /// failure becomes a CommunicationException, and the channel is Faulted until it is closed.
    /// </summary>
    internal class TransportErrorProxy : RealProxy, IRemotingTypeInfo
    {
        private readonly object channel;
        private bool faulted;

        public TransportErrorProxy(Type type, object channel) : base(type)
        {
            this.channel = channel;
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o)
        {
            return fromType.IsInstanceOfType(channel);
        }

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            if (faulted && call.MethodName == "get_State" && ((ICommunicationObject)channel).State != CommunicationState.Closed)
            {
                return new ReturnMessage(CommunicationState.Faulted, null, 0, call.LogicalCallContext, call);
            }
            object[] args = call.Args;
            DateTime start = DateTime.UtcNow;
            try
            {
                return new ReturnMessage(call.MethodBase.Invoke(channel, args), args, args.Length, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException ex)
            {
                Exception error = ex.InnerException;
                if (error is IOException || error is SocketException || (error is TimeoutException && DateTime.UtcNow - start < ((IContextChannel)channel).OperationTimeout))
                {
                    faulted = true;
                    error = new CommunicationException(error.Message, error);
                }
                return new ReturnMessage(error, call);
            }
        }
    }

    /// <summary>
    /// Hands each operation's own known types to its serializers, which Mono's message formatter
    /// leaves out: without them an object that holds an object[] cannot be sent.
    /// </summary>
    public class KnownTypesOperationBehavior : DataContractSerializerOperationBehavior
    {
        private readonly OperationDescription operation;

        public KnownTypesOperationBehavior(OperationDescription operation) : base(operation)
        {
            this.operation = operation;
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return base.CreateSerializer(type, name, ns, operation.KnownTypes);
        }

        public static void Apply(ContractDescription contract)
        {
            foreach (OperationDescription operation in contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new KnownTypesOperationBehavior(operation));
            }
        }
    }
}
