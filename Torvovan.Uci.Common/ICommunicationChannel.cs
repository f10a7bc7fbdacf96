/*
 * Text channel to a device: sends messages, can wait for an expected answer, and raises incoming
 * data as an event.
 */
namespace Torvovan.Uci.Common
{
    public delegate void DataReceivedCallback(string data);

    public interface ICommunicationChannel
    {
        event DataReceivedCallback OnDataReceived;

        void Send(string message);

        bool Send(string message, string answer, int timeoutMillisec);
    }
}
