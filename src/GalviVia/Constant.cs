/*
 * Shared constants: a class identifier string and a numeric exception code.
 */
namespace GalviVia
{
    public class Constant {
        public const string ClassId = "6A28A945-790C-4B68-B0F4-34EEB1626EE3";
        public const int FentetiaDemoLockedExceptionCode = -2003199591;
    }
}
