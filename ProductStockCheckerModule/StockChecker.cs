/*
 * Fetches each saved search's results page, parses its product listings and records what changed.
 * ProcessTasks reads every task from the datastore and handles the tasks in parallel under a lock.
 * ProcessTask downloads the page, and GetAllListings lazily turns each product article into a
 * StockCheckItem. Each listing is matched to a stored item to update it or add it, and a
 * StockCheckHistory row is stored for it. The rows go to ProcessChanges, which raises
 * StockStatusChange for those whose Event is not NoChange.
 */
using HtmlAgilityPack;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace ProductStockCheckerModule
{
    public class StockChecker
    {
        private readonly IDataStoreProvider datastore;
        private readonly ILogger log;
        private readonly IPluginMessagePusher messages;
        private readonly HttpClient client;
        /// <summary>
        /// Raised once per changed history row; because tasks run under Parallel.ForEach, handlers
        /// can be called from several threads at once.
        /// </summary>
        public event EventHandler<EventArgs<StockCheckHistory>> StockStatusChange;
        /// <summary>
        /// Each read queries the datastore again, so passes lock on passLock instead.
        /// </summary>
        private IEnumerable<StockCheckTask> Tasks => datastore.Get<StockCheckTask>();
        private readonly object passLock = new();

        public StockChecker(IDataStoreProvider datastore, ILogger log, IPluginMessagePusher messages)
        {
            datastore.RegisterRecordType<StockCheckTask>();
            datastore.RegisterRecordType<StockCheckItem>();
            datastore.RegisterRecordType<StockCheckHistory>();
            this.datastore = datastore;
            this.log = log;
            this.messages = messages;
            // One HttpClient serves every task, including those running concurrently.
            this.client = new HttpClient();
        }

        public void ProcessTasks()
        {
            lock (passLock)
            Parallel.ForEach(Tasks, (t) =>
            {
                ProcessChanges(ProcessTask(t).UnwrapTask());
            });
        }

        private void ProcessChanges(IEnumerable<StockCheckHistory> changes)
        {
            // New listings carry Create and are therefore always raised; only matched listings
            // whose values all match are skipped.
            foreach (var history in changes.Where((c) => c.Event != HistoryEvent.NoChange))
            {
                StockStatusChange?.Invoke(this, new EventArgs<StockCheckHistory>(history));
            }
        }

        private async Task<IEnumerable<StockCheckHistory>> ProcessTask(StockCheckTask t)
        {
            // Kept outside the try, so listings stored before a failure still report their history.
            List<StockCheckHistory> historyItems = new List<StockCheckHistory>();
            try
            {
                // LastChecked doubles as the start time for the duration measured below.
                t.LastChecked = DateTime.UtcNow;
                var result = GetAllListings(await client.GetStringAsync(t.StockCheckURL), t);
                // GetAllListings yields lazily, so this covers only the download; parsing happens
                // inside the foreach below.
                int checkTime = (int)DateTime.UtcNow.Subtract(t.LastChecked.Value).TotalMilliseconds;
                foreach (var item in result)
                {
                    // Match on vendor product id first, then on description; if Items is null or
                    // nothing matches, the listing is treated as new.
                    var existing = t.Items?.FirstOrDefault((e) => e.VendorProductId == item.VendorProductId) ?? t.Items?.FirstOrDefault((e) => e.Descripton == item.Descripton);
                    HistoryEvent eventType = HistoryEvent.Create;
                    int oldQuantity = 0;
                    decimal oldPrice = default;
                    bool oldAvailability = false;
                    if (existing != null)
                    {
                        // Flags accumulate from NoChange: a price falling from 499.99 to 449.99
                        // while going out of stock gives PriceChange|AvailabilityChange = 6, and
                        // an unchanged listing stays 0.
                        HistoryEvent newEvent = HistoryEvent.NoChange;
                        oldQuantity = existing.LastQuantityAvailable;
                        oldPrice = existing.LastPrice;
                        oldAvailability = existing.LastAvailability;
                        if (existing.LastPrice != item.LastPrice)
                            newEvent |= HistoryEvent.PriceChange;
                        if (existing.LastAvailability != item.LastAvailability)
                            newEvent |= HistoryEvent.AvailabilityChange;
                        if (existing.LastQuantityAvailable != item.LastQuantityAvailable)
                            newEvent |= HistoryEvent.StockLevelChange;
                        eventType = newEvent;
                        existing.LastPrice = item.LastPrice;
                        existing.LastAvailability = item.LastAvailability;
                        existing.LastQuantityAvailable = item.LastQuantityAvailable;
                        existing.LastChecked = DateTime.UtcNow;
                        existing.LastSeenAvailable = item.LastAvailability ? existing.LastChecked : existing.LastSeenAvailable;
                        existing.ImageURL = item.ImageURL;
                        // Refreshing the description keeps a later description-based match working
                        // when the title changes but the id does not.
                        existing.Descripton = item.Descripton;
                        datastore.Update(existing);
                    }
                    else
                    {
                        // The parsed listing itself becomes the stored record, linked to its task
                        // by TaskId.
                        existing = item;
                        existing.History = new List<StockCheckHistory>();
                        existing.TaskId = t.Id;
                        existing.Task = t;
                        datastore.Add(existing);
                    }
                    // In both branches existing now holds this check's values, so the new values
                    // are taken from it.
                    var newItem = new StockCheckHistory()
                    {
                        Available = existing.LastAvailability,
                        OldAvailable = oldAvailability,
                        CheckTimeMs = checkTime,
                        Event = eventType,
                        Item = existing,
                        Price = existing.LastPrice,
                        OldPrice = oldPrice,
                        QuantityAvailable = existing.LastQuantityAvailable,
                        OldQuantity = oldQuantity,
                        Timestamp = DateTime.UtcNow
                    };
                    datastore.Add(newItem);
                    historyItems.Add(newItem);
                }
                return historyItems;
            }
            catch (WebException ex)
            {
                log.Warning($"Stock check of {t.StockCheckURL} failed: {ex.Message}");
                return historyItems;
            }
            catch (Exception ex)
            {
                log.Warning($"Stock check of {t.StockCheckURL} failed: {ex.Message}");
                return historyItems;
            }
        }

        /// <summary>
        /// Each article with class product yields one item read from fixed descendant nodes. If one
        /// of those nodes is absent, the lookup on it throws, and the enumeration ends in
        /// ProcessTask's catch.
        /// </summary>
        private static IEnumerable<StockCheckItem> GetAllListings(string pageString, StockCheckTask task)
        {
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(pageString);
            var items = doc.DocumentNode.Descendants("article").Where((d) => d.HasClass("product"));
            // The culture sets the currency and number format, e.g. with en-GB the text £1,299.00
            // parses as 1299.00.
            var culture = System.Globalization.CultureInfo.GetCultureInfo(task.CultureCode);
            foreach (var item in items)
            {
                StockCheckItem result = new StockCheckItem();
                var wrapperNode = item.Descendants("div").FirstOrDefault((d) => d.HasClass("productWrapper"));
                var titleNode = wrapperNode.Descendants("header").FirstOrDefault((d) => d.HasClass("productTitle"));
                var linkNode = titleNode.Descendants("a").FirstOrDefault();
                result.ProductURL = linkNode.GetAttributeValue("href", "");
                result.Descripton = titleNode.InnerText.Trim().RegexReplace("\\s+", " ");
                // The source srcset is used only when there is no img element at all; an img
                // without src gives "".
                var imageUrl = wrapperNode.Descendants("img").FirstOrDefault()?.GetAttributeValue("src", "");
                if (imageUrl == null)
                    imageUrl = wrapperNode.Descendants("source").FirstOrDefault()?.GetAttributeValue("srcset", "") ?? "";

                result.ImageURL = imageUrl;
                var pricingNode = item.Descendants("div").FirstOrDefault((d) => d.HasClass("productPrices"));
                var priceNode = pricingNode.Descendants("strong").FirstOrDefault((n) => n.HasClass("price"));
                // Text that does not parse leaves 0, which then counts as a price change against a
                // stored nonzero price.
                decimal.TryParse(priceNode.InnerText.Trim(), System.Globalization.NumberStyles.Currency, culture, out decimal price);
                result.LastPrice = price;
                var buttonNode = pricingNode.Descendants("div").FirstOrDefault((n) => n.GetDataAttribute("productid") != null);
                result.VendorProductId = buttonNode.GetDataAttribute("productid").Value;
                // In stock means the first li of the prd-channels list has class available.
                bool isInStock = pricingNode.Descendants("ul").FirstOrDefault((n) => n.HasClass("prd-channels")).Descendants("li").FirstOrDefault().HasClass("available");
                result.LastAvailability = isInStock;
                yield return result;
            }
        }
    }
}
