using System.CodeDom.Compiler;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Versioning;

namespace TelriNia.Xrm.PowerPack.Service
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class Registration2Client : System.ServiceModel.ClientBase<IRegistration2>, IRegistration2
    {

        public Registration2Client()
        {
        }

        public Registration2Client(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress)
        {
        }

        public void DoWork()
        {
            base.Channel.DoWork();
        }

        public string Retrieve(string token)
        {
            return base.Channel.Retrieve(token);
        }
    }
}
