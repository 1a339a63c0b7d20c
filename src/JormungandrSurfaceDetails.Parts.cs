namespace JormungandrWorldSerpent
{
internal static partial class JormungandrSurfaceDetails
{
    // The table's geometry comes from the boss art, which is missing; empty, the shell goes without the fine detail parts.
    internal static readonly Part[] Parts = new Part[0];
}
}
