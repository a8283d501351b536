// Stand-in for the maker's hosted services IPMCService and ICredentialService (SOAP 1.2 with WS-Addressing 1.0, as the product's WCF
// channel sends it) and its cloud integration service IMCIntegration2013 (SOAP 1.1, the action in the SOAPAction
// header): the action names the operation, the body's child elements are its parameters, and the reply
// carries <OpResponse><OpResult>. Parameters and results are read and written with the product's own contract
// types. Each operation does its work on the Store; only the operations that the project's jobs call are here.
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;
using System.Xml;
using TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns;
using TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists;
using TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.PMC.Cloud;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Models;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;

namespace MailChimpStandIn;

public static class PmcServiceApi
{
    private const string Ns = "http://tempuri.org/";
    private static readonly Type[] Contracts = { typeof(IPMCService), typeof(ICredentialService), typeof(IMCIntegration2013) };

    private static readonly Dictionary<string, Func<Store, Dictionary<string, object?>, object?>> Operations = new()
    {
        ["DeleteMailChimpCampaign"] = (store, a) =>
            store.Campaigns.RemoveAll(c => c.Id == (string?)a["campaignId"]) > 0
                ? new Result<bool> { Success = true, Data = true, Message = "Campaign deleted." }
                : new Result<bool> { Success = false, Message = "Campaign " + a["campaignId"] + " does not exist." },

        // An interest category of a list is a grouping in the store: a new one when the id is not there yet.
        ["CreateMailChimpInterest"] = (store, a) =>
        {
            var list = store.List((string?)a["listId"] ?? "");
            if (list == null) return new Result<Interest> { Message = "List " + a["listId"] + " does not exist." };
            string title = (string?)a["marketingListName"] ?? "";
            var grouping = list.Groupings.FirstOrDefault(g => g.Id.ToString() == (string?)a["listName"]);
            if (grouping == null)
            {
                grouping = new GroupingData { Id = store.Lists.SelectMany(l => l.Groupings).Select(g => g.Id).DefaultIfEmpty(0).Max() + 1 };
                list.Groupings.Add(grouping);
            }
            grouping.Name = title;
            return new Result<Interest> { Success = true, Message = "Interest category " + grouping.Id + " saved.", Data = new Interest { Id = grouping.Id.ToString(), Name = title, ListId = list.Id } };
        },

        // listId is the interest category (grouping) and interestName the interest's id (its bit).
        ["DeleteMailChimpInterest"] = (store, a) =>
        {
            var grouping = store.Lists.SelectMany(l => l.Groupings).FirstOrDefault(g => g.Id.ToString() == (string?)a["listId"]);
            if (grouping == null) return new Result<bool> { Message = "Interest category " + a["listId"] + " does not exist." };
            return grouping.Groups.RemoveAll(g => g.Bit == (string?)a["interestName"]) > 0
                ? new Result<bool> { Success = true, Data = true, Message = "Interest deleted." }
                : new Result<bool> { Message = "Interest " + a["interestName"] + " does not exist." };
        },

        ["AddUpdateStaggingOrgInfo"] = (store, a) =>
        {
            var org = store.Org((string?)a["token"]);
            if (org == null) store.Orgs.Add(org = new OrgData { Token = (string?)a["token"] ?? "" });
            org.ExternalUrl = (string?)a["APIKey"] ?? "";
            return new Result<string> { Success = true, Data = org.ExternalUrl, Message = "Organisation info saved." };
        },

        ["RemoveSolution"] = (store, a) =>
        {
            var org = store.Org((string?)a["token"]);
            if (org == null) return new Result<bool> { Message = "Unknown organisation." };
            org.SolutionRemoved = true;
            return new Result<bool> { Success = true, Data = true, Message = "Solution removed." };
        },

        ["RetrieveMailChimpLists"] = (store, a) => new Result<ListOfLists> { Success = true, Data = Lists(store.Lists) },

        // offSetCounter is the page, counted from 0.
        ["RetrieveMailChimpListsPagedResult"] = (store, a) =>
        {
            var page = Lists(store.Lists.Skip((int)a["offSetCounter"]! * (int)a["pageSize"]!).Take((int)a["pageSize"]!));
            page.TotalItems = store.Lists.Count;
            return new Result<ListOfLists> { Success = true, Data = page };
        },

        ["RetrieveMailChimpListMergeFields"] = (store, a) =>
        {
            var list = store.List((string?)a["listId"] ?? "");
            if (list == null) return new Result<ListOfMergeFields> { Message = "List " + a["listId"] + " does not exist." };
            return new Result<ListOfMergeFields>
            {
                Success = true,
                Data = new ListOfMergeFields { ListId = list.Id, TotalItems = list.MergeVars.Count, MergeFields = list.MergeVars.Select(m => Field(list, m)).ToList() },
            };
        },

        ["CreateMailChimpMergeField"] = (store, a) =>
        {
            var field = (MergeField)a["field"]!;
            var list = store.List((string?)a["listId"] ?? "");
            if (list == null) return new Result<MergeField> { Message = "List " + a["listId"] + " does not exist." };
            if (list.MergeVars.Any(m => m.Tag == field.Tag)) return new Result<MergeField> { Message = "A merge field with the tag " + field.Tag + " already exists." };
            var mergeVar = new MergeVarData { Tag = field.Tag, Name = field.Name, FieldType = field.Type ?? "text", Order = list.MergeVars.Count + 1 };
            list.MergeVars.Add(mergeVar);
            return new Result<MergeField> { Success = true, Data = Field(list, mergeVar) };
        },

        ["UpdateMailChimpMergeField"] = (store, a) =>
        {
            var field = (MergeField)a["field"]!;
            var mergeVar = store.List((string?)a["listId"] ?? "")?.MergeVars.FirstOrDefault(m => m.Tag == (string?)a["savedMergeTag"]);
            if (mergeVar == null) return new Result<MergeField> { Message = "Merge field " + a["savedMergeTag"] + " not found." };
            (mergeVar.Tag, mergeVar.Name, mergeVar.FieldType) = (field.Tag, field.Name, field.Type ?? mergeVar.FieldType);
            return new Result<MergeField> { Success = true, Data = Field(store.List((string)a["listId"]!)!, mergeVar) };
        },

        ["DeleteMailChimpMergeField"] = (store, a) =>
            store.List((string?)a["listId"] ?? "")?.MergeVars.RemoveAll(m => m.Tag == (string?)a["mergeFieldName"]) > 0
                ? new Result<bool> { Success = true, Data = true, Message = "Merge field deleted." }
                : new Result<bool> { Message = "Merge field " + a["mergeFieldName"] + " not found." },

        ["CheckMailChimpCampaignStatus"] = (store, a) =>
        {
            var campaign = Campaign(store, a);
            return campaign == null
                ? new Result<CampaignStatus> { Message = "Campaign " + a["campaignId"] + " does not exist." }
                : new Result<CampaignStatus> { Success = true, Data = Enum.Parse<CampaignStatus>(campaign.Status, true) };
        },

        // Ready when the campaign has a list and a subject.
        ["RetrieveCampaignCheckList"] = (store, a) =>
        {
            var campaign = Campaign(store, a);
            if (campaign == null) return new Result<CampaignCheckList> { Message = "Campaign " + a["campaignId"] + " does not exist." };
            var items = new List<CampaignCheckListItem>
            {
                Check(store.List(campaign.ListId) != null, "List", "The campaign is sent to a list.", "Select a list for the campaign."),
                Check(!string.IsNullOrWhiteSpace(campaign.Subject), "Subject line", "The campaign has a subject.", "Write a subject line."),
            };
            return new Result<CampaignCheckList> { Success = true, Data = new CampaignCheckList { IsReady = items.All(i => i.Type == "success"), CheckListItems = items } };
        },

        ["ScheduleMailChimpCampaign"] = (store, a) => Schedule(store, a, (DateTime)a["deliveryTime"]!, null),

        // scheduledOn is a time in timeZoneId.
        ["SyncAndScheduleCampaign"] = (store, a) => Schedule(store, a,
            TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind((DateTime)a["scheduledOn"]!, DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById((string)a["timeZoneId"]!)),
            (Guid)a["blastId"]!),

        ["UnscheduleMailChimpCampaign"] = (store, a) =>
        {
            var campaign = Campaign(store, a);
            if (campaign?.Status != "schedule") return new Result<bool> { Message = "Campaign " + a["campaignId"] + " is not scheduled." };
            (campaign.Status, campaign.SendTime) = ("save", "");
            return new Result<bool> { Success = true, Data = true, Message = "Campaign unscheduled." };
        },

        ["SendMailChimpCampaign"] = (store, a) => Send(store, a, null),

        ["SyncAndSendCampaign"] = (store, a) => Send(store, a, (Guid)a["blastId"]!),

        ["SendMailChimpCampaignTest"] = (store, a) =>
        {
            var campaign = Campaign(store, a);
            if (campaign == null) return new Result<string> { Message = "Campaign " + a["campaignId"] + " does not exist." };
            campaign.TestEmails.AddRange((List<string>)a["emails"]!);
            return new Result<string> { Success = true, Message = "Test sent to " + string.Join(", ", (List<string>)a["emails"]!) + "." };
        },

        ["SyncMarketingList"] = (store, a) =>
        {
            store.Syncs.Add(new SyncData { MarketingListId = (Guid)a["marketingListId"]!, Token = (string?)a["token"] ?? "" });
            return new Result<string> { Success = true, Message = "Sync of the marketing list started." };
        },

        // IMCIntegration2013, the cloud service: it knows the organisations in Orgs; a failure is a SOAP fault.
        ["CheckCRMConnection"] = (store, a) => store.Org((string?)a["token"]) == null
            ? new CloudResult { HasError = true, Result = "This organisation is not connected to the cloud service." }
            : new CloudResult { HasError = false, Result = "Connected to the cloud service." },

        ["SynchronizeAndScheduleCampaign"] = (store, a) =>
        {
            var campaign = CloudCampaign(store, a, c => c.CrmId == (Guid)a["campaignId"]!);
            CloudSync(store, a, (Guid)a["campaignId"]!);
            (campaign.Status, campaign.SendTime) = ("schedule", ((DateTime)a["scheduledDateTimeUtc"]!).ToString("yyyy-MM-dd HH:mm:ss"));
            return null;
        },

        ["SynchronizeAndSendCampaign"] = (store, a) =>
        {
            var campaign = CloudCampaign(store, a, c => c.Id == (string?)a["campaignId"]);
            CloudSync(store, a, (Guid)a["crmInstanceId"]!);
            campaign.MarkSent();
            return null;
        },

        // The MailChimp list is the last part of the address.
        ["SynchronizeMarketingList"] = (store, a) =>
        {
            Known(store, a);
            store.Syncs.Add(new SyncData { MarketingListId = (Guid)a["contactId"]!, Token = (string)a["credentials"]!, MailChimpListId = LastPart(a) });
            return null;
        },

        ["SynchronizeBlastStatistics"] = (store, a) =>
        {
            Known(store, a);
            var blast = (Guid)a["blastId"]!;
            store.BlastStatistics[blast] = store.BlastStatistics.GetValueOrDefault(blast) + 1;
            return null;
        },

        // The account is the last part of the address.
        ["UpdateStaticsToAzure"] = (store, a) =>
        {
            Known(store, a);
            if (!store.OldStatistics.ContainsKey(LastPart(a))) store.OldStatistics[LastPart(a)] = new List<string>();
            store.OldStatistics[LastPart(a)].Add((string?)a["statisticsData"] ?? "");
            return null;
        },

        // ICredentialService: the connection holds when the service knows the organisation.
        ["TestCrmUsernameAndPassword"] = (store, a) =>
        {
            var info = (OrgInfo)a["orgInfo"]!;
            var org = store.Org(new TelriNia.Xrm.Common.OrgToken(info.OrgId, info.OrgName).ToTokenString());
            return org == null
                ? new Result<string> { Message = "The organisation " + info.OrgName + " is not connected." }
                : new Result<string> { Success = true, Data = org.ExternalUrl, Message = "Connected." };
        },
    };

