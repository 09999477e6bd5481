using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmAsproBD;
using Xunit;

namespace KNmAsproBD.Tests
{
    //servidor stand-in en este proceso, con puerto y base de datos propios
    public class ServidorFixture : IDisposable
    {
        /// <summary>
        /// The port stays fixed for the fixture's life, so clients already pointed at it reach the
        /// reopened host after Reiniciar.
        /// </summary>
        public readonly int Puerto;
        /// <summary>
        /// The Guid gives each fixture its own file in the temp folder, and Dispose deletes it.
        /// </summary>
        private readonly string baseDatos = Path.Combine(Path.GetTempPath(), "KNmAsproTests-" + Guid.NewGuid() + ".db");
        private ServiceHost host;

        public ServidorFixture()
        {
            // Port 0 lets the OS choose a free loopback port; the listener is stopped at once so
            // the service host can bind that number.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            Puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            host = KNmAsproServer.Servidor.Abrir(Puerto, baseDatos);
        }

        public void Reiniciar()
        {
            host.Abort();
            host = KNmAsproServer.Servidor.Abrir(Puerto, baseDatos);
        }

        public void Dispose()
        {
            host.Abort();
            File.Delete(baseDatos);
        }
    }

    public class KNmAsproTests : IClassFixture<ServidorFixture>
    {
        private readonly ServidorFixture servidor;

        public KNmAsproTests(ServidorFixture servidor)
        {
            this.servidor = servidor;
        }

        /// <summary>
        /// The login result is not checked, so Conectar("") returns a client whose login was
        /// rejected, which the last test relies on.
        /// </summary>
        private KNmAspro Conectar(string pStClave = "secreto")
        {
            KNmAspro aspro = new KNmAspro();
            aspro.Set_Appserver("localhost:" + servidor.Puerto, "KNmAsproWCF");
            object dataOut;
            string error;
            aspro.ProgramLogin(new object[] { "ana", pStClave }, out dataOut, out error);
            return aspro;
        }

        /// <summary>
        /// The first element is the SQL, and the rest fill its ? placeholders in order; asserting 0
        /// makes a SQL error fail the test here, and the result is cast to the row array.
        /// </summary>
        private static object[] SQL(KNmAspro aspro, params object[] pDataIN)
        {
            object dataOut;
            string error;
            Assert.Equal(0, aspro.EjecutarSQL(pDataIN, out dataOut, out error));
            return (object[])dataOut;
        }

        //NUMEROS hace lenta una consulta (o un trigger), y el canal deja de esperarla al medio segundo
        private static void Lento(KNmAspro aspro)
        {
            // NUMEROS holds 1 to 600, so a cross join of three copies counts 600^3 = 216,000,000
            // rows, far past half a second. The next line reads KNmAspro's private field com by
            // reflection as an IContextChannel and sets its OperationTimeout, so it breaks if that
            // field changes.
            SQL(aspro, "CREATE TABLE IF NOT EXISTS NUMEROS AS WITH RECURSIVE N(X) AS (SELECT 1 UNION ALL SELECT X + 1 FROM N WHERE X < 600) SELECT X FROM N");
            ((IContextChannel)typeof(KNmAspro).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aspro)).OperationTimeout = TimeSpan.FromSeconds(0.5);
        }

        [Fact]
        public void ProgramLogin_DevuelveUsuario_YRechazaClaveVacia()
        {
            KNmAspro aspro = new KNmAspro();
            aspro.Set_Appserver("localhost:" + servidor.Puerto, "KNmAsproWCF");
            object dataOut;
            string error;
            Assert.Equal(0, aspro.ProgramLogin(new object[] { "ana", "secreto" }, out dataOut, out error));
            // A successful login returns the user name as the only element of dataOut.
            Assert.Equal(new object[] { "ana" }, dataOut);
            Assert.Equal(1, aspro.ProgramLogin(new object[] { "ana", "" }, out dataOut, out error));
            Assert.Equal("Usuario o contraseña no válidos", error);
            //la sesión se cayó: el login no es válido
            servidor.Reiniciar();
            // After the restart, this client gets 1 and a non-empty error even with the right
            // password, after its previous login was rejected.
            Assert.Equal(1, aspro.ProgramLogin(new object[] { "ana", "secreto" }, out dataOut, out error));
            Assert.NotEmpty(error);
        }

