// Stands in for the Modbus TCP I/O controller that BrimeTor watches and switches: a plain console
// program serving its tables (64 discrete inputs, 48 coils, 28 input registers, all 0 at start)
// on 127.0.0.1 port 502. Lines typed on its standard input set the inputs and registers.
using System.Net;
using System.Net.Sockets;

bool[] inputs = new bool[64];
bool[] coils = new bool[48];
ushort[] registers = new ushort[28];   // in the order of MainWindow's head: Temp(1)-Temp(8) in tenths of a degree first
object gate = new();

new Thread(ReadCommands) { IsBackground = true }.Start();
var listener = new TcpListener(IPAddress.Loopback, 502);
listener.Start();
Console.WriteLine("I/O controller stand-in on 127.0.0.1:502; type: input N 0|1, register N VALUE");
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

void Serve(TcpClient client)
{
    using (client)
    {
        try
        {
            NetworkStream stream = client.GetStream();
            byte[] header = new byte[7];
            while (ReadFully(stream, header))
            {
                int length = header[4] << 8 | header[5];
                if (length < 2)
                    return;
                byte[] pdu = new byte[length - 1];
                if (!ReadFully(stream, pdu))
                    return;
                byte[] answer = Answer(pdu);
                byte[] frame = new byte[7 + answer.Length];
                Array.Copy(header, frame, 4);   // transaction and protocol ids
                frame[4] = (byte)((answer.Length + 1) >> 8);
                frame[5] = (byte)(answer.Length + 1);
                frame[6] = header[6];           // unit id
                answer.CopyTo(frame, 7);
                stream.Write(frame);
            }
        }
        catch (IOException)
        {
        }
    }
}

bool ReadFully(NetworkStream stream, byte[] buffer)
{
    for (int read = 0; read < buffer.Length; )
    {
        int n = stream.Read(buffer, read, buffer.Length - read);
        if (n == 0)
            return false;
        read += n;
    }
    return true;
}

byte[] Answer(byte[] pdu)
{
    byte function = pdu[0];
    if (function != 1 && function != 2 && function != 4 && function != 5)
        return Fail(function, 1);
    if (pdu.Length != 5)
        return Fail(function, 3);
    int start = pdu[1] << 8 | pdu[2];
    int value = pdu[3] << 8 | pdu[4];
    lock (gate)
    {
        if (function == 5)
        {
            if (value != 0xFF00 && value != 0)
                return Fail(function, 3);
            if (start >= coils.Length)
                return Fail(function, 2);
            coils[start] = value != 0;
            Console.WriteLine($"output {start + 1} {(value != 0 ? "ON" : "OFF")}");
            return pdu;
        }
        if (value < 1 || value > (function == 4 ? 125 : 2000))
            return Fail(function, 3);
        if (function == 4)
        {
            if (start + value > registers.Length)
                return Fail(function, 2);
            byte[] words = new byte[2 + 2 * value];
            words[0] = function;
            words[1] = (byte)(2 * value);
            for (int i = 0; i < value; i++)
            {
                words[2 + 2 * i] = (byte)(registers[start + i] >> 8);
                words[3 + 2 * i] = (byte)registers[start + i];
            }
            return words;
        }
        bool[] table = function == 1 ? coils : inputs;
        if (start + value > table.Length)
            return Fail(function, 2);
        byte[] bits = new byte[2 + (value + 7) / 8];
        bits[0] = function;
        bits[1] = (byte)(bits.Length - 2);
        for (int i = 0; i < value; i++)
            if (table[start + i])
                bits[2 + i / 8] |= (byte)(1 << i % 8);
        return bits;
    }
}

byte[] Fail(byte function, byte code) => [(byte)(function | 0x80), code];

void ReadCommands()
{
    string? line;
    while ((line = Console.ReadLine()) != null)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 3 && int.TryParse(words[1], out int n) && n >= 1 && int.TryParse(words[2], out int value))
        {
            lock (gate)
            {
                if (words[0] == "input" && n <= inputs.Length && (value == 0 || value == 1))
                {
                    inputs[n - 1] = value == 1;
                    continue;
                }
                if (words[0] == "register" && n <= registers.Length && value >= short.MinValue && value <= ushort.MaxValue)
                {
                    registers[n - 1] = (ushort)value;
                    continue;
                }
            }
        }
        Console.WriteLine($"usage: input N 0|1 (N 1-{inputs.Length}) or register N VALUE (N 1-{registers.Length}, -32768 to 65535)");
    }
}
