/*
 * One executed query with its UTC time, server and database names, as QueryHistoryStore writes and
 * reads it.
 */
using System;

namespace SqlAssistant.Core.History
{
    /// <summary>A single recorded query execution.</summary>
    public sealed class QueryHistoryEntry
    {
        public DateTime TimestampUtc { get; set; }

        public string ServerName { get; set; } = string.Empty;

        public string DatabaseName { get; set; } = string.Empty;

        public string SqlText { get; set; } = string.Empty;
    }
}