        [Fact]
        public void EjecutarSQL_DevuelveFilas_YElErrorDeSQLite()
        {
            KNmAspro aspro = Conectar();
            // The null parameter is stored as SQL NULL.
            SQL(aspro, "CREATE TABLE SQL_PRUEBA (ID INTEGER, NOMBRE TEXT); INSERT INTO SQL_PRUEBA VALUES (?, ?), (?, ?)", 1, "Ana", 2, null);
            // INTEGER values come back as long and NULL comes back as null, so the one row with ID
            // > 1 is { 2L, null }.
            Assert.Equal(new object[] { new object[] { 2L, null } }, SQL(aspro, "SELECT * FROM SQL_PRUEBA WHERE ID > ?", 1));
            object dataOut;
            string error;
            // A malformed statement gives a return of 1 with SQLite's message in error, not an
            // exception.
            Assert.Equal(1, aspro.EjecutarSQL(new object[] { "SELEC 1" }, out dataOut, out error));
            Assert.Contains("syntax error", error);
            //el servidor ya hizo el INSERT cuando vence el tiempo: no se ejecuta otra vez
            Lento(aspro);
            Assert.Throws<COMException>(() => aspro.EjecutarSQL(new object[] { "INSERT INTO SQL_PRUEBA VALUES (3, 'Eva'); SELECT count(*) FROM NUMEROS A, NUMEROS B, NUMEROS C" }, out dataOut, out error));
            // A count of exactly 1 shows that the timed-out statement ran once, neither lost nor
            // sent again.
            Assert.Equal(new object[] { new object[] { 1L } }, SQL(aspro, "SELECT count(*) FROM SQL_PRUEBA WHERE ID = 3"));
        }

        [Fact]
        public void AS_GetProviderNames_YAS_GetParams()
        {
            KNmAspro aspro = Conectar();
            SQL(aspro, "CREATE TABLE PROVEEDOR (CODIGO TEXT, VALOR REAL)");
            Assert.Contains("PROVEEDOR", (object[])aspro.AS_GetProviderNames());
            object ownerData = null;
            // AS_GetParams lists the table's column names in declared order.
            Assert.Equal(new object[] { "CODIGO", "VALOR" }, aspro.AS_GetParams("PROVEEDOR", ref ownerData));
        }

        [Fact]
        public void AS_GetRecords_CuentaYParametros()
        {
            KNmAspro aspro = Conectar();
            SQL(aspro, "CREATE TABLE REGISTROS (ID INTEGER PRIMARY KEY, NOMBRE TEXT); INSERT INTO REGISTROS VALUES (1, 'Ana'), (2, 'Luis'), (3, 'Eva')");
            int recsOut;
            object ownerData = null;
            object parametros = DBNull.Value;
            // A count of 2 over three rows returns the first two; CommandText is null here rather
            // than "".
            object filas = aspro.AS_GetRecords("REGISTROS", 2, out recsOut, 0, null, ref parametros, ref ownerData);
            Assert.Equal(new object[] { new object[] { 1L, "Ana" }, new object[] { 2L, "Luis" } }, filas);
            Assert.Equal(2, recsOut);
            // The ref parametros comes back as "" after the call.
            Assert.Equal("", parametros);
            // A single scalar is accepted as the parameters, not only an array.
            parametros = 3;
            filas = aspro.AS_GetRecords("REGISTROS", -1, out recsOut, 0, "SELECT NOMBRE FROM REGISTROS WHERE ID = ?", ref parametros, ref ownerData);
            Assert.Equal(new object[] { new object[] { "Eva" } }, filas);
            Assert.Equal("", parametros);
            parametros = new object[] { 1, "Eva" };
            // Both placeholders are bound in order: ID = 1 matches Ana and NOMBRE = 'Eva' matches
            // ID 3, so two rows come back.
            filas = aspro.AS_GetRecords("REGISTROS", -1, out recsOut, 0, "SELECT ID FROM REGISTROS WHERE ID = ? OR NOMBRE = ?", ref parametros, ref ownerData);
            Assert.Equal(new object[] { new object[] { 1L }, new object[] { 3L } }, filas);
            Assert.Equal(2, recsOut);
        }

