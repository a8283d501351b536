// Stand-in: the in-memory data of the MailChimp account (and, later, of the maker's hosted services) that the
// stand-in server works on. An optional JSON file given at start fills it; its keys are these classes' fields.
namespace MailChimpStandIn;

public class Store
{
    public List<string> ApiKeys { get; set; } = new();
    public List<ListData> Lists { get; set; } = new();
    public List<CampaignData> Campaigns { get; set; } = new();
    public List<TemplateData> Templates { get; set; } = new();
    public List<FolderData> Folders { get; set; } = new();
    /// <summary>The CRM organisations that the hosted services know, by their OrgToken.</summary>
    public List<OrgData> Orgs { get; set; } = new();
    /// <summary>The marketing-list syncs that the hosted services were asked for.</summary>
    public List<SyncData> Syncs { get; set; } = new();
    /// <summary>The cloud service's statistics syncs, per CRM blast.</summary>
    public Dictionary<Guid, int> BlastStatistics { get; set; } = new();
    /// <summary>The old blast statistics uploaded to the cloud service, per account id.</summary>
    public Dictionary<string, List<string>> OldStatistics { get; set; } = new();

    public static Store Load(string path) =>
        Newtonsoft.Json.JsonConvert.DeserializeObject<Store>(File.ReadAllText(path)) ?? new Store();

    public ListData? List(string id) => Lists.FirstOrDefault(l => l.Id == id);

    public CampaignData? Campaign(string? id) => Campaigns.FirstOrDefault(c => c.Id == id);

    public OrgData? Org(string? token) => Orgs.FirstOrDefault(o => o.Token == token);
}

public class ListData
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string DateCreated { get; set; } = "";
    /// <summary>The list's rates as MailChimp reports them in its stats, e.g. "open_rate": 23.4.</summary>
    public Dictionary<string, double> Rates { get; set; } = new();
    public List<MergeVarData> MergeVars { get; set; } = new();
    public List<GroupingData> Groupings { get; set; } = new();
    public List<MemberData> Members { get; set; } = new();
}

public class MergeVarData
{
    public string Tag { get; set; } = "";
    public string Name { get; set; } = "";
    public string FieldType { get; set; } = "text";
    public bool Req { get; set; }
    public bool Public { get; set; } = true;
    public bool Show { get; set; } = true;
    public int Order { get; set; }
    public string Default { get; set; } = "";
    public int Size { get; set; } = 25;
}

public class GroupingData
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string FormField { get; set; } = "checkboxes";
    public int DisplayOrder { get; set; }
    public List<GroupData> Groups { get; set; } = new();
}

public class GroupData
{
    public string Bit { get; set; } = "";
    public string Name { get; set; } = "";
    public int DisplayOrder { get; set; }
    public int Subscribers { get; set; }
}

public class MemberData
{
    public string Email { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Status { get; set; } = "subscribed";
}

public class CampaignData
{
    public string Id { get; set; } = "";
    /// <summary>The CRM campaign that the cloud service made this campaign for.</summary>
    public Guid CrmId { get; set; }
    public string Title { get; set; } = "";
    public string Subject { get; set; } = "";
    public string ListId { get; set; } = "";
    /// <summary>save, paused, schedule, sending or sent, as the v2 API names them.</summary>
    public string Status { get; set; } = "save";
    public string SendTime { get; set; } = "";
    public List<string> TestEmails { get; set; } = new();
    /// <summary>The campaign's segment: conditions that all must hold ("field", "op", "value").</summary>
    public List<Dictionary<string, string>> SegmentConditions { get; set; } = new();

    /// <summary>Sending marks the campaign sent, now (UTC).</summary>
    public void MarkSent() => (Status, SendTime) = ("sent", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
}

public class TemplateData
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Layout { get; set; } = "";
    public string Category { get; set; } = "";
    public int FolderId { get; set; }
    public string Source { get; set; } = "";
    public string Preview { get; set; } = "";
    public string DateCreated { get; set; } = "";
    public bool EditSource { get; set; } = true;
    public bool Active { get; set; } = true;
}

public class FolderData
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "template";
}

public class OrgData
{
    public string Token { get; set; } = "";
    public string ExternalUrl { get; set; } = "";
    public bool SolutionRemoved { get; set; }
}

public class SyncData
{
    public Guid MarketingListId { get; set; }
    public Guid BlastId { get; set; }
    public string Token { get; set; } = "";
    public string MailChimpListId { get; set; } = "";
}
