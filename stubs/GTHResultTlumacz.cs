// Stand-in for GTHResultTlumacz, a helper library that turns an error from the ERP's automation
// (Sfera, a COM server) into readable text. Here: the exception's message, and for a COM error
// its HRESULT in hex.
using System;
using System.Runtime.InteropServices;

namespace GTHResultTlumacz
{
    public static class BledySfery
    {
        public static string Opisz(Exception ex)
        {
            if (ex == null) return "";
            string opis = ex.Message.Trim();
            if (ex is ExternalException com)
                opis += " (HRESULT 0x" + com.ErrorCode.ToString("X8") + ")";
            return opis;
        }
    }
}