    private static void Known(Store store, Dictionary<string, object?> a)
    {
        if (store.Org((string?)a["credentials"]) == null) throw new InvalidOperationException("This organisation is not connected to the cloud service.");
    }

    private static CampaignData CloudCampaign(Store store, Dictionary<string, object?> a, Func<CampaignData, bool> which)
    {
        Known(store, a);
        var campaign = store.Campaigns.FirstOrDefault(which);
        if (campaign == null || campaign.Status is "sent" or "sending") throw new InvalidOperationException("The campaign cannot be scheduled or sent.");
        return campaign;
    }

    private static void CloudSync(Store store, Dictionary<string, object?> a, Guid blastId)
    {
        foreach (Guid member in (Guid[]?)a["memberIds"] ?? Array.Empty<Guid>())
            store.Syncs.Add(new SyncData { MarketingListId = member, BlastId = blastId, Token = (string)a["credentials"]! });
    }

    private static string LastPart(Dictionary<string, object?> a) => ((string)a["@path"]!).TrimEnd('/').Split('/')[^1];

    private static CampaignData? Campaign(Store store, Dictionary<string, object?> a) =>
        store.Campaign((string?)a["campaignId"]);

    private static CampaignCheckListItem Check(bool ok, string heading, string success, string error) =>
        new CampaignCheckListItem { Type = ok ? "success" : "error", Heading = heading, Details = ok ? success : error };

