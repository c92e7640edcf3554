/*
 * COM-visible contract for the application-server calls other than the provider methods. A COM
 * client finds it by the fixed interface GUID, and the object parameters carry arrays as variants.
 */
using System;
using System.Runtime.InteropServices;

namespace KSlMprueBD
{
    [ComVisible(true)]
    [Guid("5C61DE9F-AED2-461F-BDF9-1DE75FDE4DB4")]
    public interface IKSlMprue
    {
        /// <summary>
        /// In KSlMprue this must run first, because it builds the connection that every other
        /// member uses.
        /// </summary>
        void Set_Appserver(string servidor, string puerto);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
