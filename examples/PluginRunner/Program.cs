// Does the CRM host's part for one plug-in run: builds a FakeXrmEasy organization, stores the records of a JSON
// file, runs the plug-in class that the file names with its message, target, pre-images and input parameters,
// and prints the output parameters (or the exception), then the stored records, as JSON.
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Plugins;
using FakeXrmEasy.Extensions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Newtonsoft.Json.Linq;
using TelriNia.Xrm.Common;

// The runner takes exactly one argument, the path of the run file. Any other count prints the
// usage and exits with 2, which is kept apart from the 1 that a plug-in exception gives.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: PluginRunner <run.json>");
    return 2;
}

JObject run = JObject.Parse(File.ReadAllText(args[0]));
// A missing id becomes a new random Guid. The same two values go into Host.Build, so WhoAmI
// answers with them, and into the plug-in context below, so the two agree.
Guid organizationId = run["organizationId"] != null ? (Guid)run["organizationId"] : Guid.NewGuid();
Guid userId = run["userId"] != null ? (Guid)run["userId"] : Guid.NewGuid();
IXrmFakedContext context = PluginRunner.Host.Build(organizationId, userId);

// Each key is a relationship name; if the section is absent, nothing is registered.
foreach (var r in (JObject)run["relationships"] ?? new JObject())
    context.AddRelationship(r.Key, new XrmFakedRelationship
    {
        IntersectEntity = (string)r.Value["intersect"],
        Entity1LogicalName = (string)r.Value["entity1"], Entity1Attribute = (string)r.Value["attribute1"],
        Entity2LogicalName = (string)r.Value["entity2"], Entity2Attribute = (string)r.Value["attribute2"],
    });
// "metadata": {"account": {"name": "Account Name"}} gives an entity's customizable text attributes and their labels.
foreach (var m in (JObject)run["metadata"] ?? new JObject())
{
    // Each property becomes a StringAttributeMetadata named by its key, with its value as the
    // display label in LCID 1033.
    var entityMetadata = new EntityMetadata { LogicalName = m.Key };
    entityMetadata.SetAttributeCollection(((JObject)m.Value).Properties().Select(a => (AttributeMetadata)new StringAttributeMetadata
    {
        LogicalName = a.Name, SchemaName = a.Name, IsCustomizable = new BooleanManagedProperty(true),
        DisplayName = new Label(new LocalizedLabel((string)a.Value, 1033), new[] { new LocalizedLabel((string)a.Value, 1033) }),
    }).ToArray());
    // RetrieveEntityExecutor in Host answers from this metadata by logical name.
    context.InitializeMetadata(entityMetadata);
}
var records = ((JArray)run["records"] ?? new JArray()).Select(r => ToEntity((JObject)r)).ToList();
context.Initialize(records);

var pluginContext = context.GetDefaultPluginContext();
pluginContext.OrganizationName = (string)run["organizationName"] ?? "example";
pluginContext.OrganizationId = organizationId;
pluginContext.UserId = pluginContext.InitiatingUserId = userId;
pluginContext.MessageName = (string)run["message"] ?? "Execute";
pluginContext.PrimaryEntityName = (string)run["primaryEntity"] ?? "none";
// This is a fresh collection, so only the file's parameters and the target are passed.
pluginContext.InputParameters = new ParameterCollection();
foreach (var p in (JObject)run["inputParameters"] ?? new JObject())
    pluginContext.InputParameters[p.Key] = ToValue(p.Value);
// A target without "attributes" becomes an EntityReference built from logicalName and id; a target
// with attributes becomes an Entity. It is set after the input parameters, so it replaces any
// "Target" among them.
if (run["target"] is JObject target)
    pluginContext.InputParameters["Target"] = target["attributes"] == null
        ? new EntityReference((string)target["logicalName"], (Guid)target["id"])
        : ToEntity(target);
pluginContext.PreEntityImages = new EntityImageCollection();
foreach (var image in (JObject)run["preImages"] ?? new JObject())
    pluginContext.PreEntityImages[image.Key] = ToEntity((JObject)image.Value);

