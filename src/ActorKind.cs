namespace PainMod
{
    /// <summary>
    /// Cast from PathActor.kindId, so reordering members changes which kind each stored id means.
    /// </summary>
    public enum ActorKind : byte { Asura, Dog, Animal, Preta, Human, Naraka }
}
