/*
 * Marks the current user session as ended in the local store and answers with a fixed
 * LOGOUT_RESPONSE carrying return code 0. The request text is not read.
 */
using System;

namespace TelviRel
{
    class logout
    {
        socratesConfig config;
        String logLoc = "socratesSOAP.Logout";
        SMKCOM.LOG log = new SMKCOM.LOG();
        System.Diagnostics.Stopwatch stopW = new System.Diagnostics.Stopwatch();
        // Acceso a la base de datos
        localDatabase db = new localDatabase();

        public logout(socratesConfig configuration)
        {
            config = configuration;
        }

        public String processLogout(String request)
        {
            // If logoutUser returns false, the response stays empty. An empty string is then
            // logged and returned, so the caller gets no XML at all.
            string response = "";

            // Se anota en la base de datos que la sesión de usuario ha finalizado
            if (db.logoutUser())
            {
                log.Info(logLoc,"Sesión de usuario cerrada correctamente");
                response = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                    "<LOGOUT_RESPONSE>" +
                        "<RETURN_CODE>0</RETURN_CODE>" +
                        "<RETURN_MESSAGE>logout realizado correctamente</RETURN_MESSAGE>" +
                    "</LOGOUT_RESPONSE>";
            }       
            log.Data(logLoc,"Respuesta: "+response);
            return response;
        }
    }
}
