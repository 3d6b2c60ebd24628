/*
 * One row per listing per check, holding the values found and the values before it so that a
 * change can be reported without reading earlier rows.
 */
using System;
using SQLite;

namespace ProductStockCheckerModule
{
    [Serializable]
    [Table("StockCheckHistory")]
    public class StockCheckHistory
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public DateTime? Timestamp { get; set; }
        public int QuantityAvailable { get; set; }
        /// <summary>
        /// For a newly created listing the Old values are 0, 0m and false.
        /// </summary>
        public int OldQuantity { get; set; }
        public bool Available { get; set; }
        public bool OldAvailable { get; set; }
        public decimal Price { get; set; }
        public decimal OldPrice { get; set; }
        /// <summary>
        /// Time spent downloading the page. All rows from one pass of a task share this value.
        /// </summary>
        public int CheckTimeMs { get; set; }
        public HistoryEvent Event { get; set; }
        /// <summary>
        /// Links the row to its listing through SQLiteNetExtensions; ItemId holds the listing's Id.
        /// </summary>
        [SQLiteNetExtensions.Attributes.ForeignKey(typeof(StockCheckItem))]
        public int ItemId { get; set; }
        [SQLiteNetExtensions.Attributes.ManyToOne]
        public StockCheckItem Item { get; set; }
    }
}
