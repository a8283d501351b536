using System.CodeDom.Compiler;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Versioning;

namespace TelriNia.Xrm.PowerPack.Service
{
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.vendor.example/xrmservices/2011/powerpack/", ConfigurationName="TelriNia.Xrm.PowerPack.Service.IRegistration2")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IRegistration2
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/xrmservices/2011/powerpack/IRegistration2/DoWork", ReplyAction="http://www.vendor.example/xrmservices/2011/powerpack/IRegistration2/DoWorkRespo" +
            "nse")]
        void DoWork();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/xrmservices/2011/powerpack/IRegistration2/Retrieve", ReplyAction="http://www.vendor.example/xrmservices/2011/powerpack/IRegistration2/RetrieveRespo" +
            "nse")]
        string Retrieve(string token);
    }
}
