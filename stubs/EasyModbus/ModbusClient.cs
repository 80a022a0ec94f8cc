// Replaces the EasyModbusTCP package, which the NuGet registry reachable here does not serve.
// Written from its one caller, src/MainWindow.xaml.cs, with only the members it calls:
// a Modbus TCP client (MBAP framing, unit id 1) over a plain socket.
using System;
using System.IO;
using System.Net.Sockets;

namespace EasyModbus
{
    public class ModbusClient
    {
        private TcpClient tcpClient;
        private bool connected;
        private ushort transactionId;

        public delegate void ConnectedChangedHandler(object sender);
        public event ConnectedChangedHandler ConnectedChanged;

        public int Port { get; set; } = 502;
        public int ConnectionTimeout { get; set; } = 1000;   // ms, for the connect and for each answer
        public string IPAddress { get; set; }

        public bool Connected
        {
            get { return this.connected; }
            private set
            {
                if (this.connected == value)
                    return;
                this.connected = value;
                this.ConnectedChanged?.Invoke(this);
            }
        }

        public void Connect()
        {
            System.Net.IPAddress address = System.Net.IPAddress.Parse(this.IPAddress);
            TcpClient client = new TcpClient(address.AddressFamily);
            IAsyncResult result = client.BeginConnect(address, this.Port, null, null);
            if (!result.AsyncWaitHandle.WaitOne(this.ConnectionTimeout))
            {
                client.Close();
                throw new TimeoutException("No answer from " + this.IPAddress + ":" + this.Port + " within " + this.ConnectionTimeout + " ms");
            }
            try
            {
                client.EndConnect(result);
            }
            catch
            {
                client.Close();
                throw;
            }
            client.ReceiveTimeout = this.ConnectionTimeout;
            client.SendTimeout = this.ConnectionTimeout;
            this.tcpClient?.Close();
            this.tcpClient = client;
            this.Connected = true;
        }

        public void Disconnect()
        {
            this.tcpClient?.Close();
            this.tcpClient = null;
            this.Connected = false;
        }

        public bool[] ReadCoils(int startingAddress, int quantity)
        {
            return ReadBits(1, startingAddress, quantity);
        }

        public bool[] ReadDiscreteInputs(int startingAddress, int quantity)
        {
            return ReadBits(2, startingAddress, quantity);
        }

        public int[] ReadInputRegisters(int startingAddress, int quantity)
        {
            byte[] pdu = Request(4, startingAddress, quantity);
            int[] registers = new int[quantity];
            for (int i = 0; i < quantity; i++)
                registers[i] = (short)(pdu[2 + 2 * i] << 8 | pdu[3 + 2 * i]);
            return registers;
        }

        public void WriteSingleCoil(int startingAddress, bool value)
        {
            Request(5, startingAddress, value ? 0xFF00 : 0x0000);
        }

        private bool[] ReadBits(byte function, int startingAddress, int quantity)
        {
            byte[] pdu = Request(function, startingAddress, quantity);
            bool[] bits = new bool[quantity];
            for (int i = 0; i < quantity; i++)
                bits[i] = (pdu[2 + i / 8] >> (i % 8) & 1) == 1;
            return bits;
        }

        // Sends one request (function, address, quantity or value) and returns the answer's PDU.
        private byte[] Request(byte function, int address, int value)
        {
            // No range check is made here and the address and quantity are cut to their low 16
            // bits, unlike EasyModbus, whose read methods throw an ArgumentException for a
            // starting address above 65535 or a quantity above the limit of 2000 bits or 125
            // registers.
            if (this.tcpClient == null)
                throw new InvalidOperationException("Not connected to " + this.IPAddress);
            this.transactionId++;
            byte[] request = { (byte)(this.transactionId >> 8), (byte)this.transactionId, 0, 0, 0, 6, 1,
                               function, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value };
            NetworkStream stream = this.tcpClient.GetStream();
            stream.Write(request, 0, request.Length);

            byte[] header = ReadFully(stream, 7);
            if (header[0] != request[0] || header[1] != request[1])
                throw new IOException("Answer to another transaction: " + (header[0] << 8 | header[1]));
            byte[] pdu = ReadFully(stream, (header[4] << 8 | header[5]) - 1);
            // A Modbus exception answer becomes a plain IOException with the code in its message,
            // whereas EasyModbus throws its own exception types here, such as
            // StartingAddressInvalidException for code 2.
            if (pdu.Length > 1 && pdu[0] == (function | 0x80))
                throw new IOException("Modbus exception code " + pdu[1] + " for function " + function);
            if (pdu.Length == 0 || pdu[0] != function)
                throw new IOException("Answer to another function than " + function);
            return pdu;
        }

        private static byte[] ReadFully(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[Math.Max(count, 0)];
            for (int read = 0; read < buffer.Length; )
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                    throw new IOException("Connection closed by the device");
                read += n;
            }
            return buffer;
        }
    }
}
