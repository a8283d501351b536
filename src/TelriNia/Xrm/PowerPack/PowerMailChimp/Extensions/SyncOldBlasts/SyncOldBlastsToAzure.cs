/*
 * Implements a POExtension whose Execute writes one trace message through the platform tracing
 * service and reports its outcome as a returned string.
 */
using System;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions.SyncOldBlasts
{
    public class SyncOldBlastsToAzure : POExtension
    {
        public SyncOldBlastsToAzure() { }

        /// <summary>
        /// Reports the outcome as a returned string instead of throwing: a caught exception's
        /// message, or otherwise a fixed success text.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService service)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // The trace runs before the try block, so it is written whatever happens inside it.
            tracer.Trace("SyncOldBlasts executed");

            try
            {
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return "Function Executed Successfully";
        }
    }
}
