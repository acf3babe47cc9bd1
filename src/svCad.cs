/*
 * Declares the service contract twice, with the same IsvCad name and namespace but different
 * operations: a byte-array call exposed as a task, and a JSON-string call that returns bytes. The
 * async client turns the task's outcome into InvokeRemoteCodeCompleted event args, whose Result
 * rethrows any failure; the sync client forwards straight to its channel.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

// Clients of the back-end's form service (svCad.svc) over BasicHttpBinding: svCad calls it
// asynchronously and raises an event with the reply, svCadSync waits for the reply.

namespace svCad
{
    [ServiceContract(Namespace = "http://tempuri.org/", Name = "IsvCad")]
    public interface IsvCad
    {
        [OperationContract(Action = "http://tempuri.org/IsvCad/InvokeRemoteCode", ReplyAction = "http://tempuri.org/IsvCad/InvokeRemoteCodeResponse")]
        Task<byte[]> InvokeRemoteCodeAsync(byte[] data);
    }

    public class InvokeRemoteCodeCompletedEventArgs : AsyncCompletedEventArgs
    {
        readonly byte[] result;

        public InvokeRemoteCodeCompletedEventArgs(byte[] result, Exception error, bool cancelled) : base(error, cancelled, null)
        {
            this.result = result;
        }

        public byte[] Result
        {
            get
            {
                // Throws InvalidOperationException when the call was cancelled and a
                // TargetInvocationException wrapping the error when it failed, so Result returns
                // only on success.
                RaiseExceptionIfNecessary();
                return result;
            }
        }
    }

    public class IsvCadClient : ClientBase<IsvCad>
    {
        public event EventHandler<InvokeRemoteCodeCompletedEventArgs> InvokeRemoteCodeCompleted;

        public IsvCadClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        /// <summary>Sends the request and returns; InvokeRemoteCodeCompleted brings the reply.</summary>
        public void InvokeRemoteCodeAsync(byte[] data)
        {
            // InnerException unwraps the AggregateException, so handlers see the service's own
            // exception; failed or cancelled calls carry a null result.
            Channel.InvokeRemoteCodeAsync(data).ContinueWith(t => InvokeRemoteCodeCompleted?.Invoke(this,
                new InvokeRemoteCodeCompletedEventArgs(t.IsCompletedSuccessfully ? t.Result : null, t.Exception?.InnerException, t.IsCanceled)));
        }
    }
}

namespace svCadSync
{
    [ServiceContract(Namespace = "http://tempuri.org/", Name = "IsvCad")]
    public interface IsvCad
    {
        [OperationContract(Action = "http://tempuri.org/IsvCad/InvokeRemoteCode_Model2", ReplyAction = "http://tempuri.org/IsvCad/InvokeRemoteCode_Model2Response")]
        byte[] InvokeRemoteCode_Model2(string json);
    }

    public class IsvCadClient : ClientBase<IsvCad>
    {
        public IsvCadClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        /// <summary>
        /// Blocks until the service replies or the channel throws.
        /// </summary>
        public byte[] InvokeRemoteCode_Model2(string json) => Channel.InvokeRemoteCode_Model2(json);
    }
}