    /// <summary>A campaign that is not sent or sending is scheduled for the UTC time; a blast's lists are synced first.</summary>
    private static Result<string> Schedule(Store store, Dictionary<string, object?> a, DateTime utc, Guid? blastId)
    {
        var campaign = Campaign(store, a);
        if (campaign == null || campaign.Status is "sent" or "sending") return new Result<string> { Message = "Campaign " + a["campaignId"] + " cannot be scheduled." };
        Sync(store, a, blastId);
        (campaign.Status, campaign.SendTime) = ("schedule", utc.ToString("yyyy-MM-dd HH:mm:ss"));
        return new Result<string> { Success = true, Data = campaign.SendTime, Message = "Campaign scheduled for " + campaign.SendTime + " UTC." };
    }

    private static Result<string> Send(Store store, Dictionary<string, object?> a, Guid? blastId)
    {
        var campaign = Campaign(store, a);
        if (campaign == null || campaign.Status is "sent" or "sending") return new Result<string> { Message = "Campaign " + a["campaignId"] + " cannot be sent." };
        Sync(store, a, blastId);
        campaign.MarkSent();
        return new Result<string> { Success = true, Data = campaign.SendTime, Message = "Campaign sent." };
    }

    private static void Sync(Store store, Dictionary<string, object?> a, Guid? blastId)
    {
        if (blastId == null) return;
        foreach (var list in new[] { "mktListsRequireSyncing", "mktListsAlreadySyncing" }.SelectMany(k => (List<Guid>?)a[k] ?? new List<Guid>()))
            store.Syncs.Add(new SyncData { MarketingListId = list, BlastId = blastId.Value, Token = (string?)a["token"] ?? "" });
    }

