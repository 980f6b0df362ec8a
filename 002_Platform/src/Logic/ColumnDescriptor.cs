namespace Risk.Platform.Logic
{
    /// <summary>
    /// Defines one available column and how it should be constructed.
    /// The backend needs to be able to determine for any given column
    /// how to construct it and how each column should be aggregated.
    /// Since different databases use different syntaxes and functions to aggregate for SUM
    /// or other things (like voting for DATE etc), this becomes the basis for how the
    /// database backend should construct a potentially complex column-aggregation clause. 
    /// </summary>
    public struct ColumnDescriptor
    {
        public string DbColumnName; // CITY
        public string DbColumnSelect; // CITY (not really used but symmetry)
        public string DbAggregateSelectA; // MAX(CITY) / SUM(CITY)
        public string DbAggregateSelectB;
        /// <summary>
        /// Header text is kept apart from DbColumnName, so the displayed name can differ from the
        /// database column.
        /// </summary>
        public string HeaderName;
        public bool Aggregatable;
        /// <summary>
        /// Distributed aggregation is flagged separately from the MAX/SUM forms held in
        /// DbAggregateSelectA.
        /// </summary>
        public bool IsDistributedAggregate; // SELECT DISTRIBUTED(CITY) 
        public string DbColumnType;
    }
}
