/*
 * True for bone -0.05..24, above 1 unless unnamed or neck.
 */
namespace JormungandrWorldSerpent
{
    internal static class JormHeadAscentRules184
    {
        internal static bool StartSection(double bone, bool named, bool neck)
        {
            return bone >= -.05 && bone <= 24 && (bone > 1 || !named || neck);
        }
    }
}
