namespace PainMod
{
    // The Paths in selection order: Asura -> Animal -> Preta -> Human -> Naraka.
    // Icon gives the path_<name> icon key of a Path.
    public static class PathIcons
    {
        public static readonly string[] Names = { "Asura", "Animal", "Preta", "Human", "Naraka" };

        public static string Icon(PathId p)
        {
            // For example, index 0 gives "path_asura". Invariant lowercasing keeps the key the
            // same under every culture.
            return "path_" + Names[(int)p].ToLowerInvariant();
        }
    }
}
