/*
 * Loads the stock checker module into the example host, serves a product listing page from a local
 * HttpListener, and drives the module by calling Tick. It then checks the stored items, the
 * history rows and the status change events. The page field is swapped between ticks to produce
 * price and availability changes. Each test's host keeps its data in the temp directory made for
 * the test class.
 */
using System.Net;
using System.Reflection;
using ModuleShared;
using PluginHost;
using ProductStockCheckerModule;
using Unity;

namespace ProductStockCheckerModule.Tests;

/// <summary>
/// Runs the module in the example host against a listing page served on 127.0.0.1.
/// </summary>
public sealed class StockCheckTests : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string url;
    private string page = "";
    private readonly string dir = Directory.CreateTempSubdirectory("stock").FullName;

    public StockCheckTests()
    {
        int port = Random.Shared.Next(20000, 32000);
        url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(url);
        listener.Start();
        // Answers every request with the current page, so changing page changes what the next Tick
        // reads.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                var body = System.Text.Encoding.UTF8.GetBytes(page);
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();

    /// <summary>
    /// Builds one product card. available adds the class to the Delivery entry only, while Collect
    /// is always available, and the tests expect the Delivery entry to decide availability.
    /// </summary>
    private static string Card(string id, string title, string price, bool available) => $"""
        <article class="product"><div class="productWrapper">
          <header class="productTitle"><a href="/p/{id}"> {title} </a></header><img src="/i/{id}.jpg"></div>
          <div class="productPrices"><strong class="price">{price}</strong><div data-productid="{id}">Add</div>
            <ul class="prd-channels"><li{(available ? " class=\"available\"" : "")}>Delivery</li><li class="available">Collect</li></ul></div>
        </article>
        """;

    private async Task<(Host host, IDataStoreProvider store, List<StockCheckHistory> raised)> StartAsync(string culture)
    {
        var host = new Host(dir, TextWriter.Null);
        await host.LoadAsync("ProductStockCheckerModule");
        var store = host.Container.Resolve<IDataStoreProvider>();
        store.Add(new StockCheckTask { Description = "TVs", StockCheckURL = url, CultureCode = culture });

        var raised = new List<StockCheckHistory>();
        // The checker is a private field of the module, read by reflection so the test can
        // subscribe to its change event.
        var checker = (StockChecker)typeof(ModuleMain).GetField("stockChecker", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(host.Parts[0])!;
        checker.StockStatusChange += (_, e) => raised.Add(e.Data);
        return (host, store, raised);
    }

    [Fact]
    public async Task TickStoresProductsOnceAndRecordsPriceAndAvailabilityChanges()
    {
        var (host, store, raised) = await StartAsync("en-GB");
        page = Card("1", "Big  TV", "£1,299.00", true) + Card("2", "Radio", "£25.50", false);

        // Two ticks at once must still store each product only once, giving two items and two
        // Create events.
        await Task.WhenAll(Task.Run(host.Tick), Task.Run(host.Tick));
        var items = store.Get<StockCheckItem>().OrderBy(i => i.Id).ToList();
        Assert.Equal(2, items.Count);
        // The title's inner double space and padding collapse to Big TV, and £1,299.00 in en-GB
        // parses to 1299.00.
        Assert.Equal(("1", "Big TV", 1299.00m, true), (items[0].VendorProductId, items[0].Descripton, items[0].LastPrice, items[0].LastAvailability));
        Assert.Equal(25.50m, items[1].LastPrice);
        Assert.False(items[1].LastAvailability);
        Assert.Equal(2, raised.Count);
        Assert.All(raised, h => Assert.Equal(HistoryEvent.Create, h.Event));

        page = Card("1", "Big TV", "£1,299.00", true) + Card("2", "Radio", "£19.99", true);
        // Radio falls from 25.50 to 19.99 and becomes available, so one event carries both flags.
        host.Tick();

        Assert.Equal(2, store.Get<StockCheckItem>().Count());
        var change = Assert.Single(raised.Skip(2));
        Assert.Equal(HistoryEvent.PriceChange | HistoryEvent.AvailabilityChange, change.Event);
        Assert.Equal((25.50m, 19.99m), (change.OldPrice, change.Price));
        var history = store.Table<StockCheckHistory>().ToList();
        // Three ticks over two items give six history rows. Two are Create rows and two are
        // NoChange rows from the second concurrent tick. The last tick adds one NoChange row and
        // one change row.
        Assert.Equal(6, history.Count);
        Assert.Equal(items[1].Id, history.Single(h => h.Event != HistoryEvent.NoChange && h.Event != HistoryEvent.Create).ItemId);
    }

    [Fact]
    public async Task PricesParseInTheTaskCultureAndABrokenCardStopsThePage()
    {
        var (host, store, raised) = await StartAsync("de-DE");
        string broken = """<article class="product"><div class="productWrapper"><header class="productTitle"><a href="/x">No prices</a></header></div></article>""";
        page = Card("7", "Kühlschrank", "1.299,00 €", true) + broken + Card("8", "Later", "5,00 €", true);

        host.Tick();

        // In de-DE, 1.299,00 € parses to 1299.00. The card without prices stops the page, so item
        // 8 is never stored.
        var item = Assert.Single(store.Get<StockCheckItem>());
        Assert.Equal(1299.00m, item.LastPrice);
        Assert.Equal("/p/7", item.ProductURL);
        Assert.Equal(item.Id, Assert.Single(raised).ItemId);
    }
}
