namespace WelreZo.Infrastructure.Schema
{
    /// <summary>
    /// The data-dictionary queries of <see cref="OracleSchemaProvider"/>. Each reads the current schema
    /// through the USER_ views and returns its columns in the order the matching reader reads them.
    /// Oracle rejects a trailing semicolon, so none has one.
    /// </summary>
    public sealed partial class OracleSchemaProvider
    {
        private const int SchemaCommandTimeoutSeconds = 30;

        /// <summary>Table or view name, comment. Dropped (recycle bin), nested and secondary tables are left out.</summary>
        private const string TablesSql =
            "SELECT t.TABLE_NAME, c.COMMENTS FROM USER_TABLES t " +
            "LEFT JOIN USER_TAB_COMMENTS c ON c.TABLE_NAME = t.TABLE_NAME " +
            "WHERE t.DROPPED = 'NO' AND t.NESTED = 'NO' AND t.SECONDARY = 'N' " +
            "UNION ALL " +
            "SELECT v.VIEW_NAME, c.COMMENTS FROM USER_VIEWS v " +
            "LEFT JOIN USER_TAB_COMMENTS c ON c.TABLE_NAME = v.VIEW_NAME " +
            "ORDER BY 1";

        /// <summary>Table, column, type, character length, precision, scale, Y/N nullable, comment.</summary>
        private const string ColumnsSql =
            "SELECT c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, c.CHAR_LENGTH, c.DATA_PRECISION, c.DATA_SCALE, " +
            "c.NULLABLE, m.COMMENTS " +
            "FROM USER_TAB_COLUMNS c " +
            "LEFT JOIN USER_COL_COMMENTS m ON m.TABLE_NAME = c.TABLE_NAME AND m.COLUMN_NAME = c.COLUMN_NAME " +
            "ORDER BY c.TABLE_NAME, c.COLUMN_ID";

        /// <summary>Table, column of every primary-key column.</summary>
        private const string PrimaryKeysSql =
            "SELECT cc.TABLE_NAME, cc.COLUMN_NAME " +
            "FROM USER_CONSTRAINTS k " +
            "JOIN USER_CONS_COLUMNS cc ON cc.CONSTRAINT_NAME = k.CONSTRAINT_NAME " +
            "WHERE k.CONSTRAINT_TYPE = 'P' " +
            "ORDER BY cc.TABLE_NAME, cc.POSITION";

        /// <summary>
        /// Table, column, referenced table, referenced column. The referenced key is looked up by its owner,
        /// so a key pointing into another schema is found too.
        /// </summary>
        private const string ForeignKeysSql =
            "SELECT fc.TABLE_NAME, fc.COLUMN_NAME, rc.TABLE_NAME, rc.COLUMN_NAME " +
            "FROM USER_CONSTRAINTS k " +
            "JOIN USER_CONS_COLUMNS fc ON fc.CONSTRAINT_NAME = k.CONSTRAINT_NAME " +
            "JOIN ALL_CONS_COLUMNS rc ON rc.OWNER = k.R_OWNER AND rc.CONSTRAINT_NAME = k.R_CONSTRAINT_NAME " +
            "AND rc.POSITION = fc.POSITION " +
            "WHERE k.CONSTRAINT_TYPE = 'R' " +
            "ORDER BY fc.TABLE_NAME, k.CONSTRAINT_NAME, fc.POSITION";
    }
}
