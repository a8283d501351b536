using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.Common
{
    /// <summary>
    /// Where a plug-in's log goes: the settings entity whose row named "LogLevel" holds the lowest level written
    /// ("Info" or "Error"; Info when there is no row), and the entity that each log record is written to.
    /// </summary>
    public class PluginLoggerConfig
    {
        public string ConfigEntityName { get; set; }
        public string ConfigPrimaryAttributeName { get; set; }
        public string ConfigValueAttributeName { get; set; }
        public string LogEntityName { get; set; }
        public string LogPrimaryAttributeName { get; set; }
        public string LogLevelAttributeName { get; set; }
        public string LogMessageAttributeName { get; set; }
        public string LogPluginName { get; set; }
    }

    /// <summary>Traces every message and writes it as a log record when its level is at or above the configured one.</summary>
    public class PluginLogger
    {
        private const string Info_ = "Info";
        private const string Error_ = "Error";

        private readonly PluginLoggerConfig config;
        private readonly IOrganizationService service;
        private readonly ITracingService tracer;
        private readonly bool writeInfo;

        private PluginLogger(PluginLoggerConfig config, IOrganizationService service, ITracingService tracer, bool writeInfo)
        {
            this.config = config;
            this.service = service;
            this.tracer = tracer;
            this.writeInfo = writeInfo;
        }

        public static PluginLogger CreateInstance(PluginLoggerConfig config, IOrganizationService service, ITracingService tracer)
        {
            var query = new QueryByAttribute(config.ConfigEntityName) { ColumnSet = new ColumnSet(config.ConfigValueAttributeName) };
            query.AddAttributeValue(config.ConfigPrimaryAttributeName, "LogLevel");
            EntityCollection rows = service.RetrieveMultiple(query);
            string level = rows.Entities.Count > 0 ? rows.Entities[0].GetAttributeValue<string>(config.ConfigValueAttributeName) : Info_;
            return new PluginLogger(config, service, tracer, !string.Equals(level, Error_, StringComparison.OrdinalIgnoreCase));
        }

        public void Info(string message)
        {
            Write(Info_, message, writeInfo);
        }

        public void Error(string message)
        {
            Write(Error_, message, true);
        }

        private void Write(string level, string message, bool store)
        {
            tracer?.Trace("{0} {1}: {2}", config.LogPluginName, level, message);
            if (!store) return;
            service.Create(new Entity(config.LogEntityName)
            {
                [config.LogPrimaryAttributeName] = config.LogPluginName,
                [config.LogLevelAttributeName] = level,
                [config.LogMessageAttributeName] = message,
            });
        }
    }
}
