/*
 * Runs two Modbus polling programs, NengLiang and MagnetServer, end to end and checks their
 * decoding rules in-process. JobTests starts each program through Server as a dotnet child
 * process. It then acts as a meter on loopback port 12303: it reads the program's 8-byte
 * read-holding-register requests, writes crafted answers and waits for the lines the program
 * prints. Server collects stdout lines under a lock so WaitFor and Count can poll them while the
 * output thread appends. RuleTests calls the programs' static methods directly and captures what
 * they print to Console.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CRClib;
using ToolKitlib;
using Xunit;

// 所有测试都用 12303 端口，逐个运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// 按用户的方式启动程序，测试自己充当仪表
/// </summary>
public class JobTests
{
    /// <summary>
    /// Paths are relative to the repository root that Server derives from the test binaries'
    /// folder.
    /// </summary>
    const string NengLiangDir = "src/NengLiang";
    const string MagnetDir = "src/MagnetServer";

    [Theory]
    [InlineData(NengLiangDir, "NengLiang.dll")]
    [InlineData(MagnetDir, "MagnetServer.dll")]
    public void PortTakenIsReported(string project, string dll)
    {
        // Holding port 12303 before the program starts makes its own startup on that port fail,
        // which the program must report.
        TcpListener taken = new TcpListener(IPAddress.Loopback, 12303);
        taken.Start();
        try
        {
            using Server server = new Server(project, dll);
            server.WaitFor("服务器初始化异常:");
        }
        finally
        {
            // Stopping the listener in finally frees the port for the later tests even when
            // WaitFor fails.
            taken.Stop();
        }
    }

    [Fact]
    public void NengLiangPollsDecodesAndTakesTypedInterval()
    {
        using Server server = new Server(NengLiangDir, "NengLiang.dll");
        using TcpClient meter = server.Connect();
        server.WaitFor("上线了");
        server.Type("abc");
        server.WaitFor("输入波特率错误:");
        // The first poll asks slave 1, function 3, for 2 registers from address 0, with the CRC
        // low byte first.
        Assert.Equal("01 03 00 00 00 02 C4 0B", ReadFrame(meter.GetStream()));
        // 轮询中另一仪表上线，第三轮收到一帧后断开
        using TcpClient other = server.Connect();
        // The second meter waits its turn behind the first meter's polling, so it gets 30 s
        // instead of the 15 s that Connect sets.
        other.GetStream().ReadTimeout = 30000;
        Task dropped = Task.Run(() => { ReadFrame(other.GetStream()); other.Close(); });
        AnswerFirstFrames(server, meter.GetStream(), false);
        // AnswerFirstFrames has read frames 1 to 6; these 44 reads finish the round, so the next
        // request is register 0 again.
        for (int i = 6; i < 50; i++)
            ReadFrame(meter.GetStream());
        // -1.5 与 -1 同为 -1 毫秒：停止发送
        server.Type("-1.5");
        server.WaitFor("发送报文间隔:-1 毫秒");
        // Poll with 1,000,000 µs returns false when nothing arrives within one second, showing
        // polling has stopped.
        Assert.False(meter.Client.Poll(1000000, SelectMode.SelectRead));
        server.Type("20");
        AnswerNextCycle(server, meter.GetStream());
        dropped.Wait();
        server.WaitFor("下线了");
        // After the other meter disconnects, the program must keep running.
        Thread.Sleep(1500);
        Assert.False(server.Exited);
        server.EndInput();
        Thread.Sleep(500);
        // After stdin is closed there is still only the one baud-rate error, so end of input is
        // not taken as another bad entry.
        Assert.Equal(1, server.Count("输入波特率错误:"));
        // The meter's local endpoint is the remote endpoint the program sees and prints.
        string endPoint = meter.Client.LocalEndPoint.ToString();
        meter.Close();
        server.WaitFor(endPoint + "下线了");
        Assert.Contains("接收到" + endPoint, server.Log());
    }

    [Fact]
    public void MagnetServerPollsAndDecodes()
    {
        using Server server = new Server(MagnetDir, "MagnetServer.dll");
        using TcpClient meter = server.Connect();
        server.WaitFor("上线了");
        // 另一仪表收到第一帧即断开
        using TcpClient other = server.Connect();
        Task dropped = Task.Run(() => { ReadFrame(other.GetStream()); other.Close(); });
        AnswerFirstFrames(server, meter.GetStream(), true);
        // Passes only if the program prints the request for register 0x13 (19).
        server.WaitFor("01 03 00 13 00 01 75 CF");
        for (int i = 6; i < 50; i++)
            ReadFrame(meter.GetStream());
        dropped.Wait();
        AnswerNextCycle(server, meter.GetStream());
        string endPoint = meter.Client.LocalEndPoint.ToString();
        meter.Close();
        server.WaitFor(endPoint + "下线了");
        Assert.Contains("接收到" + endPoint, server.Log());
    }

    // 应答前六帧：瞬时流量 12345，CRC 错误的供水温度，回水温度 40，分两段的采样值 100，
    // 合在一起的累计流量整数 7 和累计流量小数 5；其余不应答
    static void AnswerFirstFrames(Server server, NetworkStream stream, bool readFirst)
    {
        // The NengLiang test has already read and checked the first frame, so it passes false.
        if (readFirst)
            Assert.Equal("01 03 00 00 00 02 C4 0B", ReadFrame(stream));
        // The data 00 00 30 39 is 12345, which is expected to print as 12.
        stream.Write(new byte[] { 0x01, 0x03, 0x04, 0x00, 0x00, 0x30, 0x39, 0x2E, 0x21 });
        server.WaitFor("瞬时流量:12m³/h");
        Assert.Equal("01 03 00 02 00 01 25 CA", ReadFrame(stream));
        // The CRC bytes are 00 00 where 78 59 is correct, so a checksum failure must be printed.
        stream.Write(new byte[] { 0x01, 0x03, 0x02, 0x00, 0x2D, 0x00, 0x00 });
        server.WaitFor("数据校验失败: ");
        ReadFrame(stream);
        stream.Write(new byte[] { 0x01, 0x03, 0x02, 0x00, 0x28, 0xB8, 0x5A });
        server.WaitFor("回水温度:40℃");
        ReadFrame(stream);
        // The answer is sent in two pieces 300 ms apart to check that the program reassembles it;
        // 0x64 is 100.
        stream.Write(new byte[] { 0x01, 0x03, 0x02 });
        Thread.Sleep(300);
        stream.Write(new byte[] { 0x00, 0x64, 0xB9, 0xAF });
        ReadFrame(stream);
        ReadFrame(stream);
        // Answers to frames 5 and 6 arrive in one write: a 4-byte value 7, then a 2-byte value 5
        // printed as 0.5.
        stream.Write(new byte[] { 0x01, 0x03, 0x04, 0x00, 0x00, 0x00, 0x07, 0xBB, 0xF1, 0x01, 0x03, 0x02, 0x00, 0x05, 0x78, 0x47 });
        server.WaitFor("采样值:100");
        server.WaitFor("累计流量整数:7");
        server.WaitFor("累计流量小数:0.5");
    }

    // 下一轮的第一帧仍按瞬时流量解析：54321
    static void AnswerNextCycle(Server server, NetworkStream stream)
    {
        Assert.Equal("01 03 00 00 00 02 C4 0B", ReadFrame(stream));
        // 0x0000D431 is 54321, expected as 54.
        stream.Write(new byte[] { 0x01, 0x03, 0x04, 0x00, 0x00, 0xD4, 0x31, 0x64, 0xE7 });
        server.WaitFor("瞬时流量:54m³/h");
    }

    static string ReadFrame(NetworkStream stream)
    {
        // Every request is 8 bytes: address, function, two-byte start, two-byte count, two-byte
        // CRC. ReadExactly throws if the stream ends or the timeout passes first.
        byte[] frame = new byte[8];
        stream.ReadExactly(frame);
        return ToolKit.byteArrayToHexString(frame);
    }
}

/// <summary>
/// 一个按用户方式启动的程序：标准输入保持打开，读取它打印的行
/// </summary>
sealed class Server : IDisposable
{
    readonly string dir;
    readonly Process process;
    readonly List<string> lines = new List<string>();

    public Server(string project, string dll)
    {
        DirectoryInfo bin = new DirectoryInfo(AppContext.BaseDirectory);
        // Example: base …/tests/bin/Debug/<tfm>/ becomes …/src/NengLiang/bin/Debug/<tfm>, so
        // configuration and framework match the tests' build.
        dir = Path.Combine(bin.Parent.Parent.Parent.Parent.FullName, project, "bin", bin.Parent.Name, bin.Name);
        process = Process.Start(new ProcessStartInfo("dotnet", dll)
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        });
        // e.Data is null at end of output. The lock is needed because this handler runs on another
        // thread.
        process.OutputDataReceived += (sender, e) => { lock (lines) lines.Add(e.Data ?? ""); };
        process.BeginOutputReadLine();
    }

    public TcpClient Connect()
    {
        // Up to 101 attempts 100 ms apart give the program about 10 s to start listening; the
        // filter lets the last SocketException escape.
        for (int i = 0; ; i++)
        {
            try
            {
                // NoDelay sends each small Write without waiting to coalesce.
                TcpClient meter = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
                meter.Connect(IPAddress.Loopback, 12303);
                meter.GetStream().ReadTimeout = 15000;
                return meter;
            }
            catch (SocketException) when (i < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    public bool Exited => process.HasExited;

    public void Type(string line) => process.StandardInput.WriteLine(line);

    public void EndInput() => process.StandardInput.Close();

    public int Count(string text)
    {
        lock (lines)
            return lines.Count(line => line.Contains(text));
    }

    /// <summary>
    /// Matches are never consumed, so text printed earlier satisfies later waits. It gives up after
    /// about 30 s and shows all lines.
    /// </summary>
    public void WaitFor(string text)
    {
        for (int i = 0; i < 300; i++)
        {
            lock (lines)
                if (lines.Any(line => line.Contains(text)))
                    return;
            Thread.Sleep(100);
        }
        lock (lines)
            Assert.Fail("未打印 " + text + ":\n" + string.Join("\n", lines));
    }

    public string Log()
    {
        using FileStream file = new FileStream(Path.Combine(dir, "log", "loginfo.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(file).ReadToEnd();
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, and waiting for exit lets its sockets close
        // before the next test.
        process.Kill(true);
        process.WaitForExit();
    }
}

/// <summary>
/// 两个程序自己的规则，在进程内调用
/// </summary>
public class RuleTests
{
    static RuleTests()
    {
        // The static constructor runs before any test in this class, so both dictionaries are
        // loaded before JudgmentFunction is called.
        NengLiang.NengLiang.AddDictionary();
        MagnetServer.AddDictionary();
    }

    static string Printed(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter printed = new StringWriter();
        Console.SetOut(printed);
        try
        {
            action();
        }
        finally
        {
            // Restoring in finally keeps Console usable even when the action throws; Trim drops
            // the trailing newline.
            Console.SetOut(console);
        }
        return printed.ToString().Trim();
    }

    [Fact]
    public void ReadFramesCarryTheCrcLowByteFirst()
    {
        Assert.Equal("01 03 00 13 00 01 75 CF", ToolKit.byteArrayToHexString(NengLiang.NengLiang.ReadKeepRegisters(1, 3, 19, 1)));
        Assert.Equal("01 03 00 02 00 01 25 CA", ToolKit.byteArrayToHexString(MagnetServer.ReadKeepRegisters(1, 3, 2, 1)));
    }

    [Fact]
    public void CrcOfAnAnswerIsItsLastTwoBytes()
    {
        // The returned string lists the two CRC bytes in the order they appear at the end of the
        // answer.
        Assert.Equal("7859", CRC.CRCForModbus("010302002D"));
    }

    [Theory]
    [InlineData(0, "0103040000303900", "瞬时流量:12m³/h")]
    [InlineData(2, "010302002D", "供水温度:45℃")]
    [InlineData(7, "0103020005", "累计流量小数:0.5")]
    [InlineData(21, "0103020003", "流量单位:M³/H")]
    public void AnswersAreDecodedByTheRegisterAsked(int key, string answer, string printed)
    {
        // key is the register that was requested, and answer is the hex reply without its CRC;
        // both programs must print the same line.
        Assert.Equal(printed, Printed(() => NengLiang.NengLiang.JudgmentFunction(answer, key)));
        Assert.Equal(printed, Printed(() => MagnetServer.JudgmentFunction(answer, key)));
    }

    [Fact]
    public void BaudRateAnswerSetsNengLiangsFramePacing()
    {
        // TRAS is static and shared, so it is preset to a value different from the expected one to
        // show that the answer changes it.
        NengLiang.NengLiang.TRAS = 13.124999f;
        Assert.Equal("仪表通讯速度:9600", Printed(() => NengLiang.NengLiang.JudgmentFunction("0103020007", 19)));
        Assert.Equal(3.2812498f, NengLiang.NengLiang.TRAS);
    }

    [Fact]
    public void AnswersOutsideTheTableAndWriteEchoesPrintNothing()
    {
        Assert.Equal("", Printed(() => NengLiang.NengLiang.JudgmentFunction("010302002D", 1)));
        Assert.Equal("", Printed(() => MagnetServer.JudgmentFunction("010302002D", -1)));
        // A function 0x10 write echo prints nothing, even with key 0, which otherwise decodes
        // flow.
        Assert.Equal("", Printed(() => MagnetServer.JudgmentFunction("01100013000130", 0)));
    }
}
