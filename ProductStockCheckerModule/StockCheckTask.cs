/*
 * A saved search: the page at StockCheckURL is fetched and its listings become the Items.
 * Description and Source describe the search.
 */
using System;
using System.Collections.Generic;
using ModuleShared;
using SQLite;

namespace ProductStockCheckerModule
{
    [Serializable]
    [Table("StockCheckTasks")]
    public class StockCheckTask
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Description { get; set; }
        public StockCheckSources Source { get; set; }
        public string StockCheckURL { get; set; }
        /// <summary>
        /// Culture name that StockChecker uses to parse listed prices; a null or unknown name makes
        /// that task's check fail and be logged.
        /// </summary>
        public string CultureCode { get; set; }
        public int MaxPrice { get; set; }
        public string RequireKeywords { get; set; }
        public string IgnoreKeywords { get; set; }
        /// <summary>
        /// Set to the time a fetch starts on each check of this task.
        /// </summary>
        public DateTime? LastChecked { get; set; }
        public DateTime? LastInStock { get; set; }
        public int LastStatus { get; set; }
        [SQLiteNetExtensions.Attributes.OneToMany]
        public List<StockCheckItem> Items { get; set; }
    }
}
