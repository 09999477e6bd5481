using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace KactusDiscovery
{
    //canal al servidor de aplicaciones Kactus: net.tcp://{host:puerto}/{servicio}
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string pStServidor, string pStServicio)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + pStServidor + "/" + pStServicio));
            TiposConocidosBehavior.Aplicar(factory.Endpoint.Contract);
            Channel = factory.CreateChannel();
        }
    }

    //entrega al serializador los [ServiceKnownType] de cada operación, que Mono
    //deja por fuera en las operaciones sincrónicas (object[] dentro de un object)
    public class TiposConocidosBehavior : DataContractSerializerOperationBehavior
    {
        private OperationDescription operacion;

        public TiposConocidosBehavior(OperationDescription operation) : base(operation)
        {
            operacion = operation;
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            // Union drops duplicates, so a type already in knownTypes is passed only once.
            return base.CreateSerializer(type, name, ns, knownTypes.Union(operacion.KnownTypes).ToList());
        }

        public static void Aplicar(ContractDescription contract)
        {
            foreach (OperationDescription operation in contract.Operations)
            {
                // The default behavior is taken out first, so the subclass added next is the one
                // that creates this operation's serializers.
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new TiposConocidosBehavior(operation));
            }
        }
    }
}
