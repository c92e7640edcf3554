// Stand-in for the Kactus application server: the operations of IKactusWcfService, one instance a session,
// computed from what they receive and from the in-memory SQLite database.
using KSlMprueBD.ServiceReference;
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace KSlMprueWCF
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class Servicio : IKactusWcfService
    {
        public static readonly SqliteConnection bd = new SqliteConnection("Data Source=:memory:");
        private string usuario;

        private void Sesion()
        {
            if (usuario == null)
                throw new Exception("Debe iniciar sesión");
        }

        // cambiados: the rows changed, -1 for a query.
        private static object[] Ejecutar(string sql, object[] pars, int max, out int cambiados)
        {
            lock (bd)
            {
                using (SqliteCommand cmd = new SqliteCommand(sql, bd))
                {
                    foreach (object par in pars ?? new object[0])
                        cmd.Parameters.Add(new SqliteParameter { Value = par });
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        bool consulta = r.FieldCount > 0;
                        List<object> filas = new List<object>();
                        while ((max < 0 || filas.Count < max) && r.Read())
                        {
                            object[] fila = new object[r.FieldCount];
                            r.GetValues(fila);
                            filas.Add(fila.Select(v => v is DBNull ? null : v).ToArray());
                        }
                        r.Close();
                        cambiados = consulta ? -1 : r.RecordsAffected;
                        return filas.ToArray();
                    }
                }
            }
        }

        private static object[] Filas(string sql, params object[] pars)
        {
            return Ejecutar(sql, pars, -1, out _);
        }

        private static object[] Columnas(string ProviderName)
        {
            lock (bd)
            {
                using (SqliteCommand cmd = new SqliteCommand("SELECT * FROM " + ProviderName, bd))
                using (SqliteDataReader r = cmd.ExecuteReader())
                    return Enumerable.Range(0, r.FieldCount).Select(i => (object)r.GetName(i)).ToArray();
            }
        }

        private static object Primero(object fila)
        {
            return ((object[])fila)[0];
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Sesion();
            List<object> fallidas = new List<object>();
            foreach (object[] fila in (object[])Delta)
            {
                if (MaxErrors >= 0 && fallidas.Count > MaxErrors)
                    break;
                try
                {
                    Filas("INSERT INTO " + ProviderName + " VALUES (" + string.Join(", ", fila.Select(v => "?")) + ")", fila);
                }
                catch (SqliteException)
                {
                    fallidas.Add(fila);
                }
            }
            ErrorCount = fallidas.Count;
            return fallidas.Count == 0 ? null : fallidas.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Sesion();
            bool sinParametros = Params == null || (Params.Length == 1 && "".Equals(Params[0]));
            object[] filas = string.IsNullOrEmpty(CommandText)
                ? Ejecutar("SELECT * FROM " + ProviderName, null, Count, out _)
                : Ejecutar(CommandText, sinParametros ? null : Params, Count, out _);
            RecsOut = filas.Length;
            return filas;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Sesion();
            return Filas("SELECT * FROM " + ProviderName + " WHERE " + Columnas(ProviderName)[0] + " IN (" + string.Join(", ", Data.Select(v => "?")) + ")", Data);
        }

        public object AS_GetProviderNames()
        {
            Sesion();
            return string.Join(",", Filas("SELECT name FROM sqlite_master WHERE type = 'table'").Select(Primero));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Sesion();
            return Columnas(ProviderName);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Sesion();
            return Filas("SELECT * FROM " + ProviderName + " WHERE " + Columnas(ProviderName)[0] + " = ?", Row).FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Sesion();
            int cambiados;
            Ejecutar(CommandText, Params as object[], -1, out cambiados);
            OwnerData = cambiados;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = (object[])Filas("SELECT CODIGO, NOMBRE, EMPRESA FROM USUARIOS WHERE CODIGO = ? AND CLAVE = ?", pDataIN).FirstOrDefault();
            if (pDataOUT == null)
            {
                pStError = "Usuario o clave incorrectos";
                return 1;
            }
            usuario = (string)pDataOUT[0];
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Sesion();
            object[] filas = "".Equals(pDataIN[0]) ? new object[0] : Filas((string)pDataIN[0], pDataIN.Skip(1).ToArray());
            pDataOUT = (object[])filas.FirstOrDefault();
            return filas.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Sesion();
            Filas("UPDATE PROGRAMAS SET SALIDAS = SALIDAS + 1 WHERE CODIGO = ?", pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Sesion();
            pDataOUT = new object[pArrPrograma.Length];
            for (int i = 0; i < pArrPrograma.Length; i++)
            {
                object fila = Filas("SELECT RUTA FROM PROGRAMAS WHERE CODIGO = ?", pArrPrograma[i]).FirstOrDefault();
                pDataOUT[i] = fila == null ? "" : Primero(fila) + (string.IsNullOrEmpty(pStParams) ? "" : " " + pStParams);
            }
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Sesion();
            return Convert.ToInt32(Primero(Filas("INSERT INTO RMT (USUARIO, DATOS) VALUES (?, ?); SELECT last_insert_rowid()", usuario, string.Join("|", pDataIN))[0]));
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Sesion();
            Filas("UPDATE USUARIOS SET EMPRESA = ? WHERE CODIGO = ?", pDataIN[0], usuario);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Sesion();
            try
            {
                int cambiados;
                object[] filas = Ejecutar((string)pDataIN[0], pDataIN.Skip(1).ToArray(), -1, out cambiados);
                pDataOUT = cambiados < 0 ? filas : new object[] { cambiados };
                pStError = "";
                return 0;
            }
            catch (SqliteException e)
            {
                pDataOUT = null;
                pStError = e.Message;
                return 1;
            }
        }
    }
}
