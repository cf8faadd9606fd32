using System.ServiceModel;

namespace PhoneServiceF
{
    [ServiceContract]
    public interface IIntexWPServiceBL
    {
        /// <summary>
        /// Runs the query that the XML in para describes and returns its table as XML in str0.
        /// </summary>
        [OperationContract]
        ImageResult GetInfo(string para);
    }
}
