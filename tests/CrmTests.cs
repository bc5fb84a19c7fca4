/*
 * Drives the CRM routes of the gateway over HTTP: address books, record types, record creation and
 * saving, search with paging, peer search and actions. The NewRecord helper creates a contact with
 * api/CreateNewRecord and then fills it with api/SaveRecord, so each test works only on records it
 * made itself. Search parses the JSON array of per-address-book groups that api/Search returns.
 * The exclusion list holds a lowercase type name while the registered type is mixed case, so the
 * first test also shows that exclusion ignores case.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UC.Common;
using UC.Common.Branding;
using UC.Domain.Models;
using Xunit;

public class CrmTests
{
    /// <summary>
    /// Saving must return 200 before the id is handed back, so later asserts never run against an
    /// empty record.
    /// </summary>
    private static async Task<string> NewRecord(Harness api, string fields)
    {
        string id = (string)JObject.Parse((await api.Send("POST", "api/CreateNewRecord", "recordTypeId=contact")).Body)["Id"];
        Assert.Equal(HttpStatusCode.OK, (await api.Send("POST", "api/SaveRecord", $"recordId={id}&{fields}")).Status);
        return id;
    }

    private static async Task<JArray> Search(Harness api, string form) =>
        JArray.Parse((await api.Send("POST", "api/Search", form)).Body);

    [Fact]
    public async Task Address_books_and_record_types_are_listed_unless_excluded()
    {
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway);
        // A second CRM add-in and a lead type owned by it are added so the exclusion below has
        // something to remove.
        api.Host.CrmAddinList.Add(new CrmAddinModel("hidden", "Hidden", new CrmAddinTypeModel("UC.Crm.Hidden")));
        api.Host.RecordTypes.Add(new UC.Domain.CrmRecordTypeModel("lead", "Lead", "hidden"));
        await NewRecord(api, "Company=Acme");
        Branding.Addin.ApiExcludeCrmAddins.Value = new[] { "uc.crm.hidden" };

        Assert.Equal("addressbook", (string)JArray.Parse((await api.Send("GET", "api/AddressBooks")).Body).Single()["Id"]);
        Assert.Equal("contact", (string)JArray.Parse((await api.Send("GET", "api/RecordTypes")).Body).Single()["Id"]);
        Assert.Equal("addressbook", (string)(await Search(api, "query=acme")).Single()["Addin"]["Id"]);
    }

    [Fact]
    public async Task Records_are_created_and_saved()
    {
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway);
        string id = await NewRecord(api, "FirstName=Ann&Company=Acme");

        var fields = api.Host.Records.Single(r => r.Id == id).Fields;
        // Field values come back in the order they were posted, FirstName then Company.
        Assert.Equal(new object[] { "Ann", "Acme" }, fields.Values);
        // An unknown field name and an empty field set are both reported as 500, with the message
        // in the body.
        Assert.Equal((HttpStatusCode.InternalServerError, "Nickname is not a FieldWellKnownName"), await api.Send("POST", "api/SaveRecord", $"recordId={id}&Nickname=A"));
        Assert.Equal((HttpStatusCode.InternalServerError, "No fields passed"), await api.Send("POST", "api/SaveRecord", $"recordId={id}"));
    }

    [Fact]
    public async Task Search_finds_records_with_their_visible_actions_and_pages()
    {
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway);
        string first = await NewRecord(api, "Company=Acme Corp");
        string second = await NewRecord(api, "Company=ACME Ltd");

        // Both 'Acme' and 'ACME' match the lowercase query, and they come back in creation order.
        var plain = (await Search(api, "query=acme")).Single()["Records"];
        Assert.Equal(new[] { first, second }, plain.Select(r => (string)r["Id"]));
        Assert.Equal(new[] { "Open" }, plain[0]["Actions"].Select(a => (string)a["Name"]));
        Assert.Null(plain[0]["Actions"][0]["Icon"]);

        // Asking for pictures and activities adds the Log call action and fills in icons, yet no
        // ImageSet property appears in the JSON.
        var full = (await Search(api, "query=corp&includePictures=true&includeActivities=true")).Single()["Records"].Single();
        Assert.Equal(new[] { "Open", "Log call" }, full["Actions"].Select(a => (string)a["Name"]));
        Assert.Equal("AgI=", (string)full["Actions"][0]["Icon"]);
        Assert.DoesNotContain("ImageSet", full.ToString());

        // offset=1&count=1 skips the first match and returns one record, which is the second one
        // created.
        Assert.Equal(second, (string)(await Search(api, "query=acme&offset=1&count=1")).Single()["Records"].Single()["Id"]);
        // Peer search returns a flat array of records rather than per-address-book groups.
        Assert.Equal(first, (string)JArray.Parse((await api.Send("POST", "api/SearchPeers", "query=corp")).Body).Single()["Id"]);
    }

    [Fact]
    public async Task Action_is_done_with_the_call_given()
    {
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway);
        string id = await NewRecord(api, "Company=Acme");
        // The action id is the record id with .open appended; the other fields describe the call
        // handed to the action.
        string call = $"actionId={id}.open&callId=c1&direction=Incoming&duration=30&start=2026-01-02T10:00:00Z&callerTel=100";

        var done = JObject.Parse((await api.Send("POST", "api/DoAction", call)).Body);
        Assert.Equal(("Open", id, "c1", "Incoming", "100"),
            ((string)done["action"], (string)done["recordId"], (string)done["call"]["Id"], (string)done["call"]["Direction"], (string)done["call"]["CallerContact"]["DisplayTel"]));

        // Several call fields are dropped here, and duration is the one the error names.
        Assert.Equal((HttpStatusCode.InternalServerError, "Missing required parameter: duration"),
            await api.Send("POST", "api/DoAction", $"actionId={id}.open&callId=c1&direction=Incoming"));
    }
}
