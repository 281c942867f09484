/*
 * Holds process-wide proxy settings in static fields that any code may read or change.
 */
namespace BridaVik
{
    public static class DadosProxy
    {
        public static int iiPorta;
        public static string isEnderecoProxy;
        public static string isUsuario;
        public static string isSenha;
        public static bool ibUtilizaProxy;
    }
}
