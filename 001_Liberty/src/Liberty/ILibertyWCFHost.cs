using System;
using System.Collections.Generic;
using System.ServiceModel;
using Liberty.LabelLibrary;

namespace Liberty
{
    /// <summary>
    /// The WCF service of Liberty for its web applications (implemented by LibertyWCFHost). A
    /// subscribed client is told of printed pages and print progress through its callback.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ILibertyWCFHostCallBack))]
    public interface ILibertyWCFHost
    {
        [OperationContract]
        string getLibertyVersion(string dummy);

        [OperationContract]
        void ShutdownRequest();

        [OperationContract]
        string getPrinterName(string dummy);

        [OperationContract]
        string Mirror(string str);

        [OperationContract]
        bool printJob(string libraryName, string fileName, int copiesSameJob, int copiesSeparateJob);

        [OperationContract]
        bool deleteJob(string libraryName, string fileName);

        [OperationContract]
        string[] getJobListForConnection(int connectionID);

        [OperationContract]
        string[] getAvailableConnections();

        [OperationContract]
        List<JobItem> getJobListByLibraryName(string libraryName);

        [OperationContract]
        List<JobItem> getFilteredJobListByLibraryName(string libraryName, DateTime from, DateTime to, string fileNameFragment);

        [OperationContract]
        void Subscribe(string str);

        [OperationContract]
        void UnSubscribe(string str);

        /// <summary>
        /// Passes the progress state back to the caller's callback.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void reportPrintProcess(string progressState);
    }
}
