/*
 * Column names shared by the flat converted table, the themes table and the talks table.
 */
namespace TED
{
    /// <summary>
    /// Strings representing DataTable field names
    /// </summary>
    public static class FieldNames
    {
        public const string Theme = "Theme";
        public const string Name = "Name";
        public const string URL = "URL";
        public const string Year = "Year";
        public const string ThemeId = "ThemeId";
        public const string Status = "Status";
        public const string Hash = "Hash";
    }
}