    private static ListOfLists Lists(IEnumerable<ListData> lists) => new ListOfLists
    {
        Lists = lists.Select(l => new List { Id = l.Id, Name = l.Name, CreatedOn = l.DateCreated }).ToList(),
        TotalItems = lists.Count(),
    };

    private static MergeField Field(ListData list, MergeVarData m) => new MergeField
    {
        Tag = m.Tag, Name = m.Name, Type = m.FieldType, Required = m.Req, Public = m.Public, DefaultValue = m.Default, DisplayOrder = m.Order, ListId = list.Id,
    };

    /// <summary>Answers one request; a SOAP 1.1 request names its action in the SOAPAction header.</summary>
    public static string Handle(Store store, string requestXml, string? soapAction, string path)
    {
        MessageVersion version = string.IsNullOrEmpty(soapAction) ? MessageVersion.Soap12WSAddressing10 : MessageVersion.Soap11;
        using var reader = XmlReader.Create(new StringReader(requestXml));
        Message request = Message.CreateMessage(reader, int.MaxValue, version);
        string actionName = string.IsNullOrEmpty(soapAction) ? request.Headers.Action : soapAction.Trim('"');
        string op = actionName.Split('/')[^1];
        Type? contract = Contracts.FirstOrDefault(c => actionName == Ns + c.Name + "/" + op);
        MethodInfo? method = contract?.GetMethod(op);
        // An action that matches no listed operation throws out of Handle here, where a WCF
        // service would answer with an ActionNotSupported fault.
        if (method == null || !Operations.TryGetValue(op, out var operation))
            throw new InvalidOperationException("Unknown operation " + request.Headers.Action);

        var args = new Dictionary<string, object?> { ["@path"] = path };
        XmlDictionaryReader body = request.GetReaderAtBodyContents();
        body.ReadStartElement(op, Ns);
        foreach (ParameterInfo p in method.GetParameters())
        {
            body.MoveToContent();
            args[p.Name!] = body.IsStartElement(p.Name!, Ns) ? new DataContractSerializer(p.ParameterType, p.Name!, Ns).ReadObject(body) : null;
        }

        object? result = null;
        string? fault = null;
        // Only an InvalidOperationException becomes a fault here; any other exception escapes
        // Handle, where WCF turns every unhandled exception into a fault.
        try
        {
            lock (store) result = operation(store, args);
        }
        catch (InvalidOperationException ex)
        {
            fault = ex.Message;
        }

        // SOAP 1.1 carries no addressing headers, so its reply has no action.
        string? replyAction = version == MessageVersion.Soap11 ? null : Ns + contract!.Name + "/" + op + (fault != null ? "Fault" : "Response");
        Message reply = fault != null
            ? Message.CreateMessage(version, replyAction, new FaultWriter(version, fault))
            : Message.CreateMessage(version, replyAction, new ReplyWriter(op, method.ReturnType, result));
        if (version == MessageVersion.Soap12WSAddressing10) reply.Headers.RelatesTo = request.Headers.MessageId;
        var text = new StringWriter();
        using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            reply.WriteMessage(writer);
        return text.ToString();
    }

