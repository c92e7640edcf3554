using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;

namespace KSlMprueBD.Tests
{
    public class KSlMprueTests : IClassFixture<Servidor>, IDisposable
    {
        private readonly Servidor servidor;
        /// <summary>
        /// Every instance made by Nuevo is kept here, so Dispose closes its session even when an
        /// assertion fails partway through a test.
        /// </summary>
        private readonly List<KSlMprue> abiertos = new List<KSlMprue>();

        public KSlMprueTests(Servidor servidor)
        {
            this.servidor = servidor;
        }

        // The stand-in, like Mono's WCF, serves few sessions at once: each test closes its own.
        public void Dispose()
        {
            foreach (KSlMprue kactus in abiertos)
                kactus.Dispose();
        }

        private KSlMprue Nuevo()
        {
            KSlMprue kactus = new KSlMprue();
            kactus.Set_Appserver("localhost", servidor.Puerto);
            abiertos.Add(kactus);
            return kactus;
        }

        private KSlMprue Conectar()
        {
            KSlMprue kactus = Nuevo();
            // The assertion makes a refused login fail right here instead of surfacing later as a
            // "Debe iniciar sesión" fault.
            Assert.Equal(0, kactus.ProgramLogin(new object[] { "admin", "kactus" }, out _, out _));
            return kactus;
        }

        private static object[] Consultar(KSlMprue kactus, params object[] consulta)
        {
            object datos;
            // The row count that Generic returns is ignored; datos is the first row as an object
            // array, or null when nothing matched.
            kactus.Generic(consulta, out datos);
            return (object[])datos;
        }

        [Fact]
        public void ProgramLogin_devuelve_los_datos_del_usuario()
        {
            KSlMprue kactus = Nuevo();
            object datos;
            string error;
            Assert.Equal(0, kactus.ProgramLogin(new object[] { "admin", "kactus" }, out datos, out error));
            Assert.Equal("admin", ((object[])datos)[0]);
            Assert.Equal("Administrador", ((object[])datos)[1]);
        }

        [Fact]
        public void ProgramLogin_con_clave_errada_devuelve_1_y_el_error()
        {
            KSlMprue kactus = Nuevo();
            object datos;
            string error;
            Assert.Equal(1, kactus.ProgramLogin(new object[] { "admin", "mala" }, out datos, out error));
            Assert.Equal("Usuario o clave incorrectos", error);
        }

        [Fact]
        public void AS_GetRecords_devuelve_las_filas_y_limita_con_Count()
        {
            KSlMprue kactus = Conectar();
            int registros;
            object parametros = DBNull.Value;
            object ownerData = null;
            object[] filas = (object[])kactus.AS_GetRecords("EMPLEADOS", -1, out registros, 0, null, ref parametros, ref ownerData);
            // This is at least 3 rather than exactly 3 because AS_ApplyUpdates_inserta_la_fila may
            // already have added a row to the shared database.
            Assert.True(registros >= 3);
            Assert.Equal(registros, filas.Length);
            Assert.Equal("Ana Pérez", ((object[])filas[0])[1]);
            parametros = DBNull.Value;
            filas = (object[])kactus.AS_GetRecords("EMPLEADOS", 2, out registros, 0, "", ref parametros, ref ownerData);
            Assert.Equal(2, registros);
            Assert.Equal(2, filas.Length);
        }

        [Fact]
        public void AS_ApplyUpdates_inserta_la_fila()
        {
            KSlMprue kactus = Conectar();
            int errores;
            object ownerData = null;
            object delta = new object[] { new object[] { 10, "Pedro Díaz", "Auxiliar", 1200000.0 } };
            Assert.Equal(DBNull.Value, kactus.AS_ApplyUpdates("EMPLEADOS", delta, 0, out errores, ref ownerData));
            Assert.Equal(0, errores);
            int registros;
            // Each element of Params binds, in order, to a ? in CommandText.
            object parametros = new object[] { 10 };
            object[] filas = (object[])kactus.AS_GetRecords("EMPLEADOS", -1, out registros, 0, "SELECT NOMBRE FROM EMPLEADOS WHERE CODIGO = ?", ref parametros, ref ownerData);
            Assert.Equal("Pedro Díaz", ((object[])filas[0])[0]);
        }

