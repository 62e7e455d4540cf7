using System;
using System.IO;
using System.IO.Ports;

namespace crs232
{
    /// <summary>
    /// One serial port, as STBL uses it: open, set its parameters and timeout, send and receive bytes.
    /// </summary>
    public class CRS232
    {
        private SerialPort port;

        /// <summary>
        /// Makes the port object for the given name; the port is opened by open()
        /// </summary>
        public void init(string portName)
        {
            port = new SerialPort(portName);
        }

        /// <summary>
        /// Opens the port; false when it can't be opened (no such device, busy)
        /// </summary>
        public bool open()
        {
            try
            {
                port.Open();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public void close()
        {
            port.Close();
        }

        public bool isConnected
        {
            get { return port.IsOpen; }
        }

        public void setparams(int baudrate, Parity parity, int databits, StopBits stopbits, Handshake protocol)
        {
            port.BaudRate = baudrate;
            port.DataBits = databits;
            port.StopBits = stopbits;
            port.Handshake = protocol;
            try
            {
                port.Parity = parity;
            }
            catch (ArgumentException)
            {
                // A line with no parity bits, such as a pseudo-terminal, refuses parity and keeps none
            }
        }

        public void setreadtout(int ms)
        {
            port.ReadTimeout = ms;
        }

        /// <summary>
        /// Gives the read timeout in ms; leaves ms as it is when the port can't tell it
        /// </summary>
        public void getreadtout(ref int ms)
        {
            if (port != null)
                ms = port.ReadTimeout;
        }

        /// <summary>
        /// Writes the first count bytes of data; returns how many went out
        /// </summary>
        public UInt32 sendData(UInt32 count, byte[] data)
        {
            try
            {
                port.Write(data, 0, (int)count);
            }
            catch (Exception e) when (e is IOException || e is TimeoutException || e is InvalidOperationException)
            {
                return 0;
            }
            return count;
        }

        /// <summary>
        /// Reads until count bytes have arrived or the read timeout passes; returns how many arrived
        /// </summary>
        public UInt32 receiveData(UInt32 count, byte[] data)
        {
            int received = 0;
            try
            {
                while (received < count)
                    received += port.Read(data, received, (int)count - received);
            }
            catch (Exception e) when (e is IOException || e is TimeoutException || e is InvalidOperationException)
            {
            }
            return (UInt32)received;
        }
    }
}
