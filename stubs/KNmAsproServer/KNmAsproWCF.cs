// Stand-in del servidor de aplicaciones Kactus: cada proveedor MIDAS es una tabla de su
// base SQLite, y cada operación responde con lo que recibe y lo que tiene esa base.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Mono.Data.Sqlite;
using KNmAsproBD.ServiceReference;

namespace KNmAsproServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class KNmAsproWCF : IKNmAsproWCF
    {
        public static string CadenaConexion;
        private string usuario = "";
        private string empresa = "";

        private static object[] Consultar(string pStSQL, object[] pParams, int pNMaximo = -1)
        {
            int cambios;
            return Consultar(pStSQL, pParams, pNMaximo, out cambios);
        }

        //ejecuta el SQL con sus parámetros posicionales (?) y devuelve las filas, cada una un object[]
        private static object[] Consultar(string pStSQL, object[] pParams, int pNMaximo, out int pNCambios)
        {
            using (SqliteConnection conexion = new SqliteConnection(CadenaConexion))
            using (SqliteCommand comando = conexion.CreateCommand())
            {
                conexion.Open();
                comando.CommandText = pStSQL;
                foreach (object valor in pParams ?? new object[0])
                {
                    comando.Parameters.Add(new SqliteParameter { Value = valor ?? DBNull.Value });
                }
                List<object> filas = new List<object>();
                using (SqliteDataReader lector = comando.ExecuteReader())
                {
                    do
                    {
                        while ((pNMaximo < 0 || filas.Count < pNMaximo) && lector.Read())
                        {
                            object[] fila = new object[lector.FieldCount];
                            lector.GetValues(fila);
                            //DBNull no viaja por WCF
                            filas.Add(fila.Select(v => v is DBNull ? null : v).ToArray());
                        }
                    } while (lector.NextResult());
                    pNCambios = lector.RecordsAffected;
                }
                return filas.ToArray();
            }
        }

        private static object[] Tablas()
        {
            return Consultar("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name", null).Select(f => ((object[])f)[0]).ToArray();
        }

        private static string Proveedor(string pStProveedor)
        {
            if (!Tablas().Contains(pStProveedor))
            {
                throw new FaultException("El proveedor " + pStProveedor + " no existe");
            }
            return "\"" + pStProveedor + "\"";
        }

        //filas del proveedor cuya primera columna es una de las claves
        private static IEnumerable<object> FilasPorClave(string pStProveedor, object[] pClaves)
        {
            return Consultar("SELECT * FROM " + Proveedor(pStProveedor), null).Where(f => pClaves.Any(c => Convert.ToString(c) == Convert.ToString(((object[])f)[0])));
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            string tabla = Proveedor(ProviderName);
            List<object> errores = new List<object>();
            foreach (object[] fila in (object[])Delta)
            {
                try
                {
                    Consultar("INSERT OR REPLACE INTO " + tabla + " VALUES (" + string.Join(",", fila.Select(v => "?")) + ")", fila);
                }
                catch (SqliteException e)
                {
                    errores.Add(e.Message);
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : errores.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            string tabla = Proveedor(ProviderName);
            object[] filas = Consultar(CommandText == "" ? "SELECT * FROM " + tabla : CommandText, Params, Count);
            RecsOut = filas.Length;
            return filas;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return FilasPorClave(ProviderName, Data).ToArray();
        }

        public object AS_GetProviderNames()
        {
            return Tablas();
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Consultar("PRAGMA table_info(" + Proveedor(ProviderName) + ")", null).Select(f => ((object[])f)[1]).ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return FilasPorClave(ProviderName, new[] { Row }).FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Proveedor(ProviderName);
            int cambios;
            Consultar(CommandText, Params as object[] ?? new[] { Params }, -1, out cambios);
            OwnerData = cambios;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = new object[0];
            if (string.IsNullOrEmpty(pDataIN[0] as string) || string.IsNullOrEmpty(pDataIN[1] as string))
            {
                pStError = "Usuario o contraseña no válidos";
                return 1;
            }
            usuario = (string)pDataIN[0];
            pStError = "";
            pDataOUT = new object[] { usuario };
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Consultar("CREATE TABLE IF NOT EXISTS SALIDAS (COD_PROG TEXT, USUARIO TEXT, EMPRESA TEXT, FECHA TEXT);" +
                "INSERT INTO SALIDAS VALUES (?, ?, ?, ?)", new object[] { pStCodProg, usuario, empresa, DateTime.Now.ToString("s") });
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Consultar("CREATE TABLE IF NOT EXISTS PROGRAMAS (COD_PROG TEXT PRIMARY KEY, PATH TEXT)", null);
            pDataOUT = pArrPrograma.Select(p => Consultar("SELECT PATH FROM PROGRAMAS WHERE COD_PROG = ?", new[] { p }).Select(f => ((object[])f)[0] + pStParams).FirstOrDefault() ?? "").ToArray<object>();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return Convert.ToInt32(((object[])Consultar("CREATE TABLE IF NOT EXISTS RMT (ID INTEGER PRIMARY KEY AUTOINCREMENT, USUARIO TEXT, DATOS TEXT);" +
                "INSERT INTO RMT (USUARIO, DATOS) VALUES (?, ?); SELECT last_insert_rowid()", new object[] { usuario, string.Join("|", pDataIN) })[0])[0]);
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            empresa = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = new object[0];
            pStError = "";
            try
            {
                pDataOUT = Consultar((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                return 0;
            }
            catch (SqliteException e)
            {
                pStError = e.Message;
                return 1;
            }
        }
    }
}