        [Fact]
        public void AS_GetProviderNames_AS_GetParams_AS_RowRequest_y_AS_DataRequest_leen_el_proveedor()
        {
            KSlMprue kactus = Conectar();
            object ownerData = null;
            Assert.Contains("EMPLEADOS", (string)kactus.AS_GetProviderNames());
            // AS_GetParams gives the table's column names in their declared order.
            Assert.Equal(new object[] { "CODIGO", "NOMBRE", "CARGO", "SALARIO" }, (object[])kactus.AS_GetParams("EMPLEADOS", ref ownerData));
            // AS_RowRequest matches on the table's first column, so this asks for the row with
            // CODIGO = 2.
            Assert.Equal("Luis Gómez", ((object[])kactus.AS_RowRequest("EMPLEADOS", 2, 0, ref ownerData))[1]);
            object[] filas = (object[])kactus.AS_DataRequest("EMPLEADOS", new object[] { 1, 3 });
            Assert.Equal(2, filas.Length);
            Assert.Equal("Marta Ruiz", ((object[])filas[1])[1]);
        }

        [Fact]
        public void AS_Execute_devuelve_las_filas_cambiadas()
        {
            KSlMprue kactus = Conectar();
            object parametros = new object[] { "Tesorera", 3 };
            object ownerData = null;
            kactus.AS_Execute("EMPLEADOS", "UPDATE EMPLEADOS SET CARGO = ? WHERE CODIGO = ?", ref parametros, ref ownerData);
            // After AS_Execute, OwnerData holds the number of rows changed, which here is the
            // single employee with code 3.
            Assert.Equal(1, ownerData);
            Assert.Equal("Tesorera", Consultar(kactus, "SELECT CARGO FROM EMPLEADOS WHERE CODIGO = ?", 3)[0]);
        }

        [Fact]
        public void Generic_devuelve_la_primera_fila()
        {
            KSlMprue kactus = Conectar();
            object datos;
            Assert.Equal(1, kactus.Generic(new object[] { "SELECT NOMBRE FROM EMPLEADOS WHERE CODIGO = ?", 1 }, out datos));
            Assert.Equal("Ana Pérez", ((object[])datos)[0]);
            // Passing DBNull.Value instead of a query array yields 0 rows.
            Assert.Equal(0, kactus.Generic(DBNull.Value, out datos));
        }

        [Fact]
        public void BuscarFechaServidor_devuelve_la_fecha_del_servidor()
        {
            KSlMprue kactus = Conectar();
            // The server runs on this machine, so its clock can differ from DateTime.Now only by
            // the time the call takes.
            Assert.True(Math.Abs((kactus.BuscarFechaServidor() - DateTime.Now).TotalMinutes) < 1);
        }

        [Fact]
        public void ActualizarSalidas_y_BuscarPathProgramaArreglo()
        {
            KSlMprue kactus = Conectar();
            // SQLite integers arrive as long, which is why this line casts and AsignaEmpresa's
            // test compares against 7L.
            long salidas = (long)Consultar(kactus, "SELECT SALIDAS FROM PROGRAMAS WHERE CODIGO = ?", "NM001")[0];
            kactus.ActualizarSalidas("NM001");
            Assert.Equal(salidas + 1, Consultar(kactus, "SELECT SALIDAS FROM PROGRAMAS WHERE CODIGO = ?", "NM001")[0]);
            object rutas;
            kactus.BuscarPathProgramaArreglo(new object[] { "NM001", "XX999" }, "/e:1", "A", "admin", out rutas);
            // XX999 has no PROGRAMAS row, so its slot is an empty string; a route that is found
            // gets pStParams appended after one space.
            Assert.Equal(new object[] { @"C:\Kactus\Nomina.exe /e:1", "" }, (object[])rutas);
        }