// The plug-in type is looked up by full name in PowerAction's assembly, and is PowerAction itself
// when "plugin" is absent; throwOnError makes an unknown name throw here.
Type pluginType = typeof(PowerAction).Assembly.GetType((string)run["plugin"] ?? typeof(PowerAction).FullName, true);
int exitCode = 0;
// The real stdout is kept so that results still reach it while Console.Out points to stderr.
TextWriter stdout = Console.Out;
Console.SetOut(Console.Error); // what the host's tracing service writes goes to stderr
try
{
    context.ExecutePluginWith(pluginContext, (IPlugin)Activator.CreateInstance(pluginType));
    var output = new JObject();
    foreach (var p in pluginContext.OutputParameters)
        output[p.Key] = FromValue(p.Value);
    var result = new JObject { ["output"] = output };
    // Only a target passed as an Entity is echoed, with its attributes as they are after the run.
    if (pluginContext.InputParameters.Contains("Target") && pluginContext.InputParameters["Target"] is Entity changed)
        result["target"] = FromEntity(changed); // what a pre-operation step writes into the record
    stdout.WriteLine(result);
}
catch (Exception ex)
{
    // The exception type and message go out as JSON with exit code 1; the stored records are still
    // printed afterwards.
    stdout.WriteLine(new JObject { ["exception"] = ex.GetType().Name + ": " + ex.Message });
    exitCode = 1;
}

Console.SetOut(stdout);
// The entities printed are those of the seeded records plus the names in "show", each once; an
// entity that only the plug-in creates appears only if "show" names it.
var names = records.Select(r => r.LogicalName).Concat(((JArray)run["show"] ?? new JArray()).Select(n => (string)n)).Distinct();
var stored = new JArray();
foreach (string name in names)
    foreach (Entity e in context.CreateQuery(name))
        stored.Add(FromEntity(e));
Console.WriteLine(new JObject { ["records"] = stored });
return exitCode;

static Entity ToEntity(JObject json)
{
    // A record without an id gets a new random Guid.
    var entity = new Entity((string)json["logicalName"], json["id"] != null ? (Guid)json["id"] : Guid.NewGuid());
    foreach (var a in (JObject)json["attributes"] ?? new JObject())
        entity[a.Key] = ToValue(a.Value);
    return entity;
}

// Plain JSON values stay strings, numbers and booleans; {"$ref":name,"id":guid}, {"$option":n}, {"$money":n},
// {"$date":text} and {"$guid":text} give the CRM's own types.
static object ToValue(JToken token)
{
    // The markers are tried in order: $ref, $option, $money, $date, $guid. An object with none of
    // them becomes a nested Entity. For example, {"$option": 3} gives OptionSetValue 3, 5 gives
    // int 5, and 5.0 gives double 5.
    switch (token.Type)
    {
        case JTokenType.Object:
            var o = (JObject)token;
            if (o["$ref"] != null) return new EntityReference((string)o["$ref"], (Guid)o["id"]);
            if (o["$option"] != null) return new OptionSetValue((int)o["$option"]);
            if (o["$money"] != null) return new Money((decimal)o["$money"]);
            // RoundtripKind keeps the kind that the text states, so a trailing Z gives a UTC
            // DateTime.
            if (o["$date"] != null) return DateTime.Parse((string)o["$date"], null, System.Globalization.DateTimeStyles.RoundtripKind);
            if (o["$guid"] != null) return Guid.Parse((string)o["$guid"]);
            return ToEntity(o);
        case JTokenType.Integer: return (int)token;
        case JTokenType.Float: return (double)token;
        case JTokenType.Boolean: return (bool)token;
        case JTokenType.Null: return null;
        default: return (string)token;
    }
}

// This reverses ToValue with the same markers, so output can be fed back in as input. Dates are
// written in the round-trip "o" format.
static JToken FromValue(object value) => value switch
{
    null => JValue.CreateNull(),
    EntityReference r => new JObject { ["$ref"] = r.LogicalName, ["id"] = r.Id },
    OptionSetValue o => new JObject { ["$option"] = o.Value },
    Money m => new JObject { ["$money"] = m.Value },
    DateTime d => new JObject { ["$date"] = d.ToString("o") },
    Guid g => new JObject { ["$guid"] = g.ToString() },
    Entity e => FromEntity(e),
    _ => JToken.FromObject(value),
};

static JObject FromEntity(Entity e)
{
    var attributes = new JObject();
    foreach (var a in e.Attributes)
        attributes[a.Key] = FromValue(a.Value);
    return new JObject { ["logicalName"] = e.LogicalName, ["id"] = e.Id, ["attributes"] = attributes };
}
