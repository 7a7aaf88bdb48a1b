namespace ExSignClient.SignatureService {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="SignatureService.ISignatureService")]
    public interface ISignatureService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISignatureService/GetSignature", ReplyAction="http://tempuri.org/ISignatureService/GetSignatureResponse")]
        ExSignClient.SignatureService.Signature_List[] GetSignature();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISignatureService/GetSignature", ReplyAction="http://tempuri.org/ISignatureService/GetSignatureResponse")]
        System.Threading.Tasks.Task<ExSignClient.SignatureService.Signature_List[]> GetSignatureAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISignatureService/GetSignatureEx", ReplyAction="http://tempuri.org/ISignatureService/GetSignatureExResponse")]
        ExSignClient.SignatureService.Signature_List[] GetSignatureEx(string emailAddress, string userName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISignatureService/GetSignatureEx", ReplyAction="http://tempuri.org/ISignatureService/GetSignatureExResponse")]
        System.Threading.Tasks.Task<ExSignClient.SignatureService.Signature_List[]> GetSignatureExAsync(string emailAddress, string userName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISignatureService/GetImages", ReplyAction="http://tempuri.org/ISignatureService/GetImagesResponse")]
        ExSignClient.SignatureService.Guidpathlist[] GetImages();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISignatureService/GetImages", ReplyAction="http://tempuri.org/ISignatureService/GetImagesResponse")]
        System.Threading.Tasks.Task<ExSignClient.SignatureService.Guidpathlist[]> GetImagesAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISignatureService/Connect", ReplyAction="http://tempuri.org/ISignatureService/ConnectResponse")]
        bool Connect();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISignatureService/Connect", ReplyAction="http://tempuri.org/ISignatureService/ConnectResponse")]
        System.Threading.Tasks.Task<bool> ConnectAsync();
    }
}
