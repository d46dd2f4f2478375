/*
 * Checks how HybridTableSelector narrows a catalog to the tables a question needs. It returns the
 * whole schema when the catalog is small or the question has no tokens, and uses keyword matching
 * when the hits are decisive. Otherwise it asks a router whose picks go first, with keyword tables
 * filling the rest and the answer memoized per normalized question. Router counts its calls and
 * records the maxTables it was given. Its answer delegate can throw, and a thrown answer, like one
 * naming only unknown tables, falls back to keywords. Foreign key expansion is checked last.
 */
using WelreZo.Core.Llm;
using WelreZo.Core.Schema;
using Xunit;

namespace WelreZo.Tests.Core;

public class HybridTableSelectorTests
{
    private static readonly LlmCredentials Creds = new("key", "model");

    private static TableSchema T(string name, params ForeignKey[] fks) =>
        new("public", name, null, [new ColumnSchema("id", "int", false, true, null)], fks);

    /// <summary>
    /// Makes a &lt;table&gt;_id column pointing at public.&lt;table&gt;.id, matching the id key
    /// every table from T has.
    /// </summary>
    private static ForeignKey Fk(string table) => new($"{table}_id", "public", table, "id");

    // musteri, siparis (its column musteri_id also hits "müşteri"), urun, personel, depo.
    private static readonly SchemaCatalog Shop = new([
        T("musteri"),
        new("public", "siparis", null, [new ColumnSchema("musteri_id", "int", false, false, null)], []),
        T("urun"), T("personel"), T("depo")]);

    /// <summary>
    /// Only SelectTablesAsync is supported; every other call throws, so an unexpected generation or
    /// connectivity call fails the test.
    /// </summary>
    private sealed class Router(Func<IReadOnlyList<string>> answer) : ILlmProvider
    {
        public int Calls;
        public int? MaxTables;
        public LlmProviderKind Kind => LlmProviderKind.Claude;
        public Task<SqlGenerationResult> GenerateSqlAsync(SqlGenerationRequest r, LlmCredentials c, CancellationToken ct = default) =>
            throw new NotSupportedException();
        public Task<LlmConnectivity> TestAsync(LlmCredentials c, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<TableRouteResult> SelectTablesAsync(string q, IReadOnlyList<TableRouteCandidate> candidates, int maxTables,
            LlmCredentials c, CancellationToken ct = default)
        {
            Calls++;
            MaxTables = maxTables;
            return Task.FromResult(new TableRouteResult(answer()));
        }
    }

    [Theory]
    [InlineData(5, "müşteri")] // at the threshold: no narrowing at all
    [InlineData(4, "?? !!")]   // over it, but a question without tokens still gets the whole schema
    public async Task Full_schema_when_small_or_nothing_to_match(int threshold, string question)
    {
        // Threshold 5 equals Shop's five tables, which still counts as small. At threshold 4 the
        // catalog would be narrowed, but "?? !!" yields no tokens, so the whole schema comes back
        // anyway. No router or credentials are needed on these paths.
        var result = await new HybridTableSelector(new() { SmallSchemaThreshold = threshold })
            .SelectAsync(question, Shop, null, null);

        Assert.Equal(TableSelectionMethod.FullSchema, result.Method);
        Assert.Equal(5, result.SelectedTables.Count);
    }

    [Fact]
    public async Task Decisive_keywords_narrow_without_asking_the_router()
    {
        var router = new Router(() => ["public.depo"]);
        // The two keyword hits are decisive here, so the router is never called even though its
        // answer would have been depo.
        var result = await new HybridTableSelector(new() { SmallSchemaThreshold = 2 })
            .SelectAsync("Müşterilerin siparişleri", Shop, router, Creds);

        Assert.Equal(TableSelectionMethod.Keyword, result.Method);
        Assert.Equal(["public.musteri", "public.siparis"], result.SelectedTables);
        // SourceTableCount reports the size of the whole catalog, not of the selection.
        Assert.Equal(5, result.SourceTableCount);
        Assert.Equal(0, router.Calls);
    }

    [Fact]
    public async Task Router_picks_come_first_then_keywords_fill_and_answer_is_memoized()
    {
        // Three keyword hits over MaxBaseTables 2 is not decisive, so the router is asked.
        var router = new Router(() => [" depo ", "public.yok"]);
        var selector = new HybridTableSelector(new() { SmallSchemaThreshold = 2, MaxBaseTables = 2 });

        var result = await selector.SelectAsync("müşteri sipariş ürün", Shop, router, Creds);
        // This question differs only in case, spacing and the trailing question mark, so it
        // normalizes to the same key and reuses the memoized routing.
        await selector.SelectAsync("Müşteri  sipariş ürün?", Shop, router, Creds);

        Assert.Equal(TableSelectionMethod.LlmRouted, result.Method);
        // depo from the router, then the best keyword table (siparis); musteri no longer fits.
        Assert.Equal(["public.siparis", "public.depo"], result.SelectedTables);
        // The router's table limit is MaxBaseTables.
        Assert.Equal(2, router.MaxTables);
        Assert.Equal(1, router.Calls);
    }

    [Theory]
    [InlineData(true)]  // router throws
    [InlineData(false)] // router names only tables that do not exist
    public async Task Unusable_router_falls_back_to_keywords(bool throws)
    {
        // Both a thrown HttpRequestException and an answer naming no real table make the router
        // unusable, so the best MaxBaseTables keyword tables are used instead.
        var router = new Router(() => throws ? throw new HttpRequestException("down") : ["public.yok", "hic"]);
        var result = await new HybridTableSelector(new() { SmallSchemaThreshold = 2, MaxBaseTables = 2 })
            .SelectAsync("müşteri sipariş ürün", Shop, router, Creds);

        Assert.Equal(TableSelectionMethod.Keyword, result.Method);
        Assert.Equal(["public.musteri", "public.siparis"], result.SelectedTables);
    }

    [Theory]
    [InlineData(3, new[] { "public.musteri", "public.siparis", "public.urun" })]
    [InlineData(9, new[] { "public.musteri", "public.siparis", "public.urun", "public.kalem" })]
    public async Task Fk_expansion_adds_lookups_then_children_up_to_final_cap(int finalCap, string[] expected)
    {
        // siparis references musteri and urun (lookups); kalem references siparis (child).
        var catalog = new SchemaCatalog([
            T("musteri"), T("siparis", Fk("musteri"), Fk("urun")), T("urun"), T("kalem", Fk("siparis")), T("depo")]);

        // With FinalCap 3, siparis and its lookups musteri and urun fill the result. FinalCap 9
        // leaves room for the child kalem too, while depo has no key link and is never added.
        var result = await new HybridTableSelector(new() { SmallSchemaThreshold = 2, FinalCap = finalCap })
            .SelectAsync("siparişler", catalog, null, null);

        Assert.Equal(expected, result.SelectedTables);
    }
}
