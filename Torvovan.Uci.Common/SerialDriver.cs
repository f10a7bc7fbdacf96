using System;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;

namespace Torvovan.Uci.Common
{
    public class SerialDriver : IDisposable, ICommunicationChannel
    {
        #region Variables Locales
        string _portName;
        SerialPort _port;
        AutoResetEvent _event;
        string _awaitedAnswer;
        Thread _lecture;
        #endregion

        public string PortName
        {
            get
            {
                return _portName;
            }
        }

        public SerialDriver()
        {
            _event = new AutoResetEvent(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed;
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (_port != null)
                        _port.Dispose();
                    if (_lecture != null)
                        _lecture.Join();
                    // The event is closed only on explicit dispose; the finalizer path touches no
                    // managed objects.
                    _event.Close();
                }
                disposed = true;
            }
        }

        ~SerialDriver()
        {
            Dispose(false);
        }

        public void Connect(string portName, int speed)
        {
            // Reconnecting drops the previous port so only one is ever open.
            if (_port != null)
            {
                _port.Dispose();
                // The reading thread ends within its read timeout; until then it could take a
                // line of the port opened next.
                if (_lecture != null)
                    _lecture.Join();
                _port = null;
            }

            _portName = portName;
            _port = new SerialPort(portName);
            _port.BaudRate = speed;
            _port.DataBits = 8;
            _port.Parity = Parity.None;
            _port.StopBits = StopBits.One;
            _port.Handshake = Handshake.None;

            // A finite wait lets the reading thread see that the port was closed.
            _port.ReadTimeout = 500;

            _port.Open();

            // The lines are read on a background thread started only after Open, so nothing
            // arrives before the port is fully set up. It stands in for the DataReceived event,
            // which Mono never raises.
            _lecture = new Thread(new ParameterizedThreadStart(LitPort));
            _lecture.IsBackground = true;
            _lecture.Start(_port);
        }

        /// <summary>
        /// Hands each line of the port to _port_DataReceived until the port is closed or disposed.
        /// </summary>
        void LitPort(object port)
        {
            SerialPort p = (SerialPort)port;
            try
            {
                while (p.IsOpen && p == _port)
                {
                    try
                    {
                        _port_DataReceived(p, null);
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
            catch
            {
                // The port was closed or disposed while a line was awaited.
            }
        }

        void _port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // ReadLine blocks on the reading thread until a newline arrives; the board is expected
            // to end every reply with one, as Send does.
            string answer = ((SerialPort)sender).ReadLine();

            try
            {
                Log.WriteLine("Serial RCV : " + answer);

                // Every line, including the one that releases the waiter, is passed to
                // subscribers first, so an echo is handled before the waiting Send returns.
                if (OnDataReceived != null)
                    OnDataReceived(answer);

                // The lock pairs with the one in Send so the awaited prefix is set before the
                // reply can be checked against it.
                lock (this)
                {
                    if (_awaitedAnswer != null)
                    {
                        // Matching is by prefix, so the board may append data after the expected
                        // answer. A reply that doesn't match leaves the wait pending until
                        // timeout.
                        if (answer.StartsWith(_awaitedAnswer))
                        {
                            _awaitedAnswer = null;
                            _event.Set();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.WriteLine("Exception : " + exception.Message);
                Log.WriteLine(exception.StackTrace);
            }
        }

        public event DataReceivedCallback OnDataReceived;

        public void Send(string message)
        {
            Log.WriteLine("Serial SND : " + message);
            _port.Write(message + "\r\n");
        }

        /// <summary>
        /// Returns false if no line starting with the answer arrives within the timeout. The
        /// awaited answer is set before sending so a fast reply is not missed, and a reply that
        /// came after an earlier wait timed out no longer counts.
        /// </summary>
        public bool Send(string message, string answer, int timeoutMillisec)
        {
            lock (this)
            {
                _awaitedAnswer = answer;
                _event.Reset();
            }
            Send(message);
            return _event.WaitOne(timeoutMillisec, false);
        }
    }
}
