// Stand-in for the Kactus application server: hosts IKactusWcfService over net.tcp with Mono's WCF,
// answering from an in-memory SQLite database made from datos.sql.
using KSlMprueBD.ServiceReference;
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;

namespace KSlMprueWCF
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Servicio.bd.Open();
            using (SqliteCommand cmd = new SqliteCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datos.sql")), Servicio.bd))
                cmd.ExecuteNonQuery();
            string direccion = "net.tcp://localhost:" + args[0] + "/KSlMprueWCF";
            ServiceHost host = new ServiceHost(typeof(Servicio));
            ServiceEndpoint ep = host.AddServiceEndpoint(typeof(IKactusWcfService), new NetTcpBinding(SecurityMode.None), direccion);
            foreach (OperationDescription op in ep.Contract.Operations)
            {
                op.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                op.Behaviors.Add(new Serializador(op));
            }
            host.Open();
            foreach (ChannelDispatcher cd in host.ChannelDispatchers)
                cd.ErrorHandlers.Add(new ManejadorErrores());
            Console.WriteLine("KSlMprueWCF escuchando en " + direccion);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    // Mono ignores [ServiceKnownType] on synchronous operations: object[] is added here.
    public class Serializador : DataContractSerializerOperationBehavior
    {
        public Serializador(OperationDescription op) : base(op)
        {
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return base.CreateSerializer(type, name, ns, new List<Type>(knownTypes) { typeof(object[]) });
        }
    }

    // Mono's faults carry no RelatesTo, without which the .NET client never matches them.
    // HandleError answers false: with true, Mono ends the session.
    public class ManejadorErrores : IErrorHandler
    {
        public bool HandleError(Exception error)
        {
            return false;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            MessageFault mf = MessageFault.CreateFault(new FaultCode("Sender", "http://www.w3.org/2003/05/soap-envelope"), error.Message);
            fault = Message.CreateMessage(version, mf, "http://www.w3.org/2005/08/addressing/soap/fault");
            fault.Headers.RelatesTo = OperationContext.Current.IncomingMessageHeaders.MessageId;
        }
    }
}
