/*
 * Holds no state or behavior; its public parameterless constructor does nothing.
 */
namespace soldetec
{
    public class TLVSerealizatorCs
    {
        public TLVSerealizatorCs()
        {
        }
    }
}
