/*
 * A single-instance WCF service that passes each remote call to an event the host subscribes to.
 * Add and delete calls are handed on and return nothing, while the two queries give the subscriber
 * a new SimpleArgument to fill and return the field it set. Because InstanceContextMode.Single
 * keeps one object, handlers attached once serve every caller. With no subscriber, add and delete
 * calls do nothing, while the queries throw.
 */
using System;
using System.Linq;
using System.ServiceModel;

namespace WcfHTMLSpooler
{
    public delegate void AddConvertEvent(Guid callerID, String URL, String outputFileName);
    public delegate void DataEvent(Guid callerID, SimpleArgument arg);
    public delegate void DeleteEvent(Guid callerID, String sFileName);

    [ServiceContract()]
    public interface IHTMLSpooler
    {
        [OperationContract()]
        void AddItem(Guid callerID, String URL, String outputFileName);

        [OperationContract()]
        Int32 GetWaitingCount(Guid callerID);

        [OperationContract()]
        String[] GetReadyItems(Guid callerID);

        [OperationContract()]
        void DeleteItem(Guid callerID, String sFileName);
    }

    /// <summary>
    /// Holds the reply for one query: handlers write into it and the service reads one field back.
    /// </summary>
    public class SimpleArgument
    {
        public Int32 waitingCount;
        public String[] readyItems;
    }

    [ServiceBehavior(Namespace = "http://www.spooler.example/wcfservices/", InstanceContextMode=InstanceContextMode.Single)]
    public class HTMLSpooler : IHTMLSpooler
    {
        public event AddConvertEvent OnAddConvert;
        public event DataEvent OnWaitingCount;
        public event DataEvent OnReadyItems;
        public event DeleteEvent OnDeleteFile;

        public void AddItem(Guid callerID, String URL, String outputFileName)
        {
            // With no subscriber, the conversion request is dropped without error.
            if (OnAddConvert != null)
                OnAddConvert(callerID, URL, outputFileName);
        }

        public Int32 GetWaitingCount(Guid callerID)
        {
            if (OnWaitingCount != null)
            {
                SimpleArgument data = new SimpleArgument();
                // With several subscribers, each writes into the same object, so the last write
                // wins.
                OnWaitingCount(callerID, data);
                // If the handler sets nothing, this returns 0.
                return data.waitingCount;
            }
            else
            {
                throw new ApplicationException("OnWaitingCount is not assigned");
            }
        }

        public String[] GetReadyItems(Guid callerID)
        {
            if (OnReadyItems != null)
            {
                SimpleArgument data = new SimpleArgument();
                OnReadyItems(callerID, data);
                // If the handler sets nothing, this returns null.
                return data.readyItems;
            }
            else
            {
                throw new ApplicationException("OnReadyItems is not assigned");
            }
        }

        public void DeleteItem(Guid callerID, String sFileName)
        {
            // As with AddItem, with no subscriber the call is ignored.
            if (OnDeleteFile != null)
                OnDeleteFile(callerID, sFileName);
        }
    }
}
