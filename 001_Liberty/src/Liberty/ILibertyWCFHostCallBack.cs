using System.ServiceModel;

namespace Liberty
{
    /// <summary>
    /// The callback of a client of ILibertyWCFHost: told of each printed item or progress state.
    /// </summary>
    public interface ILibertyWCFHostCallBack
    {
        [OperationContract(IsOneWay = true)]
        void PagePrintedEvent(string item);
    }
}
