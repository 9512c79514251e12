using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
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
    const string NengLiangDir = "src/09_NengLiang/09_NengLiang";
    const string MagnetDir = "src/___/ceshi";

    [Theory]
    [InlineData(NengLiangDir, "09_NengLiang.dll")]
    [InlineData(MagnetDir, "MagnetServer.dll")]
    public void PortTakenIsReported(string project, string dll)
    {
        TcpListener taken = new TcpListener(IPAddress.Loopback, 12303);
        taken.Start();
        try
        {
            using Server server = new Server(project, dll);
            server.WaitFor("服务器初始化异常:");
        }
        finally
        {
            taken.Stop();
        }
    }

    [Fact]
    public void NengLiangPollsDecodesAndTakesTypedInterval()
    {
        using Server server = new Server(NengLiangDir, "09_NengLiang.dll");
        using TcpClient meter = server.Connect();
        server.WaitFor("上线了");
        server.Type("abc");
        server.WaitFor("输入波特率错误:");
        AnswerFirstFrames(server, meter.GetStream());
        for (int i = 3; i < 50; i++)
            ReadFrame(meter.GetStream());
        server.Type("-1");
        server.WaitFor("发送报文间隔:-1 毫秒");
        Assert.False(meter.Client.Poll(1000000, SelectMode.SelectRead));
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
        AnswerFirstFrames(server, meter.GetStream());
        server.WaitFor("01 03 00 13 00 01 75 CF");
        string endPoint = meter.Client.LocalEndPoint.ToString();
        meter.Close();
        server.WaitFor(endPoint + "下线了");
        Assert.Contains("接收到" + endPoint, server.Log());
    }

    // 应答前三帧：瞬时流量 12345，CRC 错误的供水温度，回水温度 40
    static void AnswerFirstFrames(Server server, NetworkStream stream)
    {
        Assert.Equal("01 03 00 00 00 02 C4 0B", ReadFrame(stream));
        stream.Write(new byte[] { 0x01, 0x03, 0x04, 0x00, 0x00, 0x30, 0x39, 0x2E, 0x21 });
        server.WaitFor("瞬时流量:12m³/h");
        Assert.Equal("01 03 00 02 00 01 25 CA", ReadFrame(stream));
        stream.Write(new byte[] { 0x01, 0x03, 0x02, 0x00, 0x2D, 0x00, 0x00 });
        server.WaitFor("数据校验失败: ");
        ReadFrame(stream);
        stream.Write(new byte[] { 0x01, 0x03, 0x02, 0x00, 0x28, 0xB8, 0x5A });
        server.WaitFor("回水温度:40℃");
    }

    static string ReadFrame(NetworkStream stream)
    {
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
        dir = Path.Combine(bin.Parent.Parent.Parent.Parent.FullName, project, "bin", bin.Parent.Name, bin.Name);
        process = Process.Start(new ProcessStartInfo("dotnet", dll)
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        });
        process.OutputDataReceived += (sender, e) => { lock (lines) lines.Add(e.Data ?? ""); };
        process.BeginOutputReadLine();
    }

    public TcpClient Connect()
    {
        for (int i = 0; ; i++)
        {
            try
            {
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

    public void Type(string line) => process.StandardInput.WriteLine(line);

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
            Console.SetOut(console);
        }
        return printed.ToString().Trim();
    }

    [Fact]
    public void ReadFramesCarryTheCrcLowByteFirst()
    {
        Assert.Equal("01 03 00 13 00 01 75 CF", ToolKit.byteArrayToHexString(NengLiang.NengLiang.ReadKsepRsgistecs(1, 3, 19, 1)));
        Assert.Equal("01 03 00 02 00 01 25 CA", ToolKit.byteArrayToHexString(MagnetServer.ReadKsepRsgistecs(1, 3, 2, 1)));
    }

    [Fact]
    public void CrcOfAnAnswerIsItsLastTwoBytes()
    {
        Assert.Equal("7859", CRC.CRCForModbus("010302002D"));
    }

    [Theory]
    [InlineData(0, "0103040000303900", "瞬时流量:12m³/h")]
    [InlineData(2, "010302002D", "供水温度:45℃")]
    [InlineData(7, "0103020005", "累计流量小数:0.5")]
    [InlineData(21, "0103020003", "流量单位:M³/H")]
    public void AnswersAreDecodedByTheRegisterAsked(int key, string answer, string printed)
    {
        Assert.Equal(printed, Printed(() => NengLiang.NengLiang.JudgmentFunction(answer, key)));
        Assert.Equal(printed, Printed(() => MagnetServer.JudgmentFunction(answer, key)));
    }

    [Fact]
    public void BaudRateAnswerSetsNengLiangsFramePacing()
    {
        NengLiang.NengLiang.TRAS = 13.124999f;
        Assert.Equal("仪表通讯速度:9600", Printed(() => NengLiang.NengLiang.JudgmentFunction("0103020007", 19)));
        Assert.Equal(3.2812498f, NengLiang.NengLiang.TRAS);
    }

    [Fact]
    public void AnswersOutsideTheTableAndWriteEchoesPrintNothing()
    {
        Assert.Equal("", Printed(() => NengLiang.NengLiang.JudgmentFunction("010302002D", 1)));
        Assert.Equal("", Printed(() => MagnetServer.JudgmentFunction("010302002D", -1)));
        Assert.Equal("", Printed(() => MagnetServer.JudgmentFunction("01100013000130", 0)));
    }
}
