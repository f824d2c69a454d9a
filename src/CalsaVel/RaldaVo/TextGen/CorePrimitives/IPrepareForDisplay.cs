/*
 * Declares an interface with a single parameterless Prepare method.
 */
namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
    public interface IPrepareForDisplay
    {
        void Prepare();
    }
}
