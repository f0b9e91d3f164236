/*
 * Holds the object that caused a reference change; it stays writable afterwards.
 */
namespace Drawables
{
    public class ReferenceChangedArgs
    {
        public ReferenceChangedArgs(object instigator)
        {
            Instigator = instigator;
        }

        public object Instigator { get; set; }
    }
}
