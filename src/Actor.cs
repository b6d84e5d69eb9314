/*
 * Declares two enums: a byte-sized kind of actor and a five-value gravity mode.
 */
namespace PainMod
{
    public enum ActorKind : byte { Asura, Animal, Preta, Human, Naraka, Dog }
    public enum GravMode { None, Pull, Hold, Repel, Restrain }
}
