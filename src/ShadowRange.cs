/*
 * Three shadow distance choices, from full down to short.
 */
namespace ValheimAnno
{
    public enum ShadowRange
    {
        Full,
        Medium,
        Short,
    }
}
