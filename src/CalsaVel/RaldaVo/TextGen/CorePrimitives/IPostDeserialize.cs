/*
 * Declares the hook that SerializerCache.Deserialize calls on a freshly deserialized object that
 * implements it.
 */
namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
    public interface IPostDeserialize
    {
        void PostDeserialize();
    }
}
