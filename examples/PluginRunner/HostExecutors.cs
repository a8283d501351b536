// Part of the CRM host stand-in (FakeXrmEasy), used by the example and the tests: two requests that the project's
// code sends and FakeXrmEasy does not answer. WhoAmI answers with the organization and the user that the host runs
// the plug-in for; RetrieveEntity with the entity metadata that the host was given (InitializeMetadata).
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.FakeMessageExecutors;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;

namespace PluginRunner
{
    public class WhoAmIExecutor : IFakeMessageExecutor
    {
        private readonly Guid organizationId;
        private readonly Guid userId;

        public WhoAmIExecutor(Guid organizationId, Guid userId)
        {
            this.organizationId = organizationId;
            this.userId = userId;
        }

        public bool CanExecute(OrganizationRequest request) => request is WhoAmIRequest;

        public Type GetResponsibleRequestType() => typeof(WhoAmIRequest);

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            var response = new WhoAmIResponse();
            response.Results["UserId"] = userId;
            response.Results["OrganizationId"] = organizationId;
            response.Results["BusinessUnitId"] = Guid.Empty;
            return response;
        }
    }

    public class RetrieveEntityExecutor : IFakeMessageExecutor
    {
        public bool CanExecute(OrganizationRequest request) => request is RetrieveEntityRequest;

        public Type GetResponsibleRequestType() => typeof(RetrieveEntityRequest);

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            var response = new RetrieveEntityResponse();
            response.Results["EntityMetadata"] = ctx.GetEntityMetadataByName(((RetrieveEntityRequest)request).LogicalName);
            return response;
        }
    }
}
