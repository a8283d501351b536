using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.ServiceModel.Dispatcher;

[GeneratedCode("System.ServiceModel", "4.0.0.0")]
[ServiceContract(ConfigurationName = "IRegister")]
public interface IRegister
{
    [OperationContract(Action = "http://tempuri.org/IRegister/Retrieve", ReplyAction = "http://tempuri.org/IRegister/RetrieveResponse")]
    RetrieveResponse Retrieve(RetrieveRequest request);

    [OperationContract(Action = "http://tempuri.org/IRegister/Retrieve", ReplyAction = "http://tempuri.org/IRegister/RetrieveResponse")]
    Task<RetrieveResponse> RetrieveAsync(RetrieveRequest request);

    [OperationContract(Action = "http://tempuri.org/IRegister/Submit", ReplyAction = "http://tempuri.org/IRegister/SubmitResponse")]
    SubmitResponse Submit(SubmitRequest request);

    [OperationContract(Action = "http://tempuri.org/IRegister/Submit", ReplyAction = "http://tempuri.org/IRegister/SubmitResponse")]
    Task<SubmitResponse> SubmitAsync(SubmitRequest request);

    [OperationContract(Action = "http://tempuri.org/IRegister/SubmitCRMCredentials", ReplyAction = "http://tempuri.org/IRegister/SubmitCRMCredentialsResponse")]
    SubmitCRMCredentialsResponse SubmitCRMCredentials(SubmitCRMCredentialsRequest request);

    [OperationContract(Action = "http://tempuri.org/IRegister/SubmitCRMCredentials", ReplyAction = "http://tempuri.org/IRegister/SubmitCRMCredentialsResponse")]
    Task<SubmitCRMCredentialsResponse> SubmitCRMCredentialsAsync(SubmitCRMCredentialsRequest request);

    [OperationContract(Action = "http://tempuri.org/IRegister/Unsubscribe", ReplyAction = "http://tempuri.org/IRegister/UnsubscribeResponse")]
    UnsubscribeResponse Unsubscribe(UnsubscribeRequest request);

    [OperationContract(Action = "http://tempuri.org/IRegister/Unsubscribe", ReplyAction = "http://tempuri.org/IRegister/UnsubscribeResponse")]
    Task<UnsubscribeResponse> UnsubscribeAsync(UnsubscribeRequest request);

    [OperationContract(Action = "http://tempuri.org/IRegister/GetLicenseKey", ReplyAction = "http://tempuri.org/IRegister/GetLicenseKeyResponse")]
    GetLicenseKeyResponse GetLicenseKey(GetLicenseKeyRequest request);

    [OperationContract(Action = "http://tempuri.org/IRegister/GetLicenseKey", ReplyAction = "http://tempuri.org/IRegister/GetLicenseKeyResponse")]
    Task<GetLicenseKeyResponse> GetLicenseKeyAsync(GetLicenseKeyRequest request);
}
