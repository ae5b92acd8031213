/*
 * Name of the relation that links each theme row to its talk rows.
 */
namespace TED
{
    internal static class DataRelations
    {
        public const string themesToTalks = "themes_talks";
    }
}