        [Fact]
        public void GenerarRMT_guarda_los_datos_del_usuario()
        {
            KSlMprue kactus = Conectar();
            // The server stores the logged-in user and the inputs joined by "|", for example
            // "NM001|2026-12", and returns the new rowid that the query below looks up.
            int id = kactus.GenerarRMT(new object[] { "NM001", "2026-12" });
            Assert.Equal(new object[] { "admin", "NM001|2026-12" }, Consultar(kactus, "SELECT USUARIO, DATOS FROM RMT WHERE ID = ?", id));
        }

        [Fact]
        public void AsignaEmpresa_cambia_la_empresa_del_usuario()
        {
            KSlMprue kactus = Conectar();
            // Only the company is sent; the server takes the user code from the session that
            // Conectar opened.
            kactus.AsignaEmpresa(new object[] { 7 });
            Assert.Equal(7L, Consultar(kactus, "SELECT EMPRESA FROM USUARIOS WHERE CODIGO = ?", "admin")[0]);
        }

        [Fact]
        public void EjecutarSQL_devuelve_filas_o_el_error_de_SQLite()
        {
            KSlMprue kactus = Conectar();
            object datos;
            string error;
            Assert.Equal(0, kactus.EjecutarSQL(new object[] { "SELECT CODIGO FROM PROGRAMAS WHERE RUTA LIKE ?", "%Personal%" }, out datos, out error));
            Assert.Equal("RH002", ((object[])((object[])datos)[0])[0]);
            // A statement SQLite cannot parse gives 1, null data and SQLite's own message.
            Assert.Equal(1, kactus.EjecutarSQL(new object[] { "SELEC 1" }, out datos, out error));
            Assert.Contains("syntax error", error);
        }

        [Fact]
        public void Los_fallos_del_servidor_llegan_como_COMException()
        {
            KSlMprue kactus = Nuevo();
            // Without a login the server refuses the call, and its fault message arrives as the
            // COMException message.
            Assert.Equal("Debe iniciar sesión", Assert.Throws<COMException>(() => kactus.AS_GetProviderNames()).Message);
            kactus = Conectar();
            int registros;
            object parametros = DBNull.Value;
            object ownerData = null;
            Assert.Contains("no such table", Assert.Throws<COMException>(() => kactus.AS_GetRecords("NOEXISTE", -1, out registros, 0, "", ref parametros, ref ownerData)).Message);
        }

        [Fact]
        public void Dispose_cierra_el_canal()
        {
            KSlMprue kactus = Conectar();
            kactus.Dispose();
            Assert.Throws<COMException>(() => kactus.BuscarFechaServidor());
        }

        [Fact]
        public void Tras_caerse_el_servidor_AS_GetRecords_se_reconecta_y_Generic_no()
        {
            KSlMprue registros = Conectar();
            KSlMprue generico = Conectar();
            // Killing the process breaks the channels of both instances, and Iniciar later
            // restarts it on the same port.
            servidor.Detener();
            int cuantos;
            object parametros = DBNull.Value;
            object ownerData = null;
            Assert.Throws<COMException>(() => registros.AS_GetRecords("EMPLEADOS", -1, out cuantos, 0, "", ref parametros, ref ownerData));
            servidor.Iniciar();
            // Exactly 3, because the restarted process rebuilt its in-memory database from
            // datos.sql and so dropped any rows other tests had inserted.
            Assert.Equal(3, ((object[])registros.AS_GetRecords("EMPLEADOS", -1, out cuantos, 0, "", ref parametros, ref ownerData)).Length);
            object datos;
            // Unlike AS_GetRecords, Generic keeps the dead channel and fails again.
            Assert.Throws<COMException>(() => generico.Generic(new object[] { "SELECT 1" }, out datos));
            abiertos.Remove(generico); // its connection died with the server: Close would fail
        }
    }
}
