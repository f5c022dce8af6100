namespace Renmelor.Agent.Lambda.Instrumentation.AWS
{
    /// <summary>
    /// Tag names for database spans.
    /// </summary>
    internal static class DBTags
    {
        /// <summary>
        /// Name tag for SQL statement.
        /// </summary>
        public static string DB_STATEMENT = "db.statement";

        /// <summary>
        /// Name tag for SQL statement type.
        /// </summary>
        public static string DB_STATEMENT_TYPE = "db.statement.type";

        /// <summary>
        /// Name tag for database instance
        /// </summary>
        public static string DB_INSTANCE = "db.instance";

        /// <summary>
        /// Name tag for database type
        /// </summary>
        public static string DB_TYPE = "db.type";
    }
}
