/*
 * Connects to the application server named on the command line, logs in, and prints the user row,
 * the server date, the provider names and every EMPLEADOS row; Main returns 1 with the server's
 * message when the login is refused.
 */
using KSlMprueBD;
using System;

namespace Cliente
{
    // What a Delphi MIDAS client does with the COM class: create it, point it at the server, log in and call it.
    public class Program
    {
        public static int Main(string[] args)
        {
            using (KSlMprue kactus = new KSlMprue())
            {
                kactus.Set_Appserver(args[0], args[1]);
                object datos;
                string error;
                // args[2] and args[3] are the user code and password; a result of 1 means the
                // login was rejected and error holds the reason.
                if (kactus.ProgramLogin(new object[] { args[2], args[3] }, out datos, out error) == 1)
                {
                    Console.WriteLine(error);
                    return 1;
                }
                Console.WriteLine("Usuario: " + string.Join(", ", (object[])datos));
                Console.WriteLine("Fecha del servidor: " + kactus.BuscarFechaServidor());
                Console.WriteLine("Proveedores: " + kactus.AS_GetProviderNames());
                int registros;
                object parametros = DBNull.Value;
                object ownerData = null;
                // Count -1 asks for all rows, and an empty CommandText reads the whole provider
                // table.
                object filas = kactus.AS_GetRecords("EMPLEADOS", -1, out registros, 0, "", ref parametros, ref ownerData);
                foreach (object[] fila in (object[])filas)
                    Console.WriteLine(string.Join(" | ", fila));
            }
            return 0;
        }
    }
}
