// Part of the CRM host stand-in (FakeXrmEasy), used by the example and the tests: the in-memory organization, and two
// requests that the project's code sends and FakeXrmEasy does not answer. WhoAmI answers with the organization and the
// user that the host runs the plug-in for; RetrieveEntity with the entity metadata that the host was given.
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Abstractions.FakeMessageExecutors;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;

namespace PluginRunner
{
    public static class Host
    {
        /// <summary>An in-memory organization that answers for this organization and user.</summary>
        public static IXrmFakedContext Build(Guid organizationId, Guid userId) => MiddlewareBuilder.New()
            .AddCrud().AddFakeMessageExecutors()
            .AddFakeMessageExecutor<WhoAmIRequest>(new WhoAmIExecutor(organizationId, userId))
            .AddFakeMessageExecutor<RetrieveEntityRequest>(new RetrieveEntityExecutor())
            .UseCrud().UseMessages()
            .SetLicense(FakeXrmEasyLicense.RPL_1_5)
            .Build();
    }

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
