/*
 * End-to-end tests that start the whole app in memory through WebApplicationFactory and call its
 * HTTP API under the api/{service}/{method} routes. Every request goes through Call, which sends
 * it as a named user, checks the status code and parses the JSON reply. Excel exports are read
 * back with MiniExcel, using a download token in place of the Authorization header. All tests in
 * the class share one factory, and so one database, which already holds countries and subdivisions
 * when the tests start. Each test adds its own rows under parents that the other tests do not
 * query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using MiniExcelLibs;
using Xunit;

namespace Ixtetor.Galralin.CountryData.Tests;

public class CountryDataFactory : WebApplicationFactory<Program>
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Each factory instance gets a new SQLite file, named by a fresh Guid, in the temp folder.
        // The class fixture creates one instance for the whole class, so all its tests share this
        // database.
        builder.UseSetting("ConnectionStrings:Default", $"Data Source={Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")}");
    }
}

public class ApiTests : IClassFixture<CountryDataFactory>
{
    private readonly CountryDataFactory _factory;

    public ApiTests(CountryDataFactory factory)
    {
        _factory = factory;
    }

    // Calls api/{url} with the verb that the method's name gives.
    private async Task<JsonElement> Call(string url, object? body = null, string? user = "admin", int status = 200)
    {
        var client = _factory.CreateClient();
        // A null user sends no Authorization header, so the request is anonymous.
        client.DefaultRequestHeaders.Authorization = user == null ? null : new AuthenticationHeaderValue("Bearer", user);
        // "/create" is checked first, so "districts/create" is a POST. Paths that match none of
        // the patterns, such as "get-download-token", are sent as GET.
        var method = url.Contains("/create") ? HttpMethod.Post : url.Contains("/update/") ? HttpMethod.Put : url.Contains("/delete/") ? HttpMethod.Delete : HttpMethod.Get;
        var response = await client.SendAsync(new HttpRequestMessage(method, "/api/" + url) { Content = body == null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        // On failure the message shows the URL, the actual status and the reply body.
        Assert.True((int)response.StatusCode == status, $"{url}: {(int)response.StatusCode} {text}");
        // An empty reply, as from a delete, gives a default JsonElement, and reading a property
        // from it throws.
        return text == "" ? default : JsonDocument.Parse(text).RootElement;
    }

    /// <summary>
    /// ToString gives a string's value but a number's raw text, which is why totals are compared as
    /// "3" rather than 3.
    /// </summary>
    private static string? Get(JsonElement element, string property) => element.GetProperty(property).ToString();

    /// <summary>
    /// With entity set, each item is a wrapper such as {district:{…}, subdivision:{…}}, and the
    /// name is read from the named inner object.
    /// </summary>
    private static string?[] Names(JsonElement page, string? entity = null) => page.GetProperty("items").EnumerateArray()
        .Select(item => Get(entity == null ? item : item.GetProperty(entity), "name")).ToArray();

    private async Task<List<IDictionary<string, object>>> Sheet(string service, string filter)
    {
        var token = Get(await Call($"{service}/get-download-token"), "token");
        // The token is fetched as admin, but the file is fetched with a fresh client that has no
        // Authorization header, so only the token grants access. MiniExcel's Query(true) takes the
        // first row as column headers.
        var response = await _factory.CreateClient().GetAsync($"/api/{service}/get-list-as-excel-file?DownloadToken={token}&{filter}");
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", response.Content.Headers.ContentType!.MediaType);
        return new MemoryStream(await response.Content.ReadAsByteArrayAsync()).Query(true).Cast<IDictionary<string, object>>().ToList();
    }

    private async Task<string?> SubdivisionId(string country, string code) =>
        Get((await Call($"country-lookup/get-subdivisions?country={country}&FilterText={code}")).GetProperty("items")[0], "id");

    [Fact]
    public async Task Countries_Create_Get_Update_Delete()
    {
        var created = await Call("countries/create", new { numericCode = 724, code = "ESP", name = "Spain" });
        var id = Get(created, "id");
        // A wrong concurrencyStamp answers 409, and the next call shows that the name was left
        // unchanged.
        await Call($"countries/update/{id}", new { numericCode = 724, code = "ESP", name = "España", concurrencyStamp = "stale" }, status: 409);
        Assert.Equal("Spain", Get(await Call($"countries/get/{id}"), "name"));
        await Call($"countries/update/{id}", new { numericCode = 724, code = "ESP", name = "España", concurrencyStamp = Get(created, "concurrencyStamp") });
        Assert.Equal("España", Get(await Call($"countries/get/{id}"), "name"));
        await Call($"countries/delete/{id}");
        await Call($"countries/get/{id}", status: 404);
    }

    [Fact]
    public async Task Countries_List_Filters_Sorts_And_Pages()
    {
        // Three countries contain "land". Sorted by name descending and cut to two, they give
        // Poland then Iceland. totalCount counts all three, not just the page.
        var page = await Call("countries/get-list?FilterText=land&Sorting=Name%20desc&MaxResultCount=2");
        Assert.Equal("3", Get(page, "totalCount"));
        Assert.Equal(new[] { "Poland", "Iceland" }, Names(page));
        // Two countries fall in the code range. Sorted by code ascending, skipping one leaves
        // Japan as the only item.
        page = await Call("countries/get-list?NumericCodeMin=352&NumericCodeMax=392&Sorting=NumericCode&SkipCount=1");
        Assert.Equal(new[] { "2", "Japan" }, new[] { Get(page, "totalCount"), Names(page).Single() });
    }

    [Fact]
    public async Task Countries_Export_Takes_A_Download_Token()
    {
        var rows = await Sheet("countries", "FilterText=land");
        Assert.Equal(new[] { "Finland", "Iceland", "Poland" }, rows.Select(row => row["Name"]));
        Assert.Equal("ISK", rows[1]["CurrencyCode"]);
        // A forged token is refused with 403 even though the request has no user at all.
        await Call("countries/get-list-as-excel-file?DownloadToken=forged", user: null, status: 403);
    }

    [Theory]
    [InlineData("districts", "subdivision", "Subdivision")]
    [InlineData("subdistricts", "district", "District")]
    public async Task Districts_And_Subdistricts(string service, string parent, string parentName)
    {
        var parentId = await SubdivisionId("USA", "US-TX");
        var parentTitle = "Texas";
        var otherParentId = await SubdivisionId("USA", "US-CA");
        if (service == "subdistricts")
        {
            var subdivisionId = await SubdivisionId("DEU", "DE-BY");
            // name = parentTitle = "Munich" names the district and also sets parentTitle, which
            // the later assertions compare against. Nuremberg is created without a numericCode.
            parentId = Get(await Call("districts/create", new { subdivisionId, numericCode = 9162, code = "DE-M", name = parentTitle = "Munich" }), "id");
            otherParentId = Get(await Call("districts/create", new { subdivisionId, code = "DE-N", name = "Nuremberg" }), "id");
        }

        // The parent key becomes subdivisionId or districtId, depending on the case. numericCode
        // is the name's length, so North is 5 and Southeast and Northwest are both 9.
        object Body(string name, string? stamp = null, string? owner = null) => new Dictionary<string, object?>
        {
            [parent + "Id"] = owner ?? parentId, ["numericCode"] = name.Length, ["code"] = name, ["name"] = name, ["concurrencyStamp"] = stamp
        };

        // Leaving out the parent id answers 400, with the parent's display name in the message.
        var error = await Call($"{service}/create", new { code = "X", name = "X" }, status: 400);
        Assert.Equal($"The {parentName} field is required.", Get(error.GetProperty("error"), "message"));
        var created = await Call($"{service}/create", Body("North"));
        await Call($"{service}/create", Body("Southeast"));
        await Call($"{service}/create", Body("Northwest", owner: otherParentId));
        var id = Get(created, "id");

        Assert.Equal(parentTitle, Get((await Call($"{service}/get-with-navigation-properties/{id}")).GetProperty(parent), "name"));
        // Filtering by parent leaves out Northwest, so the total is 2. Sorting by code descending
        // puts Southeast (9) ahead of North (5). The reader user needs only read access here.
        var page = await Call($"{service}/get-list?{parent}Id={parentId}&Sorting=NumericCode%20desc&MaxResultCount=1", user: "reader");
        Assert.Equal("2", Get(page, "totalCount"));
        // service[..^1] drops the trailing "s", so "districts" gives "district", the name of the
        // wrapper property that holds the entity.
        Assert.Equal(new[] { "Southeast", parentTitle }, new[] { Names(page, service[..^1])[0], Names(page, parent)[0] });
        var lookup = await Call($"{service}/get-{parent}-lookup?Filter={parentTitle[..3]}");
        // The raw JSON text is compared, so the lookup must return exactly one item, with id
        // before displayName. "Tex" or "Mun" matches only the parent.
        Assert.Equal($"[{{\"id\":\"{parentId}\",\"displayName\":\"{parentTitle}\"}}]", lookup.GetProperty("items").GetRawText());

        await Call($"{service}/update/{id}", Body("Northern", "stale"), status: 409);
        await Call($"{service}/update/{id}", Body("Northern", Get(created, "concurrencyStamp")));
        // After the rename only Northern contains "orth" under this parent. The parent's name
        // appears in the column SubdivisionName or DistrictName.
        var row = (await Sheet(service, $"FilterText=orth&{parent}Id={parentId}")).Single();
        Assert.Equal(new object[] { "Northern", parentTitle }, new[] { row["Name"], row[parentName + "Name"] });
        await Call($"{service}/delete/{id}");
        await Call($"{service}/get/{id}", status: 404);
    }

    [Fact]
    public async Task CountryLookup_Walks_Down_From_A_Country()
    {
        // Anonymous callers may use the lookup service. Skipping one of the three "land" countries
        // and taking one gives Iceland.
        var countries = await Call("country-lookup/get-countries?FilterText=land&SkipCount=1&MaxResultCount=1", user: null);
        Assert.Equal(new[] { "3", "Iceland" }, new[] { Get(countries, "totalCount"), Names(countries).Single() });
        Assert.Equal(new[] { "California", "New York", "Texas" }, Names(await Call("country-lookup/get-subdivisions?country=USA", user: null)));

        var district = await Call("districts/create", new { subdivisionId = await SubdivisionId("USA", "US-NY"), code = "NY-NEW", name = "Manhattan" });
        // Districts are looked up by the subdivision's code, not its id.
        Assert.Equal(new[] { "Manhattan" }, Names(await Call("country-lookup/get-districts?subdivision=US-NY", user: null)));
        foreach (var name in new[] { "Harlem", "Chelsea", "Tribeca", "Inwood" })
        {
            await Call("subdistricts/create", new { districtId = Get(district, "id"), code = name, name });
        }

        // Harlem, Chelsea and Tribeca contain "e" but Inwood does not, so the total is 3. Sorted
        // by name, Chelsea comes first.
        var subdistricts = await Call("country-lookup/get-subdistricts?district=NY-NEW&FilterText=e&Sorting=Name&MaxResultCount=1", user: null);
        Assert.Equal(new[] { "3", "Chelsea" }, new[] { Get(subdistricts, "totalCount"), Names(subdistricts).Single() });
        // An unknown district code answers 404.
        await Call("country-lookup/get-subdistricts?district=XXX", user: null, status: 404);
    }

    [Fact]
    public async Task Samples_And_Permissions()
    {
        Assert.Equal("42", Get(await Call("sample/get", user: null), "value"));
        await Call("sample/get-authorized", user: null, status: 401);
        // An unlisted user name is not signed in, so it also answers 401 rather than 403.
        await Call("sample/get-authorized", user: "stranger", status: 401);
        Assert.Equal("42", Get(await Call("sample/get-authorized", user: "reader"), "value"));
        await Call("countries/get-list", user: "reader");
        // A signed-in user without the create permission gets 403, while anonymous calls (below)
        // get 401.
        await Call("countries/create", new { code = "X", name = "X" }, user: "reader", status: 403);
        await Call("countries/get-list", user: null, status: 401);
    }
}
