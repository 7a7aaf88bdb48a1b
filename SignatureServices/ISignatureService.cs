/*
 * WCF service contract with four operations: signatures for the calling Windows user or for a
 * given address and name, signature images, and a reachability check.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace SignatureServices
{
    [ServiceContract]
    public interface ISignatureService
    {
        [OperationContract]
        List<Signature_List> GetSignature();

        [OperationContract]
        List<Signature_List> GetSignatureEx(string emailAddress, string userName);

        [OperationContract]
        List<Guidpathlist> GetImages();

        [OperationContract]
        bool Connect();

    }

}
