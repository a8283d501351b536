// Stand-in for MailChimp's v2 API: POST <root>/<method> with a form body that starts with "?apikey=…"; every
// reply is 200 with a bare true/false, a number or JSON, and errors come as {"error": …, "code": …}. Each method
// does its work on the Store. Only the methods that the project's jobs call are here.
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json.Linq;

namespace MailChimpStandIn;

public static class V2Api
{
    public static string Handle(Store store, string method, string body, string query)
    {
        var args = QueryHelpers.ParseQuery(body.TrimStart('?'))
            .Concat(QueryHelpers.ParseQuery(query))
            .GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.First().Value.ToString());
        string Arg(string name) => args.TryGetValue(name, out var v) ? v : "";

        lock (store)
        {
            if (!store.ApiKeys.Contains(Arg("apikey"), StringComparer.OrdinalIgnoreCase))
                return Error("Invalid MailChimp API Key: " + Arg("apikey"), 104);

            // "campaign-delete", "listInterestGroupings" and "/lists/interest-groupings.json" name methods alike.
            switch (method.ToLowerInvariant().Replace("/", "").Replace("-", "").Replace(".json", ""))
            {
                case "campaigndelete":
                    return store.Campaigns.RemoveAll(c => c.Id == Arg("cid")) > 0 ? "true" : NoCampaign(Arg("cid"));

                case "listinterestgroupings":
                {
                    var list = store.List(Arg("id"));
                    if (list == null) return NoList(Arg("id"));
                    if (list.Groupings.Count == 0) return Error("This list does not have interest groups enabled", "Invalid_Interests_GroupingError");
                    return new JArray(list.Groupings.Select(g => new JObject
                    {
                        ["id"] = g.Id, ["name"] = g.Name, ["form_field"] = g.FormField, ["type"] = g.FormField,
                        ["display_order"] = g.DisplayOrder.ToString(),
                        ["groups"] = new JArray(g.Groups.Select(gr => new JObject
                        {
                            ["bit"] = gr.Bit, ["name"] = gr.Name, ["display_order"] = gr.DisplayOrder.ToString(), ["subscribers"] = gr.Subscribers,
                        })),
                    })).ToString();
                }

                case "listinterestgroupdel":
                {
                    var list = store.List(Arg("id"));
                    if (list == null) return NoList(Arg("id"));
                    var grouping = list.Groupings.FirstOrDefault(g => g.Id.ToString() == Arg("grouping_id"));
                    if (grouping == null) return Error("Grouping \"" + Arg("grouping_id") + "\" does not exist", 211);
                    return grouping.Groups.RemoveAll(g => g.Name == Arg("group_name")) > 0
                        ? "true" : Error("Group \"" + Arg("group_name") + "\" does not exist", 270);
                }

                default:
                    return Error("Unknown method \"" + method + "\"", -32601);
            }
        }
    }

    private static string NoList(string id) => Error("Invalid MailChimp List ID: " + id, 200);

    private static string NoCampaign(string id) => Error("Invalid Campaign ID: " + id, 300);

    private static string Error(string message, object code) => new JObject { ["error"] = message, ["code"] = JToken.FromObject(code) }.ToString();
}
