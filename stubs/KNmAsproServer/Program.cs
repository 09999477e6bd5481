// Stand-in del servidor de aplicaciones Kactus: abre el servicio KNmAsproWCF sobre net.tcp
// para que KNmAspro pueda trabajar sin el servidor real.
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using KactusDiscovery;
using KNmAsproBD.ServiceReference;

namespace KNmAsproServer
{
    public static class Servidor
    {
        public static ServiceHost Abrir(int pNPuerto, string pStBaseDatos)
        {
            KNmAsproWCF.CadenaConexion = "Data Source=" + pStBaseDatos;
            ServiceHost host = new ServiceHost(typeof(KNmAsproWCF));
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IKNmAsproWCF), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + pNPuerto + "/KNmAsproWCF");
            TiposConocidosBehavior.Aplicar(endpoint.Contract);
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            int puerto = args.Length > 0 ? int.Parse(args[0]) : 8090;
            string baseDatos = args.Length > 1 ? args[1] : "KNmAsproServer.db";
            ServiceHost host = Abrir(puerto, baseDatos);
            Console.WriteLine("Servidor KNmAsproWCF escuchando en net.tcp://localhost:" + puerto + "/KNmAsproWCF, base de datos " + baseDatos);
            if (Console.ReadLine() == null)
            {
                //sin consola (en segundo plano) sigue hasta que lo terminen
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            host.Close();
        }
    }
}
