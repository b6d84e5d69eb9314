/*
 * Defines five path identifiers, valued 0 to 4 by position.
 */
namespace PainMod
{
    /// <summary>
    /// Reordering members changes their underlying integer values.
    /// </summary>
    public enum PathId
    {
        Asura,

        Animal,

        Preta,

        Human,

        Naraka,
    }
}