        [Fact]
        public void AS_ApplyUpdates_GuardaFilas_YDevuelveErrores()
        {
            KNmAspro aspro = Conectar();
            SQL(aspro, "CREATE TABLE CAMBIOS (ID INTEGER PRIMARY KEY, NOMBRE TEXT NOT NULL)");
            int errores;
            object ownerData = null;
            object delta = new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } };
            // A delta applied with no errors yields DBNull.Value and an ErrorCount of 0.
            Assert.Equal(DBNull.Value, aspro.AS_ApplyUpdates("CAMBIOS", delta, -1, out errores, ref ownerData));
            Assert.Equal(0, errores);
            Assert.Equal(new object[] { new object[] { 1L, "Ana" }, new object[] { 2L, "Luis" } }, SQL(aspro, "SELECT * FROM CAMBIOS"));
            // A NULL NOMBRE breaks the NOT NULL rule, so ErrorCount is 1 and the result holds
            // SQLite's message, which names the column.
            object resultado = aspro.AS_ApplyUpdates("CAMBIOS", new object[] { new object[] { 3, null } }, -1, out errores, ref ownerData);
            Assert.Equal(1, errores);
            Assert.Contains("NOMBRE", (string)((object[])resultado)[0]);
            //el servidor guarda el delta aunque el cliente deje de esperar: no se envía otra vez
            SQL(aspro, "CREATE TABLE LENTOS (ID INTEGER, NOMBRE TEXT); CREATE TRIGGER LENTO AFTER INSERT ON LENTOS BEGIN SELECT count(*) FROM NUMEROS A, NUMEROS B, NUMEROS C; END");
            Lento(aspro);
            Assert.Throws<COMException>(() => aspro.AS_ApplyUpdates("LENTOS", new object[] { new object[] { 1, "Ana" } }, -1, out errores, ref ownerData));
            // BEGIN IMMEDIATE takes SQLite's write lock before counting, so the count is not read
            // while the timed-out insert still holds that lock.
            Assert.Equal(new object[] { new object[] { 1L } }, SQL(aspro, "BEGIN IMMEDIATE; SELECT count(*) FROM LENTOS; COMMIT"));
        }

        [Fact]
        public void AS_RowRequest_AS_DataRequest_YAS_Execute()
        {
            KNmAspro aspro = Conectar();
            SQL(aspro, "CREATE TABLE FILAS (ID INTEGER PRIMARY KEY, NOMBRE TEXT); INSERT INTO FILAS VALUES (1, 'Ana'), (2, 'Luis'), (3, 'Eva')");
            object ownerData = null;
            // Rows are matched on their first column, so key 2 returns the single row { 2L, "Luis"
            // }.
            Assert.Equal(new object[] { 2L, "Luis" }, aspro.AS_RowRequest("FILAS", 2, 0, ref ownerData));
            Assert.Equal(new object[] { new object[] { 1L, "Ana" }, new object[] { 3L, "Eva" } }, aspro.AS_DataRequest("FILAS", new object[] { 1, 3 }));
            // DBNull.Value as Data matches no keys and gives an empty array.
            Assert.Empty((object[])aspro.AS_DataRequest("FILAS", DBNull.Value));
            object parametros = new object[] { "Z", 1 };
            aspro.AS_Execute("FILAS", "UPDATE FILAS SET NOMBRE = ? WHERE ID > ?", ref parametros, ref ownerData);
            // The UPDATE touches IDs 2 and 3, and the affected-row count 2 comes back through
            // ownerData.
            Assert.Equal(2, ownerData);
        }

        [Fact]
        public void Generic_DevuelveSuEntrada()
        {
            KNmAspro aspro = Conectar();
            object dataOut;
            // Generic echoes its input and returns the element count, 2.
            Assert.Equal(2, aspro.Generic(new object[] { "a", 7 }, out dataOut));
            Assert.Equal(new object[] { "a", 7 }, dataOut);
            // DBNull.Value arrives as a one-element array holding "", so the count is 1.
            Assert.Equal(1, aspro.Generic(DBNull.Value, out dataOut));
            Assert.Equal(new object[] { "" }, dataOut);
        }

        [Fact]
        public void BuscarFechaServidor_DevuelveElReloj()
        {
            // The host runs in this process on the same clock, so one minute either way is enough.
            Assert.InRange(Conectar().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void AsignaEmpresa_YActualizarSalidas_GuardanUsuarioYEmpresa()
        {
            KNmAspro aspro = Conectar();
            aspro.AsignaEmpresa(new object[] { "EMP01" });
            aspro.ActualizarSalidas("NOMINA");
            // The row for NOMINA holds the login user ana and the company set just before it.
            Assert.Equal(new object[] { new object[] { "ana", "EMP01" } }, SQL(aspro, "SELECT USUARIO, EMPRESA FROM SALIDAS WHERE COD_PROG = 'NOMINA'"));
        }

        [Fact]
        public void BuscarPathProgramaArreglo_DevuelveRutaYParametros()
        {
            KNmAspro aspro = Conectar();
            object dataOut;
            aspro.BuscarPathProgramaArreglo(new object[] { "P1" }, " /x", "A", "ana", out dataOut);
            // A program with no PROGRAMAS row maps to ""; this first call also creates the table
            // that the next line inserts into.
            Assert.Equal(new object[] { "" }, dataOut);
            SQL(aspro, "INSERT INTO PROGRAMAS VALUES ('P1', '/apps/p1')");
            aspro.BuscarPathProgramaArreglo(new object[] { "P1", "P2" }, " /x", "A", "ana", out dataOut);
            // The path is joined to the parameter text (" /x" gives "/apps/p1 /x"), the unknown P2
            // maps to "", and the output keeps the input order.
            Assert.Equal(new object[] { "/apps/p1 /x", "" }, dataOut);
        }

        [Fact]
        public void GenerarRMT_GuardaFilaConElUsuario()
        {
            KNmAspro aspro = Conectar();
            int id = aspro.GenerarRMT(new object[] { "a", 1 });
            // Ids come from AUTOINCREMENT, so the next call returns id + 1; DATOS joins the inputs
            // with "|", giving "a|1".
            Assert.Equal(id + 1, aspro.GenerarRMT(new object[] { "b" }));
            Assert.Equal(new object[] { new object[] { "ana", "a|1" } }, SQL(aspro, "SELECT USUARIO, DATOS FROM RMT WHERE ID = ?", id));
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            KNmAspro aspro = Conectar();
            aspro.Dispose();
            object dataOut;
            // After Dispose, calls fail with a COMException whose message names
            // ObjectDisposedException.
            Assert.Contains("ObjectDisposedException", Assert.Throws<COMException>(() => aspro.Generic(new object[] { 1 }, out dataOut)).Message);
        }

        [Fact]
        public void ProveedorDesconocido_LlegaComoCOMException()
        {
            object ownerData = null;
            // The server's fault text arrives unchanged as the COMException message.
            Assert.Equal("El proveedor NO_EXISTE no existe", Assert.Throws<COMException>(() => Conectar().AS_GetParams("NO_EXISTE", ref ownerData)).Message);
        }

        [Fact]
        public void Reconexion_AbreSesionNueva_ConElLoginGuardado()
        {
            KNmAspro aspro = Conectar();
            SQL(aspro, "CREATE TABLE RECONEXION (ID INTEGER PRIMARY KEY, NOMBRE TEXT); INSERT INTO RECONEXION VALUES (1, 'Ana')");
            servidor.Reiniciar();
            int recsOut;
            object parametros = DBNull.Value;
            object ownerData = null;
            // After the restart, AS_GetRecords still returns the data, through a new session on
            // the same client.
            Assert.Equal(new object[] { new object[] { 1L, "Ana" } }, aspro.AS_GetRecords("RECONEXION", -1, out recsOut, 0, "", ref parametros, ref ownerData));
            servidor.Reiniciar();
            //EjecutarSQL no se repite tras el TimeoutException de Mono, pero deja abierta la sesión nueva
            object dataOut;
            string error;
            Assert.Contains("El tiempo de inactividad ha sido superado", Assert.Throws<COMException>(() => aspro.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error)).Message);
            Assert.Equal(new object[] { new object[] { 1L, "Ana" } }, SQL(aspro, "SELECT * FROM RECONEXION"));
            servidor.Reiniciar();
            // Generic also fails after a restart with the same inactivity message.
            COMException e = Assert.Throws<COMException>(() => aspro.Generic(new object[] { 1 }, out dataOut));
            Assert.Contains("El tiempo de inactividad ha sido superado", e.Message);
        }

        [Fact]
        public void Reconexion_ConLoginRechazado_LanzaElErrorDelLogin()
        {
            KNmAspro aspro = Conectar("");
            servidor.Reiniciar();
            int recsOut;
            object parametros = DBNull.Value;
            object ownerData = null;
            // The restart forces a new session, whose login is the rejected one, so the call
            // throws with the login's error text.
            Assert.Equal("Usuario o contraseña no válidos", Assert.Throws<COMException>(() => aspro.AS_GetRecords("CUALQUIERA", -1, out recsOut, 0, "", ref parametros, ref ownerData)).Message);
        }
    }
}
