/*
 * Loads and validates a power pack license stored in a CRM record, renewing it from the
 * registration service when needed. Load finds the newest record whose POName attribute equals
 * PONameValue, decodes its POValue through LoadKey and, if the key matches this organization but
 * has expired, asks NeedToCheckIn whether a renewal is due. If it is,
 * PowerPackRegistration.CheckIn fetches a new key, which is decoded and saved with UpdateKey only
 * when valid. Load stores the record id in configurationEntityId, and UpdateKey writes to that id,
 * so UpdateKey depends on a prior Load. Load and LoadKey turn errors into messages on the returned
 * PowerPackConfig instead of throwing.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.Crypto;
using System;

namespace TelriNia.Xrm.PowerPack
{
    public class PowerPackLoader
    {
        /// <summary>
        /// Marker written to the POName attribute of a separate record that holds the last check-in
        /// time, kept apart from the license record found through PONameValue.
        /// </summary>
        private const string passwdscrmbl = "LicenseChecked";
        private string powerPackCode;
        private ConfigurationEntity config;
        private IPluginExecutionContext pluginContext;
        private IOrganizationService service;
        /// <summary>
        /// Filled by Load from the newest license record; it stays Guid.Empty until Load has found
        /// one.
        /// </summary>
        private Guid configurationEntityId;


        /// <summary>
        /// Blocks parameterless construction so every instance has the config, context and service
        /// that Load needs.
        /// </summary>
        private PowerPackLoader() { }

        public PowerPackLoader(
            string powerPackCode,
            ConfigurationEntity configKey,
            IPluginExecutionContext pluginContext,
            IOrganizationService service)
        {
            this.powerPackCode = powerPackCode;
            this.config = configKey;
            this.pluginContext = pluginContext;
            this.service = service;
        }

        public PowerPackConfig Load()
        {
            // Starts from a failed, unregistered, expired result so every early exit reports
            // failure.
            PowerPackConfig powerPack = new PowerPackConfig { Expired = true, Registered = false, Success = false, Message = "Power pack not loaded."};

            // Setup the query
            EntityCollection results = null;
            QueryByAttribute query;
            try
            {
                query = new QueryByAttribute(config.EntityName);
                query.ColumnSet = new ColumnSet(config.POValue);
                query.AddAttributeValue(config.POName, config.PONameValue);
                // When several records match, sorting newest first makes Entities[0] the most
                // recently created one.
                query.AddOrder("createdon", OrderType.Descending);
                results = service.RetrieveMultiple(query); // Get key value from attribute.
            }
            catch(Exception ex)
            {
                // A null result skips the decoding block below, so this message is what the caller
                // gets.
                results = null;
                powerPack.Success = false;
                powerPack.Message = "Unable to load the power pack key.  Please contact your system administrator.";
                powerPack.Exception = ex;
            }

            if (results != null)
            {
                try
                {
                    if (results.Entities.Count > 0)
                    {
                        configurationEntityId = results.Entities[0].GetAttributeValue<Guid>(config.PrimaryKey);
                        string key = results.Entities[0].GetAttributeValue<string>(config.POValue);
                        // LoadKey catches its own exceptions, so a bad stored key comes back as
                        // Success false rather than jumping to the catch below.
                        powerPack = LoadKey(results.Entities[0].GetAttributeValue<string>(config.POValue));
                        // Renewal is attempted only for a key that decoded and matched this
                        // organization but whose date has passed; unmatched or invalid keys are
                        // returned as they are.
                        if (powerPack.Success && powerPack.Registered && powerPack.Expired)
                        {
                            // NeedToCheckIn itself creates or refreshes the timestamp record, so
                            // calling it has side effects even when it returns false.
                            if (NeedToCheckIn())
                            {
                                PowerPackRegistration registration = new PowerPackRegistration(powerPackCode, pluginContext, service);

                                string licenseKey = registration.CheckIn();
                                // The stored key's result is replaced by the new key's; a blank
                                // reply yields the "no key entered" message from LoadKey.
                                powerPack = LoadKey(licenseKey);
                                if (powerPack.Success)
                                {
                                    // Only a key that decoded and matched is written back, so a
                                    // rejected reply leaves the stored key in place.
                                    UpdateKey(licenseKey);
                                }
                            }
                        }
                    }
                    else
                    {
                        // No record carried the PONameValue marker.
                        powerPack.Success = false;
                        powerPack.Message = "No power pack key has been entered yet.  Please fill in the key and contact your system administrator.";
                    }
                }
                catch(Exception ex)
                {
                    // Exceptions from NeedToCheckIn, the service call or UpdateKey all end up
                    // here.
                    powerPack.Success = false;
                    powerPack.Message = "Unable to load or register power pack license: Please contact your system administrator.";
                    powerPack.Exception = ex;
                }
            }

            return powerPack;
        }

        /// <summary>
        /// Decodes a key and checks it against the executing organization without throwing; each
        /// failure comes back as Success false with a message.
        /// </summary>
        public PowerPackConfig LoadKey(String key)
        {
            PowerPackConfig powerPackOutput = new PowerPackConfig { Expired = true, Registered = false, Success = false, Message = "Power pack not loaded."};

            try
            {
                string encrypted = key;
                string message = "";
                bool registered = false;
                bool expired = true;
                bool success = false;

                // The key passed in is in base 64 so convert it and then decrypt it using the public key.
                if (string.IsNullOrWhiteSpace(encrypted))
                {
                    message = "No power pack key has been entered yet.  Please fill in the key and contact your system administrator."; // No Key entered
                }
                else
                {
                    string orgId;
                    string orgName;
                    DateTime licenseExpirationDate;

                    // Key Format (all values are encrypted):
                    //  - License expiration date
                    //  - Organization GUID
                    //  - Organization Name
                    Decryption.GetOutput(encrypted, out orgId, out orgName, out licenseExpirationDate);

                    // Decryption leaves both fields empty when the decoded text is not three '|'
                    // fields.
                    if (orgName == "" || orgId == "")
                    {
                        message = "Power pack key is not valid. Please contact your system administrator."; // Not registered
                    }
                    else if(!pluginContext.OrganizationName.ToLower().Equals(orgName.ToLower()) ||
                            !pluginContext.OrganizationId.ToString().ToLower().Equals(orgId.ToLower()))
                    {
                        message = "Power pack is not licensed for this organization.  Please contact your system administrator."; // Organization key doesn't match the Org GUID sent out by CRM when called (inside the Context)
                    }
                    else
                    {
                        // Expired only when the date is before today's midnight: a date of today
                        // 00:00 compares equal and counts as current, while yesterday 23:00 is
                        // earlier and counts as expired.
                        expired = licenseExpirationDate.CompareTo(DateTime.Today) < 0;
                        registered = true;
                        success = true;
                    }
                }

                // The flags are copied only after every step finishes, so an exception leaves the
                // failed defaults plus the catch's message.
                powerPackOutput.Expired = expired;
                powerPackOutput.Registered = registered;
                powerPackOutput.Success = success;
                powerPackOutput.Message = message;
            }
            catch(Exception ex)
            {
                powerPackOutput.Success = false;
                powerPackOutput.Message = "Unable to load or register power pack license: Please contact your system administrator.";
                powerPackOutput.Exception = ex;
            }

            return powerPackOutput;
        }

        /// <summary>
        /// Overwrites the license attribute on the record Load found; exceptions from the service
        /// reach the caller.
        /// </summary>
        public void UpdateKey(string key)
        {
            Entity updateEntity = new Entity(config.EntityName);
            updateEntity[config.PrimaryKey] = configurationEntityId;
            updateEntity[config.POValue] = key;

            service.Update(updateEntity);
        }

        /// <summary>
        /// Limits calls to the registration service to one per ten minutes, tracked in the
        /// LicenseChecked record.
        /// </summary>
        public bool NeedToCheckIn()
        {
            bool needToCheckIn = true;
            QueryByAttribute query = new QueryByAttribute(config.EntityName);
            query.ColumnSet = new ColumnSet(config.POValue);
            query.AddAttributeValue(config.POName, passwdscrmbl);
            query.AddOrder("createdon", OrderType.Descending);

            EntityCollection results = service.RetrieveMultiple(query); // Get key value from attribute.

            // On the first call the timestamp record is created with the current time, and a
            // check-in is due.
            if (results.Entities.Count == 0)
            {
                Entity entity = new Entity(config.EntityName);
                entity[config.POName] = passwdscrmbl;
                entity[config.POValue] = DateTime.Now.ToBinary().ToString();

                Guid id = service.Create(entity);
            }
            else
            {
                Entity entity = results.Entities[0];
                long time;
                // If the stored value is not a number, the record is left untouched and true is
                // returned.
                if(long.TryParse(entity.GetAttributeValue<string>(config.POValue), out time))
                {
                    DateTime checkInTime = DateTime.FromBinary(time);
                    // This is whole elapsed minutes, truncated: 9.9 minutes gives 9 and skips the
                    // check-in, 10.2 gives 10 and triggers it.
                    int hours = (int)DateTime.Now.Subtract(checkInTime).TotalMinutes;
                    if (hours < 10) // Don't check in if we checked in within the last ten minutes.
                    {
                        needToCheckIn = false;
                    }
                    else
                    {
                        // The timestamp is refreshed before returning true, so the next ten
                        // minutes are skipped even if the check-in that follows fails.
                        entity[config.POValue] = DateTime.Now.ToBinary().ToString();
                        service.Update(entity);
                    }
                }
            }
            return needToCheckIn;
        }
    }
}
