/*
 * Names of the DataSet tables used by the converter and the manager.
 */
namespace TED
{
    internal static class TableNames
    {
        public const string themes = "themes";
        public const string talks = "talks";
        public const string status = "status";
    }
}