    /// <summary>A SOAP fault with the message, in the envelope version of the request.</summary>
    private class FaultWriter : BodyWriter
    {
        private readonly MessageVersion version;
        private readonly string message;

        public FaultWriter(MessageVersion version, string message) : base(true)
        {
            this.version = version;
            this.message = message;
        }

        protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
        {
            bool soap11 = version == MessageVersion.Soap11;
            string env = soap11 ? "http://schemas.xmlsoap.org/soap/envelope/" : "http://www.w3.org/2003/05/soap-envelope";
            writer.WriteStartElement("s", "Fault", env);
            if (soap11)
            {
                writer.WriteStartElement("faultcode", "");
                writer.WriteString("s:Client");
                writer.WriteEndElement();
                writer.WriteElementString("faultstring", "", message);
            }
            else
            {
                writer.WriteStartElement("Code", env);
                writer.WriteElementString("Value", env, "s:Sender");
                writer.WriteEndElement();
                writer.WriteStartElement("Reason", env);
                writer.WriteStartElement("Text", env);
                writer.WriteAttributeString("xml", "lang", null, "en");
                writer.WriteString(message);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }

    private class ReplyWriter : BodyWriter
    {
        private readonly string op;
        private readonly Type type;
        private readonly object? result;

        public ReplyWriter(string op, Type type, object? result) : base(true)
        {
            this.op = op;
            this.type = type;
            this.result = result;
        }

        protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
        {
            writer.WriteStartElement(op + "Response", Ns);
            if (type != typeof(void)) new DataContractSerializer(type, op + "Result", Ns).WriteObject(writer, result);
            writer.WriteEndElement();
        }
    }
}
