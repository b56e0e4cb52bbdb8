/*
 * Seven texture channel values, numbered from zero in declared order.
 */
namespace CyviVex
{
    public enum Channel
    {
        Aldebo,
        Normal,
        Roughness,
        Metallic,
        AO,
        Emissive,
        Specular,
    }
}
