// Stand-in for the host program's shared library Funcoes: the generic helpers that the plug-in calls.
namespace Funcoes
{
    public static class FunGenericas
    {
        public static string retornaNumeroNfse(string numero)
        {
            return numero.Trim();
        }
    }
}
