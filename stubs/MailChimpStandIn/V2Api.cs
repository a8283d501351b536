// Stand-in for MailChimp's v2 API: POST <root>/<method> with a form body that starts with "?apikey=…"; every
// reply is 200 with a bare true/false, a number or JSON, and errors come as {"error": …, "code": …}. Each method
// does its work on the Store. Only the methods that the project's jobs call are here.
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json.Linq;

namespace MailChimpStandIn;

/// <summary>
/// Scheduling accepts a campaign in any status, even one already sent, and keeps schedule_time
/// exactly as given. MailChimp's campaigns/schedule refuses a sent campaign and a time in the past.
/// Sending only marks the campaign sent, from any status, and mails no member of the list.
/// MailChimp's campaigns/send delivers to the list and refuses a campaign that was already sent.
/// </summary>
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

                case "lists":
                    // Every list comes back in one page, and web_id is the list's position plus
                    // one. MailChimp's lists/list pages its results by start and limit, and gives
                    // each list its own web id.
                    return new JObject
                    {
                        ["total"] = store.Lists.Count,
                        ["data"] = new JArray(store.Lists.Select(l => new JObject
                        {
                            ["id"] = l.Id, ["web_id"] = store.Lists.IndexOf(l) + 1, ["name"] = l.Name, ["date_created"] = l.DateCreated,
                            ["stats"] = new JObject(new JObject { ["member_count"] = l.Members.Count, ["grouping_count"] = l.Groupings.Count, ["merge_var_count"] = l.MergeVars.Count }
                                .Properties().Concat(l.Rates.Select(r => new JProperty(r.Key, r.Value)))),
                        })),
                    }.ToString();

                case "listmergevars":
                {
                    var list = store.List(Arg("id"));
                    if (list == null) return NoList(Arg("id"));
                    return new JArray(list.MergeVars.Select(m => new JObject
                    {
                        ["name"] = m.Name, ["req"] = m.Req, ["field_type"] = m.FieldType, ["public"] = m.Public, ["show"] = m.Show,
                        ["order"] = m.Order, ["default"] = m.Default, ["size"] = m.Size, ["tag"] = m.Tag,
                    })).ToString();
                }

                case "listmergevaradd":
                {
                    var list = store.List(Arg("id"));
                    if (list == null) return NoList(Arg("id"));
                    if (list.MergeVars.Any(m => m.Tag == Arg("tag"))) return Error("A Merge Field with the tag \"" + Arg("tag") + "\" already exists", 254);
                    list.MergeVars.Add(new MergeVarData
                    {
                        Tag = Arg("tag"), Name = Arg("name"), FieldType = (args.ContainsKey("field_type") ? Arg("field_type") : "text").ToLower(),
                        Req = Arg("req") == "true", Public = Arg("public") != "false", Show = Arg("show") != "false", Default = Arg("default_value"),
                        Order = list.MergeVars.Count + 1,
                    });
                    return "true";
                }

                case "listmergevarupdate":
                {
                    var mergeVar = store.List(Arg("id"))?.MergeVars.FirstOrDefault(m => m.Tag == Arg("tag"));
                    if (mergeVar == null) return Error("Tag does not exist: " + Arg("tag"), 253);
                    if (args.ContainsKey("options[new_tag]")) mergeVar.Tag = Arg("options[new_tag]");
                    if (args.ContainsKey("options[new_name]")) mergeVar.Name = Arg("options[new_name]");
                    if (args.ContainsKey("field_type")) mergeVar.FieldType = Arg("field_type").ToLower();
                    return "true";
                }

                case "listmergevardel":
                {
                    var list = store.List(Arg("id"));
                    if (list == null) return NoList(Arg("id"));
                    return list.MergeVars.RemoveAll(m => m.Tag == Arg("tag")) > 0 ? "true" : Error("Tag does not exist: " + Arg("tag"), 253);
                }

                case "folderslist":
                    // date_created is always empty in this stub, while MailChimp's folders/list
                    // gives each folder's creation date.
                    return new JArray(store.Folders.Where(f => f.Type == Arg("type")).Select(f => new JObject
                    {
                        ["folder_id"] = f.Id, ["name"] = f.Name, ["date_created"] = "", ["type"] = f.Type,
                    })).ToString();

                case "templateslist":
                    return new JObject
                    {
                        ["user"] = new JArray(store.Templates
                            .Where(t => !args.ContainsKey("filters[folder_id]") || t.FolderId.ToString() == Arg("filters[folder_id]"))
                            .Where(t => !args.ContainsKey("filters[category]") || t.Category == Arg("filters[category]"))
                            .Select(t => new JObject
                            {
                                ["id"] = t.Id, ["name"] = t.Name, ["layout"] = t.Layout, ["category"] = t.Category, ["date_created"] = t.DateCreated,
                                ["edit_source"] = t.EditSource, ["folder_id"] = t.FolderId, ["active"] = t.Active,
                            })),
                    }.ToString();

                case "templatesinfo":
                {
                    var template = store.Templates.FirstOrDefault(t => t.Id.ToString() == Arg("tid"));
                    if (template == null) return Error("Invalid Template ID: " + Arg("tid"), 506);
                    // default_content and sections are always empty here, while MailChimp's
                    // templates/info fills them from the template's editable sections.
                    return new JObject { ["default_content"] = new JObject(), ["sections"] = new JArray(), ["source"] = template.Source, ["preview"] = template.Preview }.ToString();
                }

                case "campaignslist":
                {
                    var found = store.Campaigns.Where(c => !args.ContainsKey("cid") || c.Id == Arg("cid")).ToList();
                    return new JObject
                    {
                        ["total"] = found.Count,
                        ["data"] = new JArray(found.Select(c => new JObject
                        {
                            ["id"] = c.Id, ["title"] = c.Title, ["subject"] = c.Subject, ["list_id"] = c.ListId, ["status"] = c.Status,
                            ["send_time"] = c.SendTime, ["publish_time"] = c.Status == "sent" ? c.SendTime : "",
                            ["segment_opts"] = c.SegmentConditions.Count == 0 ? (JToken)false : new JObject
                            {
                                ["match"] = "all",
                                ["conditions"] = new JArray(c.SegmentConditions.Select(sc => new JObject
                                {
                                    ["field"] = sc["field"], ["op"] = sc["op"], ["value"] = new JArray(sc["value"].Split(' ')),
                                })),
                            },
                        })),
                    }.ToString();
                }

                case "campaignunschedule":
                {
                    var campaign = store.Campaign(Arg("cid"));
                    if (campaign == null) return NoCampaign(Arg("cid"));
                    if (campaign.Status != "schedule") return Error("Cannot unschedule a campaign that is not scheduled", 313);
                    (campaign.Status, campaign.SendTime) = ("save", "");
                    return "true";
                }

                case "campaignschedule":
                {
                    var campaign = store.Campaign(Arg("cid"));
                    if (campaign == null) return NoCampaign(Arg("cid"));
                    (campaign.Status, campaign.SendTime) = ("schedule", Arg("schedule_time"));
                    return "true";
                }

                case "campaignsendnow":
                {
                    var campaign = store.Campaign(Arg("cid"));
                    if (campaign == null) return NoCampaign(Arg("cid"));
                    campaign.MarkSent();
                    return "true";
                }

                // Only the segment conditions are kept: value[conditions][i][field|op|value]; an
                // interests-N field must name a grouping.
                case "campaignupdate":
                {
                    var campaign = store.Campaign(Arg("cid"));
                    if (campaign == null) return NoCampaign(Arg("cid"));
                    if (Arg("name") != "conditions") return Error("Unknown campaign option \"" + Arg("name") + "\"", 311);
                    var conditions = Enumerable.Range(0, 100).TakeWhile(i => args.ContainsKey("value[conditions][" + i + "][field]"))
                        .Select(i => new[] { "field", "op", "value" }.ToDictionary(k => k, k => Arg("value[conditions][" + i + "][" + k + "]"))).ToList();
                    var unknown = conditions.FirstOrDefault(c => c["field"].StartsWith("interests-") && !store.Lists.SelectMany(l => l.Groupings).Any(g => "interests-" + g.Id == c["field"]));
                    if (unknown != null) return Error("Invalid segment condition field " + unknown["field"], -100);
                    campaign.SegmentConditions = conditions;
                    return "true";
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
