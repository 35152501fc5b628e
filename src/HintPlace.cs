/*
 * Three placement choices for a hint: below, above, or off.
 */
namespace ValheimAnno
{
    public enum HintPlace
    {
        Below,
        Above,
        Off,
    }
}
