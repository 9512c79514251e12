// 仪表替身：代替热量表（RS-485 经串口转 TCP 转换器）连接服务器，不属于产品。
// 用法: dotnet run --project stubs/Meter -- [host] [port] [寄存器=值 ...]
// 按 8 字节切分收到的请求帧，CRC 正确的 03 读命令按标准 Modbus RTU 应答，其余不应答。
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Connects to the server as a TCP client, loads register=value arguments into a 65536-entry table,
/// then cuts received bytes into 8-byte frames; a 03 read with a correct CRC gets the requested
/// registers high byte first, then the CRC low byte first, sent after 20 ms.
/// </summary>
class Meter
{
    static void Main(string[] args)
    {
        string host = args.Length > 0 ? args[0] : "127.0.0.1";
        int port = args.Length > 1 ? int.Parse(args[1]) : 12303;
        // 16 位寄存器，未设置的为 0
        ushort[] registers = new ushort[65536];
        for (int i = 2; i < args.Length; i++)
        {
            string[] pair = args[i].Split('=');
            registers[int.Parse(pair[0])] = ushort.Parse(pair[1]);
        }
        using TcpClient client = new TcpClient(host, port);
        // 每个应答单独发出，如串口转 TCP 转换器
        client.NoDelay = true;
        NetworkStream stream = client.GetStream();
        List<byte> received = new List<byte>();
        byte[] buffer = new byte[1024];
        try
        {
            int length;
            while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                received.AddRange(buffer[..length]);
                while (received.Count >= 8)
                {
                    byte[] frame = received.GetRange(0, 8).ToArray();
                    received.RemoveRange(0, 8);
                    Console.WriteLine("收到: " + BitConverter.ToString(frame).Replace('-', ' '));
                    if (frame[1] != 0x03 || Crc(frame, 6) != (frame[6] | frame[7] << 8))
                        continue;
                    int start = frame[2] << 8 | frame[3];
                    int count = frame[4] << 8 | frame[5];
                    List<byte> answer = new List<byte> { frame[0], 0x03, (byte)(2 * count) };
                    for (int r = start; r < start + count; r++)
                    {
                        answer.Add((byte)(registers[r] >> 8));
                        answer.Add((byte)registers[r]);
                    }
                    int crc = Crc(answer.ToArray(), answer.Count);
                    answer.Add((byte)crc);
                    answer.Add((byte)(crc >> 8));
                    // 串口线路上的时间
                    Thread.Sleep(20);
                    stream.Write(answer.ToArray());
                    Console.WriteLine("应答: " + BitConverter.ToString(answer.ToArray()).Replace('-', ' '));
                }
            }
        }
        catch (IOException)
        {
        }
    }

    // CRC16/Modbus：初值 0xFFFF，多项式 0xA001
    static int Crc(byte[] data, int length)
    {
        int crc = 0xFFFF;
        for (int i = 0; i < length; i++)
        {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1;
        }
        return crc;
    }
}
