using System;
using System.ServiceModel.Channels;

namespace System.ServiceModel.Security
{
    /// <summary>
    /// WCF contract for the WS-Trust Feb 2005 Issue action that MsOnlineClaimsHelper calls through
    /// WSTrustFeb2005ContractClient.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.xmlsoap.org/ws/2005/02/trust")]
    public interface IWSTrustFeb2005Contract
    {
        [OperationContract(AsyncPattern = true, Action = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue", ReplyAction = "http://schemas.xmlsoap.org/ws/2005/02/trust/RSTR/Issue")]
        IAsyncResult BeginIssue(Message request, AsyncCallback callback, object state);

        Message EndIssue(IAsyncResult asyncResult);
    }
}
