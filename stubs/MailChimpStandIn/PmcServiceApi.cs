// Stand-in for the maker's hosted service IPMCService (SOAP 1.2 with WS-Addressing 1.0, as the product's WCF
// channel sends it): the action names the operation, the body's child elements are its parameters, and the reply
// carries <OpResponse><OpResult>. Parameters and results are read and written with the product's own contract
// types. Each operation does its work on the Store; only the operations that the project's jobs call are here.
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;
using System.Xml;
using TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Models;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;

namespace MailChimpStandIn;

public static class PmcServiceApi
{
    private const string Ns = "http://tempuri.org/";
    private const string ActionPrefix = Ns + "IPMCService/";

    private static readonly Dictionary<string, Func<Store, Dictionary<string, object?>, object>> Operations = new()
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
    };

    public static string Handle(Store store, string requestXml)
    {
        using var reader = XmlReader.Create(new StringReader(requestXml));
        Message request = Message.CreateMessage(reader, int.MaxValue, MessageVersion.Soap12WSAddressing10);
        string op = request.Headers.Action.StartsWith(ActionPrefix) ? request.Headers.Action.Substring(ActionPrefix.Length) : "";
        MethodInfo? method = typeof(IPMCService).GetMethod(op);
        if (method == null || !Operations.TryGetValue(op, out var operation))
            throw new InvalidOperationException("Unknown operation " + request.Headers.Action);

        var args = new Dictionary<string, object?>();
        XmlDictionaryReader body = request.GetReaderAtBodyContents();
        body.ReadStartElement(op, Ns);
        foreach (ParameterInfo p in method.GetParameters())
        {
            body.MoveToContent();
            args[p.Name!] = body.IsStartElement(p.Name!, Ns) ? new DataContractSerializer(p.ParameterType, p.Name!, Ns).ReadObject(body) : null;
        }

        object result;
        lock (store) result = operation(store, args);

        Message reply = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, ActionPrefix + op + "Response", new ReplyWriter(op, method.ReturnType, result));
        reply.Headers.RelatesTo = request.Headers.MessageId;
        var text = new StringWriter();
        using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            reply.WriteMessage(writer);
        return text.ToString();
    }

    private class ReplyWriter : BodyWriter
    {
        private readonly string op;
        private readonly Type type;
        private readonly object result;

        public ReplyWriter(string op, Type type, object result) : base(true)
        {
            this.op = op;
            this.type = type;
            this.result = result;
        }

        protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
        {
            writer.WriteStartElement(op + "Response", Ns);
            new DataContractSerializer(type, op + "Result", Ns).WriteObject(writer, result);
            writer.WriteEndElement();
        }
    }
}
