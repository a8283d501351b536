using System.ServiceModel;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions
{
    /// <summary>Channels to the provider's services other than IPMCService, on the binding CommonMethods uses.</summary>
    internal static class ServiceHelper
    {
        internal static ChannelFactory<T> GetChannelFactory<T>(string url)
        {
            using (var pmcFactory = CommonMethods.GetChannelFactory(url))
                return new ChannelFactory<T>(pmcFactory.Endpoint.Binding, new EndpointAddress(url));
        }
    }
}
