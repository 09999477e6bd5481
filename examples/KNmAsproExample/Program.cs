// Ejemplo: hace lo que hace el cliente Delphi MIDAS con KNmAspro.
// Uso: KNmAsproExample.exe host:puerto usuario contraseña empresa "SQL"
using System;
using System.Linq;
using KNmAsproBD;

namespace KNmAsproExample
{
    public static class Program
    {
        /// <summary>
        /// Turns a value into console text: an object[] is printed as a bracketed list whose
        /// elements go through this same method, so { { 1L, "Ana" } } prints as [[1, Ana]] and null
        /// prints as an empty string.
        /// </summary>
        private static string Texto(object pValor)
        {
            object[] arreglo = pValor as object[];
            return arreglo == null ? Convert.ToString(pValor) : "[" + string.Join(", ", arreglo.Select(Texto)) + "]";
        }

        public static int Main(string[] args)
        {
            // The using block disposes the client when Main ends; the tests show that calls made
            // after Dispose fail.
            using (KNmAspro aspro = new KNmAspro())
            {
                aspro.Set_Appserver(args[0], "KNmAsproWCF");

                object dataOut;
                string error;
                // args[1] and args[2] are sent as user and password, and only a return of 1 is
                // treated as a rejected login; missing arguments throw IndexOutOfRangeException.
                int nRet = aspro.ProgramLogin(new object[] { args[1], args[2] }, out dataOut, out error);
                Console.WriteLine("ProgramLogin: " + nRet + " " + Texto(dataOut));
                if (nRet == 1)
                {
                    Console.WriteLine("Error: " + error);
                    return 1;
                }

                aspro.AsignaEmpresa(new object[] { args[3] });
                Console.WriteLine("AsignaEmpresa: " + args[3]);

                nRet = aspro.EjecutarSQL(new object[] { args[4] }, out dataOut, out error);
                Console.WriteLine("EjecutarSQL: " + nRet + " " + Texto(dataOut) + " " + error);

                object[] proveedores = (object[])aspro.AS_GetProviderNames();
                Console.WriteLine("AS_GetProviderNames: " + Texto(proveedores));
                if (proveedores.Length > 0)
                {
                    int recsOut;
                    object parametros = DBNull.Value;
                    object ownerData = null;
                    // A count of -1 asks for every row, and an empty CommandText reads the
                    // provider table itself; parametros and ownerData are ref, so the call may
                    // replace them.
                    object filas = aspro.AS_GetRecords((string)proveedores[0], -1, out recsOut, 0, "", ref parametros, ref ownerData);
                    Console.WriteLine("AS_GetRecords " + proveedores[0] + ": " + recsOut + " " + Texto(filas));
                }

                Console.WriteLine("BuscarFechaServidor: " + aspro.BuscarFechaServidor().ToString("yyyy-MM-dd HH:mm:ss"));
            }
            return 0;
        }
    }
}
