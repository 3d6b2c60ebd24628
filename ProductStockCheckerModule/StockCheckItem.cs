/*
 * One product listing found under a saved search. The Last fields are overwritten on every check,
 * and each check also adds a StockCheckHistory row.
 */
using System;
using System.Collections.Generic;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace ProductStockCheckerModule
{
    [Serializable]
    [Table("StockCheckItems")]
    public class StockCheckItem
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Main key for matching a freshly parsed listing to this stored one; Descripton is the
        /// fallback key.
        /// </summary>
        public string VendorProductId { get; set; }
        public string Descripton { get; set; }
        public string ProductURL { get; set; }
        public string ImageURL { get; set; }
        public decimal LastPrice { get; set; }
        public DateTime? LastChecked { get; set; }
        /// <summary>
        /// Moves only when a check finds the listing available, so it keeps the time of the last
        /// such check.
        /// </summary>
        public DateTime? LastSeenAvailable { get; set; }
        public int LastQuantityAvailable { get; set; }
        public bool LastAvailability { get; set; }
        [OneToMany]
        public List<StockCheckHistory> History { get; set; }
        [ForeignKey(typeof(StockCheckTask))]
        public int TaskId { get; set; }
        [ManyToOne]
        public StockCheckTask Task { get; set; }

        /// <summary>
        /// Returns Descripton as stored, which may be null.
        /// </summary>
        public override string ToString()
        {
            return Descripton;
        }
    }
}
