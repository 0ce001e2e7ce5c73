// Stand-in for the application server (not part of this project): its services answer a client
// the message of an exception they throw (e.g. an ExceptionDSL or the licence check's refusal) as a
// SOAP fault, where WCF alone would answer only that the server could not process the request.
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace SaciServer
{
    class FaultMessages : IServiceBehavior, IErrorHandler
    {
        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            if (!(error is FaultException))
                fault = Message.CreateMessage(version, MessageFault.CreateFault(new FaultCode("Server"), new FaultReason(error.Message)), null);
        }

        public bool HandleError(Exception error) => false;

        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ChannelDispatcher dispatcher in host.ChannelDispatchers)
                dispatcher.ErrorHandlers.Add(this);
        }

        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters) { }

        public void Validate(ServiceDescription description, ServiceHostBase host) { }
    }
}
